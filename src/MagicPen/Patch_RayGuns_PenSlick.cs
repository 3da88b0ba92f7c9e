/*
 * Stops gun shots, laser beams and cancer bolts at the water wherever the magic pen has painted
 * lines, and makes ice shots that land on the water freeze those lines. The three gun Shoot
 * methods raise PenManager.RayGunDepth for the length of the call. Because of that, the raycast
 * postfixes change only hits made during a shot and leave every other raycast alone. The beam and
 * bolt patches ask PenManager where the path meets the water and whether a painted line covers
 * that point, then cut the reflection or kill the bolt. Patches aimed at MiraVia types find their
 * targets by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;

namespace MiraVia.Abilities.MagicPen
{
    // A gun shot that reaches the sea over a line the magic pen painted stops on that line.

    // ---------------------------------------------------------------------------
    // Gun fire entry points: a depth counter around their Shoot() marks every raycast
    // made while a ray gun fires.
    // ---------------------------------------------------------------------------
    [HarmonyPatch]
    internal static class Patch_RayGuns_PenSlick
    {
        /// <summary>
        /// Harmony applies the same Prefix and Finalizer to each of the three Shoot methods yielded
        /// here.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ShootScaleChange), "Shoot");
            yield return AccessTools.Method(typeof(ShootDuplicator), "Shoot");
            yield return AccessTools.Method(typeof(ShootQuantum), "Shoot");
        }
        /// <summary>
        /// A counter rather than a flag, so a Shoot that leads into another patched Shoot nests
        /// without clearing the mark early.
        /// </summary>
        private static void Prefix() { PenManager.RayGunDepth++; }
        /// <summary>
        /// Harmony runs the finalizer after Shoot whether it returned or threw, so the depth stays
        /// balanced. Returning the caught exception unchanged lets it propagate as it would have.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { PenManager.RayGunDepth--; return __exception; }
    }

    // ---------------------------------------------------------------------------
    // Gun rays: hits made while a ray gun fires are checked against painted lines.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(DetPhysics), "RaycastToClosest")]
    internal static class Patch_DetPhysics_PenSlickRay
    {
        /// <summary>
        /// Runs after every closest-hit raycast, but changes the result only while a ray gun's
        /// Shoot is on the stack and PenManager reports painted lines.
        /// </summary>
        private static void Postfix(ref RaycastInformation __result)
        {
            if (PenManager.RayGunDepth > 0 && PenManager.Any) PenManager.MarkSlick(ref __result);
        }
    }

    /// <summary>
    /// Uses the same depth and Any gating as the single raycast, for the triple variant.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), "RaycastToClosestTriple")]
    internal static class Patch_DetPhysics_PenSlickRayTriple
    {
        private static void Postfix(ref RaycastInformation __result)
        {
            if (PenManager.RayGunDepth > 0 && PenManager.Any) PenManager.MarkSlick(ref __result);
        }
    }

    // ---------------------------------------------------------------------------
    // The laser beam: a beam that would reflect off the water where a painted line
    // lies ends on the line instead.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(DetPhysics), "RaycastBeam",
        new Type[] { typeof(Vec2), typeof(Vec2), typeof(Fix), typeof(Fix) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class Patch_DetPhysics_PenSlickBeamGlow
    {
        // __0 and __1 are the beam's first two arguments, passed on to BeamWaterX; __3 is the
        // second out value.
        private static void Postfix(DetPhysics __instance, Vec2 __0, Vec2 __1,
                                    ref Fix __3, ref bool __result)
        {
            // Only a true result can be cancelled, and with no painted lines there is nothing to
            // test.
            if (!__result || !PenManager.Any || PenManager.Slicks.Count == 0) return;
            Fix x;
            // When the beam's water crossing lies under a painted line, the result is forced false
            // and the second out value zeroed, so the caller sees no reflection there.
            if (PenManager.BeamWaterX(__instance, __0, __1, out x) && PenManager.SlickAt(x))
            {
                __result = false;
                __3 = Fix.Zero;
            }
        }
    }

    [HarmonyPatch(typeof(DetPhysics), "RaycastBeam", new Type[] { typeof(int) })]
    internal static class Patch_DetPhysics_PenSlickBeam
    {
        // References to private DetPhysics beam arrays, built once and indexed by beam number
        // below.
        private static readonly AccessTools.FieldRef<DetPhysics, bool[]> reflectedRef
            = AccessTools.FieldRefAccess<DetPhysics, bool[]>("beamIsReflected");
        private static readonly AccessTools.FieldRef<DetPhysics, Fix[]> reflectionRef
            = AccessTools.FieldRefAccess<DetPhysics, Fix[]>("beamReflectionDistance");
        private static readonly AccessTools.FieldRef<DetPhysics, FixTransform[]> hitRef
            = AccessTools.FieldRefAccess<DetPhysics, FixTransform[]>("beamRaycastHitRRs");

        private static void Postfix(DetPhysics __instance, int __0)
        {
            if (!PenManager.Any || PenManager.Slicks.Count == 0) return;
            bool[] reflected = reflectedRef.Invoke(__instance);
            // Leaves the beam untouched unless the index is in range and that beam is currently
            // marked as reflected.
            if (reflected == null || __0 < 0 || __0 >= reflected.Length || !reflected[__0]) return;
            DetPhysics.BeamBody beam = __instance.beamBodies[__0];
            Fix x;
            if (!PenManager.BeamWaterX(__instance, beam.position, beam.direction, out x)
                || !PenManager.SlickAt(x)) return;
            // The beam's new end is the water crossing: x from BeamWaterX, y at the water surface.
            Vec2 endPos = new Vec2(x, Constants.WATER_HEIGHT);
            // Clearing the flag, the reflection distance and the hit entry together keeps the
            // three arrays agreeing that this beam ends with no reflection.
            reflected[__0] = false;
            reflectionRef.Invoke(__instance)[__0] = Fix.Zero;
            hitRef.Invoke(__instance)[__0] = null;
            // beam.position was read before this write, so the new length runs from the beam start
            // to the crossing point.
            __instance.beamBodies[__0].distance = Vec2.Distance(endPos, beam.position);
            PenManager.OnSlickBeam(endPos);
        }
    }

    // ---------------------------------------------------------------------------
    // Cancer bolts: dead the instant one reaches the water over a painted line.
    // ---------------------------------------------------------------------------
    [HarmonyPatch]
    internal static class Patch_CancerBolt_PenSlick
    {
        private static MethodBase target;
        private static FieldInfo posField;
        private static FieldInfo deadField;

        /// <summary>
        /// Harmony skips the patch when Prepare returns false, so the game loads without error if
        /// CancerBolts or its Bolt fields are not found. The lookups are cached for TargetMethod
        /// and Prefix.
        /// </summary>
        private static bool Prepare()
        {
            Type bolts = AccessTools.TypeByName("MiraVia.Abilities.CancerBeam.CancerBolts");
            Type boltType = bolts != null ? AccessTools.Inner(bolts, "Bolt") : null;
            target = bolts != null ? AccessTools.Method(bolts, "Bounced") : null;
            posField = boltType != null ? AccessTools.Field(boltType, "Pos") : null;
            deadField = boltType != null ? AccessTools.Field(boltType, "Dead") : null;
            return target != null && posField != null && deadField != null;
        }

        private static MethodBase TargetMethod() { return target; }

        /// <summary>
        /// b is the bolt passed to Bounced; returning false skips Bounced, and the false written to
        /// __result becomes its return value.
        /// </summary>
        private static bool Prefix(object b, ref bool __result)
        {
            if (b == null || !PenManager.Any || PenManager.Slicks.Count == 0) return true;
            Vec2 pos = (Vec2)posField.GetValue(b);
            // Acts only when the bolt sits at exactly the water height plus 0.02 and a painted
            // line covers its x; any other height or an uncovered x lets Bounced run as usual.
            if (pos.y != Constants.WATER_HEIGHT + (Fix)0.02 || !PenManager.SlickAt(pos.x)) return true;
            // The bolt is marked dead through reflection before PenManager is notified.
            deadField.SetValue(b, true);
            PenManager.OnSlickBolt(pos);
            __result = false;
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // Freeze rays: an ice shot hitting the water freezes the painted lines there.
    // ---------------------------------------------------------------------------
    [HarmonyPatch]
    internal static class Patch_FreezeRay_PenSlickFreeze
    {
        private static MethodBase target;

        /// <summary>
        /// Resolves IceSurfaces.OnWaterHit(Vec2) by name; if it is not found, the patch is skipped.
        /// </summary>
        private static bool Prepare()
        {
            Type t = AccessTools.TypeByName("MiraVia.Abilities.FreezeRay.Combos.IceSurfaces");
            target = t != null ? AccessTools.Method(t, "OnWaterHit", new Type[] { typeof(Vec2) }) : null;
            return target != null;
        }

        private static MethodBase TargetMethod() { return target; }

        /// <summary>
        /// The prefix only reads the hit point, so OnWaterHit still runs after the painted lines at
        /// that x are frozen.
        /// </summary>
        private static void Prefix(Vec2 __0)
        {
            if (PenManager.Any) PenManager.FreezeSlicks(__0.x);
        }
    }
}
