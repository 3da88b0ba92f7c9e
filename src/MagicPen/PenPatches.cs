using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    internal class PenMark : MonoBehaviour { }          // marks the template / the cast instance

    /// <summary>
    /// When a Magic Pen cast is entered, the casting slime starts painting.
    /// </summary>
    [HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.EnterAbility))]
    static class Patch_InstantAbility_MagicPen
    {
        /// <summary>
        /// Runs after EnterAbility, and only on instances marked with PenMark.
        /// </summary>
        static void Postfix(InstantAbility __instance, PlayerInfo playerInfo)
        {
            if (__instance.GetComponent<PenMark>() != null)
                PenManager.Begin(playerInfo.slimeController, __instance, playerInfo.AbilityButtonUsedIndex012);
        }
    }

    /// <summary>
    /// A Magic Pen cannot be cast while the same player is still painting.
    /// </summary>
    [HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.IsCastable))]
    static class Patch_InstantAbility_MagicPenCastable
    {
        static void Postfix(InstantAbility __instance, Player player, ref bool __result)
        {
            // Only ever turns true into false. Any short-circuits the lookups when no session
            // exists.
            if (__result && player != null && PenManager.Any
                && __instance.GetComponent<PenMark>() != null && PenManager.FindSession(player.Id) != null)
                __result = false;
        }
    }
}
