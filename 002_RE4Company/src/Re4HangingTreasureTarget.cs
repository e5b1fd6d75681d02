/*
 * Accepts a positive-force hit only from the local player. The host resolves it through the
 * Director at once; a client sends a treasurehit request and reports success immediately.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company;

public sealed class Re4HangingTreasureTarget : MonoBehaviour, IHittable
{
    public int Id;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX = false, int hitID = -1)
    {
        if (force <= 0 || playerWhoHit == null || playerWhoHit != Controller.Player)
            return false;
        if (Session.Host)
            return Director.Instance.HitTreasure(Id, playerWhoHit);

        Session.Request("treasurehit", Id, Vector3.zero, "");
        return true;
    }
}
