using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // The glue: the smallest patches that join the pen to the game's loop and to the game events its handlers name.

    /// <summary>Each simulation step: PinAll before the players and the physics, Tick after them.</summary>
    [HarmonyPatch(typeof(Updater), nameof(Updater.UpdateSim))]
    internal static class Patch_Updater_PenStep
    {
        private static void Prefix() { PenManager.PinAll(); }
        private static void Postfix(Fix simDeltaTime) { PenManager.Tick(simDeltaTime); }
    }

    /// <summary>The end of a round clears every pen object before the round's own objects go.</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.EndRound))]
    internal static class Patch_RoundManager_PenReset
    {
        private static void Prefix() { PenManager.ResetAll(); }
    }

    /// <summary>A mouse player with an open pen: his mouse strokes become the stick input the pen reads.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ReadMouse))]
    internal static class Patch_Player_PenMouse
    {
        private static void Postfix(Player __instance, Vector2 mouseWorld, bool leftButton, bool rightButton)
        {
            PenManager.Session s = PenManager.FindSession(__instance.Id);
            if (s == null)
            {
                PenAim.Forget(__instance.Id);
                return;
            }
            PenAim.Sample(__instance.Id, leftButton, rightButton, mouseWorld);
            PenAim.Aim(__instance.Id, s.Cursor, mouseWorld, out byte angle, out bool w, out bool down, out bool draw);
            Player.InputProfile inputs = PenManager.InputsRef(__instance);
            inputs.joystickAngleByte = angle;
            inputs.w_IS_DOWN = w;
            inputs.s_IS_DOWN = down;
            inputs.selectButton_IS_DOWN = rightButton;
            inputs.firstAbilityButton_IS_DOWN = s.Button == 0 && draw;
            inputs.secondAbilityButton_IS_DOWN = s.Button == 1 && draw;
            inputs.thirdAbilityButton_IS_DOWN = s.Button == 2 && draw;
        }
    }

    /// <summary>A painting or frozen player's body stands still; a hypnotised one, and one in the hangover, is steered the other way.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.InputVector))]
    internal static class Patch_Player_PenBodyInput
    {
        private static void Postfix(Player __instance, ref Vec2 __result)
        {
            if (PenManager.IsBodyLocked(__instance.Id)) __result = Vec2.zero;
            else if (PenManager.IsInverted(__instance.Id)) __result = -__result;
        }
    }

    /// <summary>The Jump that closes the pen, and any in the short while after it, does not jump.</summary>
    [HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.Jump))]
    internal static class Patch_PlayerPhysics_PenEscapeJump
    {
        private static bool Prefix(PlayerPhysics __instance)
        {
            IPlayerIdHolder holder = __instance.GetComponent<IPlayerIdHolder>();
            return holder == null || !PenManager.HoldsEscape(holder.GetPlayerId());
        }
    }

    /// <summary>A slime form's death drops the power shield's lock.</summary>
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.OnFormDeath))]
    internal static class Patch_Slime_PenFormDied
    {
        private static void Prefix(SlimeController __instance) { PenManager.OnFormDied(__instance); }
    }

    /// <summary>A grounded step on a stroke: its other legs are muted, and the player rides the best leg after it.</summary>
    [HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.UpdateGrounded))]
    internal static class Patch_PlayerPhysics_PenLegs
    {
        private static void Prefix(PlayerPhysics __instance) { PenManager.MuteStroke(__instance.getAttachedGround()); }
        private static void Postfix(PlayerPhysics __instance) { PenManager.FollowStroke(__instance, __instance.GetPlayerBody()); }

        private static Exception Finalizer(Exception __exception)
        {
            PenManager.Unmute();
            return __exception;
        }
    }

    /// <summary>A magnet gun that shoots held green ink throws the stroke.</summary>
    [HarmonyPatch(typeof(MagnetGun), nameof(MagnetGun.ShootHeld))]
    internal static class Patch_MagnetGun_PenThrow
    {
        private static void Prefix(MagnetGun __instance, Vec2 direction)
        {
            PenManager.Stroke st = PenManager.GreenOf(PenManager.HeldItemRef(__instance));
            if (st != null) PenManager.OnMagnetShoot(st, direction, __instance.player != null ? __instance.player.Id : -1);
        }
    }

    /// <summary>A ray-gun hit that ink or a slick absorbs has no effect.</summary>
    [HarmonyPatch(typeof(RayGun), nameof(RayGun.OnRayHit))]
    internal static class Patch_RayGun_PenAbsorb
    {
        private static bool Prefix(RaycastInformation hit) { return !PenManager.Absorbs(hit); }
    }
}
