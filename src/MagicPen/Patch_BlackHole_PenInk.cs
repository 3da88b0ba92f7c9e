using HarmonyLib;

namespace MiraVia.Abilities.MagicPen;

// Black holes don't swallow ink tiles while a pen is active (PenManager.Any).
[HarmonyPatch(typeof(BlackHole), "OnCollide")]
internal static class Patch_BlackHole_PenInk
{
    /// <summary>
    /// Returning false skips OnCollide, so swallowing is blocked only for ink tiles with fixTrans.
    /// </summary>
    private static bool Prefix(CollisionInformation collision) =>
        !PenManager.Any || collision.colliderPP.fixTrans == null || !PenManager.IsInk(collision.colliderPP.instanceId);
    // a non-ink tile still goes through the vanilla body (swallowed normally)
}
