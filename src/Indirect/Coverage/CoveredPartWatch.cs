using UnityEngine;

namespace BelriNia.EasyBake.Indirect.Coverage
{
  // Sees a covered object's parts come and go, or come into view, and tells the object.
  internal sealed class CoveredPartWatch : MonoBehaviour
  {
    /// <summary>
    /// Both turning on and turning off go through Tell, which decides from the part's own state
    /// whether the object hears of it.
    /// </summary>
    private void OnEnable() { Tell(); }
    private void OnDisable() { Tell(); }
    private void OnBecameVisible()
    {
      // Inactive parents are searched too, so a part still finds its object while that object is
      // switched off.
      var v_object = GetComponentInParent<CoveredObject>(true);
      if (v_object == null) return;

      var v_renderer = GetComponent<Renderer>(); // the renderer this part checks visibility against
      if (v_renderer != null && v_object.Covers(v_renderer))
        v_object.Contested();
    }

    // A part on the object's own game object says nothing while the object itself is off.
    private void Tell()
    {
      var v_object = GetComponentInParent<CoveredObject>(true);
      if (v_object == null) return;

      if (v_object.gameObject == gameObject && !v_object.isActiveAndEnabled) return;

      var v_renderer = GetComponent<Renderer>(); // the renderer this part checks visibility against
      // While this part is active it counts when the object is; once it is not, only if the object covers its renderer.
      bool v_counts = isActiveAndEnabled
          ? v_object.isActiveAndEnabled
          : v_object.Covers(v_renderer);
      if (v_counts) v_object.PartActivityChanged();
    }
  }
}
