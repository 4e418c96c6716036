/*
 * Forwards hits on this component as a routed RPC_Damage to the owner of the piece named by
 * PieceId, only while ZoneTracker reports that piece's ZDO as skipped, and reports StandsInFor as
 * its destructible type.
 */
using UnityEngine;

namespace BelriNia.EasyBake;

internal sealed class StandInDamage : MonoBehaviour, IDestructible
{
	internal ZDOID PieceId;

	internal DestructibleType StandsInFor = DestructibleType.Default;

	public void Damage(HitData hit)
	{
		if (PieceId == ZDOID.None)
		{
			return;
		}
		ZDO zDO = ZDOMan.instance?.GetZDO(PieceId);
		if (zDO == null || !ZoneTracker.IsSkipped(zDO))
		{
			return;
		}
		ZRoutedRpc instance = ZRoutedRpc.instance;
		if (instance != null)
		{
			long owner = zDO.GetOwner();
			instance.InvokeRoutedRPC(owner, PieceId, "RPC_Damage", hit);
		}
	}

	public DestructibleType GetDestructibleType()
	{
		return StandsInFor;
	}
}
