using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
  // Wakes the covered object it sits on when something collides with it.
  internal sealed class CoveredItemBump : MonoBehaviour
  {
    private CoveredObject m_owner;

    private void OnCollisionEnter(Collision a_hit)
    {
      // Looked up on the first collision and kept; looked up again while still missing.
      if (m_owner == null)
        m_owner = GetComponent<CoveredObject>();

      if (m_owner != null)
        m_owner.Woken();
    }
  }
}
