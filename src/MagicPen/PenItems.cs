/*
 * Harmony patches that let the game's items interact with pen drawings. When a player plants an
 * item or casts a spike on a drawing, a prefix uses PenItemGround to swap the player's ground for
 * the drawing's item body. The game's own method then runs, and a finalizer swaps the ground back
 * and attaches the result to the drawing. A drawing with no such body makes the prefix pop the
 * item and end the ability, while a rocket engine ignites the drawing instead. Further patches
 * answer spike raycasts and closest-point queries from the drawn shape, and unlink pen-owned
 * composites from boxes and circles being destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine;
using MiraVia;
using MiraVia.Abilities;

namespace MiraVia.Abilities.MagicPen
{
    // While an item is planted on a pen drawing, the player's ground is swapped for the drawing's
    // item body. A drawing without such a body refuses the item.
    internal static class PenItemGround
    {
        /// <summary>
        /// Reads and writes the private attachedGround field of PlayerPhysics; in this file only
        /// Begin and End write through it.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PlayerPhysics, StickyRoundedRectangle> GroundRef =
            AccessTools.FieldRefAccess<PlayerPhysics, StickyRoundedRectangle>("attachedGround");

        /// <summary>
        /// Holds the ground replaced by Begin so End can restore it, plus the drawing whose body
        /// stood in for it.
        /// </summary>
        internal sealed class Swap
        {
            public StickyRoundedRectangle Original;
            public PenManager.Stroke Stroke;
        }

        // False only when the drawing has no body to hold the item; the caller refuses the build then.
        internal static bool Begin(PlayerPhysics physics, out Swap swap, out PenManager.Stroke rejectedBy)
        {
            // Returning true with a null swap means nothing changed and the game's code runs as
            // usual. This happens when no pen drawings exist, physics is null, or the ground is
            // not a drawing surface.
            swap = null;
            rejectedBy = null;
            if (!PenManager.Any || physics == null) return true;
            StickyRoundedRectangle g = physics.getAttachedGround();
            var s = PenManager.Surface(g);
            PenManager.DebugItemLog = "zemin " + (g != null ? g.name : "yok") + ", cizim " + (s != null ? s.Id.ToString() : "-");
            if (s == null) return true;
            var body = PenManager.ItemGround(s);
            PenManager.DebugItemLog += ", dolu " + s.Closed + ", durum " + s.State + ", govde " + (body != null ? "var" : "yok");
            if (body == null) { rejectedBy = s; return false; }
            // The original ground is saved before the field is overwritten, so End has something
            // to restore.
            swap = new Swap { Original = g, Stroke = s };
            GroundRef(physics) = body;
            return true;
        }

        internal static void End(PlayerPhysics physics, Swap swap)
        {
            // A null swap means Begin changed nothing, so there is nothing to put back.
            if (swap != null && physics != null) GroundRef(physics) = swap.Original;
        }
    }

    // Planting on a pen drawing: a rocket engine ignites the drawing, other items go onto its body,
    // and a drawing that cannot hold the item pops it off.
    [HarmonyPatch(typeof(PlantObjectOnPlatform), "PlantObject")]
    internal static class Patch_PlantObject_PenItems
    {
        /// <summary>
        /// Direct accessors to the game class's private fields, built once. exit is the
        /// parameterless ExitAbility, invoked to end the ability whenever the original method is
        /// skipped.
        /// </summary>
        static readonly AccessTools.FieldRef<PlantObjectOnPlatform, PlayerPhysics> physicsRef = AccessTools.FieldRefAccess<PlantObjectOnPlatform, PlayerPhysics>("playerPhysics");
        static readonly AccessTools.FieldRef<PlantObjectOnPlatform, PlayerBody> bodyRef = AccessTools.FieldRefAccess<PlantObjectOnPlatform, PlayerBody>("body");
        static readonly AccessTools.FieldRef<PlantObjectOnPlatform, SpriteRenderer> dummyRef = AccessTools.FieldRefAccess<PlantObjectOnPlatform, SpriteRenderer>("dummyTeslaCoil");
        static readonly AccessTools.FieldRef<PlantObjectOnPlatform, bool> playDummyRef = AccessTools.FieldRefAccess<PlantObjectOnPlatform, bool>("playDummyAnimation");
        static readonly System.Reflection.MethodInfo exit = AccessTools.Method(typeof(PlantObjectOnPlatform), "ExitAbility", Type.EmptyTypes);

        /// <summary>
        /// Returning false skips the game's PlantObject, and the __state set here is handed to the
        /// Finalizer.
        /// </summary>
        static bool Prefix(PlantObjectOnPlatform __instance, out PenItemGround.Swap __state)
        {
            __state = null;
            PlayerPhysics physics = physicsRef(__instance);
            PlayerBody body = bodyRef(__instance);
            SpriteRenderer dummy = dummyRef(__instance);
            if (PenManager.Any && physics != null && body != null
                && __instance.gameObject.GetComponent<PlaceRocketEngine>() != null)
            {
                // The engine branch applies only when the ground belongs to a pen stroke segment;
                // on any other ground a rocket engine falls through to the normal item path.
                var engineGround = PenManager.SegOf(physics.getAttachedGround())?.Stroke;
                if (engineGround != null)
                {
                    // An outline with fewer than three points gives no usable surface normal, so
                    // straight up is used. The contact point lies one player radius from the
                    // body's centre, against that normal.
                    Vec2 engineNormal = engineGround.Outline.Count >= 3
                        ? PenManager.SurfaceNormal(engineGround, body.position, Fix.Zero) : Vec2.up;
                    Vec2 engineContact = body.position - engineNormal * physics.radius;
                    PenManager.Ignite(engineGround, engineContact);
                    PenManager.DebugEngineMelts++;
                    PenFx.ItemPop(dummy, (Vector2)engineContact, (Vector2)engineNormal, PoppedItem.Kind.Engine);
                    // The preview is hidden, its animation stopped and the ability ended, with no
                    // planting since the ignition consumes the engine. __state stays null, so the
                    // Finalizer restores nothing.
                    if (dummy != null) dummy.gameObject.SetActive(false);
                    playDummyRef(__instance) = false;
                    exit?.Invoke(__instance, null);
                    return false;
                }
            }
            if (PenItemGround.Begin(physics, out __state, out PenManager.Stroke rejectedBy))
                return true;

            // Reached only when Begin returned false, which requires pen drawings, a non-null
            // physics and a set rejectedBy, so the normal and radius below can be read.
            PenManager.DebugItemRejects++;
            if (body != null)
            {
                Vec2 normal = PenManager.SurfaceNormal(rejectedBy, body.position, Fix.Zero);
                PenFx.ItemPop(dummy, (Vector2)(body.position - normal * physics.radius), (Vector2)normal, PoppedItem.Kind.Item);
            }
            if (dummy != null) dummy.gameObject.SetActive(false);
            playDummyRef(__instance) = false;
            exit?.Invoke(__instance, null);
            return false;
        }

        /// <summary>
        /// Harmony runs this after PlantObject whether it returned, threw or was skipped. The
        /// ground is restored in every case, and returning the exception unchanged rethrows it.
        /// </summary>
        private static Exception Finalizer(PlantObjectOnPlatform __instance, PenItemGround.Swap __state, Exception __exception)
        {
            PenItemGround.End(physicsRef(__instance), __state);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class Patch_PlaceItem_PenAttach
    {
        /// <summary>
        /// Both Place methods get the same Postfix; its ground parameter and __result bind by name
        /// in each.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlaceRocketEngine), "Place");
            yield return AccessTools.Method(typeof(PlaceSparkNode), "Place");
        }

        private static void Postfix(StickyRoundedRectangle ground, GameObject __result)
        {
            if (!PenManager.Any || __result == null) return;
            var s = PenManager.SegOf(ground)?.Stroke;
            PenManager.DebugItemLog += "; takildi: " + (ground != null ? ground.name : "yok") + ", cizim " + (s != null ? s.Id.ToString() : "-") + ", govde mi " + (s != null && s.Anchor != null && ground.GetComponent<Boulder>() == s.Anchor);
            // Attaches only when the ground carries the Boulder that is the drawing's Anchor;
            // items placed on other ground of a drawing are left unattached.
            if (s != null && s.Anchor != null && ground.GetComponent<Boulder>() == s.Anchor)
            {
                PenManager.Attach(s, __result);
            }
        }
    }

    // A spike cast from a pen drawing: its raycasts use the drawing for the cast, and the spike
    // is attached to the drawing afterwards.
    [HarmonyPatch(typeof(Spike), "CastSpike")]
    internal static class Patch_Spike_PenItems
    {
        static readonly AccessTools.FieldRef<Spike, PlayerPhysics> physicsRef = AccessTools.FieldRefAccess<Spike, PlayerPhysics>("playerPhysics");
        static readonly AccessTools.FieldRef<Spike, PlayerBody> bodyRef = AccessTools.FieldRefAccess<Spike, PlayerBody>("body");
        static readonly AccessTools.FieldRef<Spike, SpikeAttack> prefabRef = AccessTools.FieldRefAccess<Spike, SpikeAttack>("spikePrefab");
        static readonly AccessTools.FieldRef<Spike, SpikeAttack> currentRef = AccessTools.FieldRefAccess<Spike, SpikeAttack>("currentSpike");
        static readonly System.Reflection.MethodInfo exit = AccessTools.Method(typeof(Spike), "ExitAbility", Type.EmptyTypes);

        /// <summary>
        /// While CastSpike runs, SpikeStroke makes the raycast patch answer from this drawing; it
        /// is set only when a ground swap happened.
        /// </summary>
        static bool Prefix(Spike __instance, out PenItemGround.Swap __state)
        {
            PlayerPhysics physics = physicsRef(__instance);
            if (PenItemGround.Begin(physics, out __state, out PenManager.Stroke rejectedBy))
            {
                if (__state != null) PenManager.SpikeStroke = __state.Stroke;
                return true;
            }
            PenManager.DebugItemRejects++;
            PlayerBody body = bodyRef(__instance);
            SpikeAttack prefab = prefabRef(__instance);
            if (body != null)
            {
                // Instead of casting, the spike prefab's visual pops off at the contact point
                // against the drawing's normal, and the ability ends.
                Vec2 normal = PenManager.SurfaceNormal(rejectedBy, body.position, Fix.Zero);
                PenFx.SpikePop(prefab != null ? prefab.gameObject : null, (Vector2)(body.position - normal * physics.radius), (Vector2)normal);
            }
            exit?.Invoke(__instance, null);
            return false;
        }

        /// <summary>
        /// SpikeStroke is cleared first, so raycasts after the cast behave normally even if
        /// CastSpike threw. The spike is attached only when the cast finished without an exception
        /// and left a live spike.
        /// </summary>
        private static Exception Finalizer(Spike __instance, PenItemGround.Swap __state, Exception __exception)
        {
            PenManager.SpikeStroke = null;
            if (__state != null)
            {
                PenItemGround.End(physicsRef(__instance), __state);
                SpikeAttack spike = currentRef(__instance);
                if (__exception == null && spike != null && !spike.IsDestroyed)
                    PenManager.Attach(__state.Stroke, spike.gameObject);
            }
            return __exception;
        }
    }

    /// <summary>
    /// Targets the overload taking two Vec2 values, a RoundedRect and two out Fix values, whose
    /// arguments are matched by position as __0 to __4.
    /// </summary>
    [HarmonyPatch(typeof(Raycast), nameof(Raycast.RayCastRoundedRect),
        new Type[] { typeof(Vec2), typeof(Vec2), typeof(RoundedRect), typeof(Fix), typeof(Fix) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
    internal static class Patch_Raycast_PenSpike
    {
        // Only while SpikeStroke is set: the rect argument is ignored, the stroke's shape fills
        // both out values and the result, and the game's raycast is skipped.
        static bool Prefix(Vec2 __0, Vec2 __1, ref Fix __3, ref Fix __4, ref bool __result)
        {
            PenManager.Stroke s = PenManager.SpikeStroke;
            if (s == null) return true;
            __result = PenManager.RayThrough(s, __0, __1, out __3, out __4);
            return false;
        }
    }

    // A pen drawing's ground box does not match its drawn shape, so closest-point queries are
    // answered with the drawn outline instead.
    [HarmonyPatch(typeof(StickyRoundedRectangle), "GetClosestPoint")]
    internal static class Patch_Sticky_PenClosest
    {
        /// <summary>
        /// Maps the query point to the stroke's local surface coordinate and back to a surface
        /// position, giving the nearest point on the drawn outline rather than on the ground box.
        /// </summary>
        static bool Prefix(StickyRoundedRectangle __instance, Vec2 __0, ref Vec2 __result)
        {
            if (!PenManager.Any) return true;
            var s = PenManager.Surface(__instance);
            if (s == null) return true;
            __result = PenManager.SurfacePosition(s, PenManager.SurfaceLocal(s, __0, Fix.Zero), Fix.Zero);
            return false;
        }
    }

    // Before a box or circle of a pen-owned composite body is destroyed, unlink it from that composite.
    [HarmonyPatch(typeof(DetPhysics), "DestroyBox")]
    internal static class Patch_DetPhysics_PenDestroyBox
    {
        /// <summary>
        /// Finds the box by its parent's instance id and touches only a live composite that
        /// PenManager owns. Removing the id from the composite and clearing the back-link keeps the
        /// composite from referring to a box that is about to be destroyed.
        /// </summary>
        static void Prefix(DetPhysics __instance, PhysicsParent __0)
        {
            if (!PenManager.Any) return;
            PhysicsBodyList<Box> boxes = __instance.boxes;
            int id = __0.instanceId;
            if (!boxes.ContainsParent(id)) return;
            int at = boxes.ColliderIndex(id);
            CompositeBody comp = boxes.physicsBodies[at].compositeParent;
            if (comp == null || comp.IsDestroyed || !PenManager.OwnsComposite(comp)) return;
            comp.boxIds.Remove(id);
            boxes.physicsBodies[at].compositeParent = null;
        }
    }

    [HarmonyPatch(typeof(DetPhysics), "DestroyCircle")]
    internal static class Patch_DetPhysics_PenDestroyCircle
    {
        /// <summary>
        /// Same as the box case, for circles and the composite's circleIds.
        /// </summary>
        static void Prefix(DetPhysics __instance, PhysicsParent __0)
        {
            if (!PenManager.Any) return;
            PhysicsBodyList<Circle> circles = __instance.circles;
            int id = __0.instanceId;
            if (!circles.ContainsParent(id)) return;
            int at = circles.ColliderIndex(id);
            CompositeBody comp = circles.physicsBodies[at].compositeParent;
            if (comp == null || comp.IsDestroyed || !PenManager.OwnsComposite(comp)) return;
            comp.circleIds.Remove(id);
            circles.physicsBodies[at].compositeParent = null;
        }
    }
}
