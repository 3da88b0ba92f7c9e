/*
 * Holds the data shapes PenManager works with, all in the game's fixed-point types. Stroke is the
 * central record, with segments, outline, physics boxes, surface paths, hold and throw state,
 * special effects, passengers and riders. Smaller classes cover puddles, drops, signs, per-player
 * status timers, fireballs, boulders and slicks, and ShapeInfo holds the measurements used to
 * classify a drawn shape. Four Harmony patches follow: a hover-fall replacement for gravity on
 * players with a pen session, ink control for players standing on a stroke, a guard against
 * destroying a null behaviour, and a jump boost for powered players.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using MiraVia.Core;
using MiraVia.Core.AbilityManagement;
using MiraVia.Core.PhysicsUtil;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    internal static partial class PenManager
    {
        /// <summary>
        /// A mutable record. The list fields are readonly, so every reference to a stroke sees the
        /// same lists for the stroke's whole life; they are cleared and refilled, never replaced.
        /// </summary>
        internal sealed class Stroke
        {
            public int Id;
            public int Owner;
            public Ink Color;
            /// <summary>
            /// One of the five stages listed in the State enum below.
            /// </summary>
            public State State;
            public Vec2 Offset;
            public BoplFixedMath.Fix Age;
            public BoplFixedMath.Fix Life;
            public BoplFixedMath.Fix MeltT;
            public BoplFixedMath.Fix FallSpeed;
            public bool InWater;
            public StrokeLook Look;
            public bool Closed;                           // last segment joins back to the first
            public ShapeMask Mask;
            public BoplFixedMath.Fix FallDistance;
            public Vec2 BoundMin, BoundMax;
            public BoplFixedMath.Fix LastRadius;
            /// <summary>
            /// PenWeightContact relies on PenManager.SegOf to reach a segment's Stroke, which is
            /// how it skips a stroke's own segments.
            /// </summary>
            public readonly List<Seg> Segs = new List<Seg>();
            public readonly List<Vec2> Drawn = new List<Vec2>();     // the ink as the pen laid it, no extension
            public readonly List<Grab> Grabs = new List<Grab>();
            public readonly List<Vec2> Outline = new List<Vec2>();
            public readonly List<int> Triangles = new List<int>();
            public readonly Dictionary<long, SurfacePath> Paths = new Dictionary<long, SurfacePath>();
            public readonly List<DPhysicsBox> PhysicsBoxes = new List<DPhysicsBox>();  // the ink's shape in the real engine
            /// <summary>
            /// Filled by PenWeightContact, and only while Anchor is set: each platform appears once
            /// and has a normal facing up at the contact.
            /// </summary>
            public readonly List<StickyRoundedRectangle> Supports = new List<StickyRoundedRectangle>(); // platforms the stroke rests on

            public bool Held;
            /// <summary>
            /// Starts at -1, as ErasedTick and PushTick do, rather than the default zero.
            /// </summary>
            public int Thrower = -1;
            public Vec2 Throw;
            public Vec2 Pivot;
            public BoplFixedMath.Fix Rotation;
            public BoplFixedMath.Fix Mass;
            public BoplFixedMath.Fix Inertia;
            public readonly List<GameObject> Attached = new List<GameObject>();
            public BoplFixedMath.Fix SupportTime;
            public StickyRoundedRectangle ImpactPlatform;  // the platform a flying stroke struck
            public Boulder Anchor;          // the boulder that carries it
            public int ErasedTick = -1;
            public readonly List<Vec2> Path = new List<Vec2>();
            public BoplFixedMath.Fix ThrowTime;
            public BoplFixedMath.Fix ThrownAge;
            public Special Special;
            public Vec2 SpecialDir;
            public BoplFixedMath.Fix SpecialTime;
            public BoplFixedMath.Fix SpecialAge;
            public Vec2 SpecialCenter;
            public BoplFixedMath.Fix SpecialRadius;
            public BoplFixedMath.Fix SpecialValue;
            public BoplFixedMath.Fix SpecialRange;
            public int SpecialSign;
            public int SpecialPhase;
            public bool Ghost;
            public bool Killed;
            public Vec2 Impact;
            public bool Burning;
            public BoplFixedMath.Fix BurnT;
            public Vec2 BurnFrom;
            public bool Controlled;
            public bool WasControlled;
            public Vec2 ControlVel;
            public bool Frozen;
            public BoplFixedMath.Fix Crack;

            public StickyRoundedRectangle ExitPlatform;
            public Vec2 ExitRel, ExitAbs, Drift;
            public BoplFixedMath.Fix PushBest;

            public readonly List<Passenger> Passengers = new List<Passenger>();

            public readonly List<Rider> Riders = new List<Rider>();
            public int PushTick = -1;

            public readonly List<BoplBody> Caught = new List<BoplBody>();
            public BoplFixedMath.Fix TrackLength;
            public readonly List<Vec2> Track = new List<Vec2>();
        }

        internal sealed class Passenger
        {
            public int PlayerId;
            public Vec2 Offset;
            public int Presses;
            public bool JumpWas;
            public BoplFixedMath.Fix S;
            public BoplFixedMath.Fix Ridden;
        }

        internal sealed class Puddle
        {
            public int Id;
            public Vec2 Pos;           // centre of the pool in world space
            public Vec2 Normal;        // the blob's own facing out of the surface it rests on
            public StickyRoundedRectangle Platform;
            public BoplFixedMath.Fix Local;
            /// <summary>
            /// The only Fix field here that starts at One; all the others start at zero.
            /// </summary>
            public BoplFixedMath.Fix Size = BoplFixedMath.Fix.One;
            public BoplFixedMath.Fix Age;
            public BoplFixedMath.Fix Life;
            public Ink Color;
            public PuddleLook Look;
        }

        internal sealed class Drop
        {
            public int Id;
            public Vec2 Pos;
            public Vec2 Vel;
            public Ink Color;
            public BoplFixedMath.Fix Age;
        }

        internal sealed class Sign
        {
            public Player Player;
            public int PlayerId;
            public int Owner;
            public Ink Color;
            public BoplFixedMath.Fix Time;
            public SignLook Look;
        }

        internal sealed class Status
        {
            public readonly List<PlayerCollision> Shielded = new List<PlayerCollision>();
            public int PlayerId;
            public Player Player;
            public BoplFixedMath.Fix Frozen;
            public BoplFixedMath.Fix FreezeImmune;
            public BoplFixedMath.Fix Hypno;
            public BoplFixedMath.Fix HypnoImmune;
            public BoplFixedMath.Fix Power;
            /// <summary>
            /// Kept next to Power so the remaining share can be worked out; for example, Power 1 of
            /// PowerFull 4 leaves a quarter.
            /// </summary>
            public BoplFixedMath.Fix PowerFull;    // the timer the current power was started with
            public BoplFixedMath.Fix Hangover;
            public BoplFixedMath.Fix Cold;
            public BoplFixedMath.Fix Chill;
            public SlimeController Slime;
            public StatusLook Look;
        }

        internal sealed class Fireball
        {
            public int Owner;
            public int From;
            public Vec2 Pos, Vel;
            public BoplFixedMath.Fix Age;
            public BoplFixedMath.Fix S;
            public bool Orbit;
            public FireballLook Look;
        }

        /// <summary>
        /// A struct, so a Mover read out of a collection is a copy, and changing its fields does
        /// not change the stored entry.
        /// </summary>
        internal struct Mover
        {
            public BoplBody Body;
            public long Key;
            public BoplFixedMath.Fix Radius;
            public BounceBall Rock;
            public Grenade Grenade;
        }

        internal sealed class Rider
        {
            public BoplBody Body;
            public long Key;
            public BoplFixedMath.Fix S;
            public BoplFixedMath.Fix Release;
            public BoplFixedMath.Fix Speed;
            public BoplFixedMath.Fix Fuse;
            public Grenade Grenade;
        }

        internal sealed class InkBoulder
        {
            public Boulder Boulder;
            public Ink Color;
            public bool Frozen;
            public bool Thrown;
            public bool Hovering;
            public BoplFixedMath.Fix Age;
            public BoplFixedMath.Fix Life;
            public BoplFixedMath.Fix ThrownAt;
            public InkBoulderLook Look;
        }

        private sealed class InkGrab
        {
            public Ink Color;
            public bool Frozen;
            public BoplFixedMath.Fix Gouged;
        }

        // The ink's surface reduced to a walkable path: a running length with a point and
        // an upward facing per sample.
        internal sealed class SurfacePath
        {
            /// <summary>
            /// Points, Distance and Normals line up by index.
            /// </summary>
            public BoplFixedMath.Fix Length;
            public readonly List<Vec2> Points = new List<Vec2>();
            public readonly List<BoplFixedMath.Fix> Distance = new List<BoplFixedMath.Fix>();
            public readonly List<Vec2> Normals = new List<Vec2>();
        }

        internal sealed class Slick
        {
            public int Id;
            public BoplFixedMath.Fix X;
            public BoplFixedMath.Fix Half;
            public BoplFixedMath.Fix Age;
            public bool Frozen;
            public Ink Color;
            public SlickLook Look;
        }

        /// <summary>
        /// Pairs a platform's rounded-rectangle collider with the sticky rectangle it belongs to.
        /// </summary>
        private struct Plat { public RoundedRect Col; public StickyRoundedRectangle S; }

        /// <summary>
        /// A struct holding a ground, a position along it and a tick.
        /// </summary>
        private struct SafeSpot { public StickyRoundedRectangle Ground; public BoplFixedMath.Fix Local; public int Tick; }

        internal struct ShapeInfo
        {
            public InkShape Kind;
            public Vec2 Center;           // circle: where it sits
            public BoplFixedMath.Fix Radius;
            public Vec2 Dir;              // line: heading at each end
            public Vec2 EndDir;
            public int Sign;              // arc: 1 counter-clockwise, -1 clockwise
            public BoplFixedMath.Fix Turning;    // winding change along the stroke
            public BoplFixedMath.Fix AbsTurning;
            public BoplFixedMath.Fix Length;
            public BoplFixedMath.Fix Roundness;
            public int Corners;
            public int Tips;
            public int Crossings;         // where the drawn line passes through itself
            public bool Closed;
            /// <summary>
            /// Bounds 4 wide and 1 high give an Aspect of 4.
            /// </summary>
            public BoplFixedMath.Fix Aspect;      // long side over short side of the bounds
            public BoplFixedMath.Fix Winding;
            public BoplFixedMath.Fix TipGap;      // distance between the two tips
            /// <summary>
            /// A gap of 1 on a stroke 10 long gives 0.1; a closed-looking stroke has a ratio near
            /// zero.
            /// </summary>
            public BoplFixedMath.Fix TipRatio;    // that gap over the stroke's length
            public int TipPlaces;
        }

        /// <summary>
        /// Declared in order, so Drawing is 0 and Melting is 4.
        /// </summary>
        internal enum State { Drawing, Solid, Falling, Landed, Melting }
    }

    /// <summary>
    /// Prefix on PlayerPhysics.AddGravityFactor that replaces normal gravity for any player who has
    /// a pen session.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPhysics), "AddGravityFactor")]
    internal static class Patch_PlayerPhysics_PenHover
    {
        /// <summary>
        /// A compiled accessor for the private field "body", so each call avoids slower reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerPhysics, PlayerBody> bodyRef =
            AccessTools.FieldRefAccess<PlayerPhysics, PlayerBody>("body");
        /// <summary>
        /// Returns true, so the original gravity runs, unless every lookup succeeds and the player
        /// has a session; then it returns false and the original is skipped. In that case the
        /// velocity moves a fraction rate of the way toward (0, -HoverFall). For example, with v =
        /// (2, 1) and rate 0.25, x becomes 2 + (0 - 2) * 0.25 = 1.5, so sideways speed also fades.
        /// Rising players blend at 0.25 and falling players at HoverBlend.
        /// </summary>
        private static bool Prefix(PlayerPhysics __instance)
        {
            // This session count check runs before GetComponent, so the patch costs little when no
            // pen is active.
            if (PenManager.Sessions.Count == 0) return true;
            PlayerBody body = bodyRef(__instance);
            if (body == null) return true;
            IPlayerIdHolder pidh = __instance.GetComponent<IPlayerIdHolder>();
            if (pidh == null || PenManager.FindSession(pidh.GetPlayerId()) == null) return true;
            Vec2 v = body.selfImposedVelocity;
            Vec2 target = new Vec2(BoplFixedMath.Fix.Zero,
                -PenTuning.HoverFall);
            BoplFixedMath.Fix rate = v.y > BoplFixedMath.Fix.Zero ? (BoplFixedMath.Fix)0.25 : PenTuning.HoverBlend;
            body.selfImposedVelocity = v + (target - v) * rate;
            return false;
        }
    }

    /// <summary>
    /// Prefix and finalizer on ControlPlatform.UpdateSim that let a grounded player steer the ink
    /// stroke they stand on.
    /// </summary>
    [HarmonyPatch(typeof(ControlPlatform), "UpdateSim")]
    internal static class Patch_ControlPlatform_PenInk
    {
        private static readonly AccessTools.FieldRef<ControlPlatform, PlayerPhysics> physicsRef =
            AccessTools.FieldRefAccess<ControlPlatform, PlayerPhysics>("physics");
        private static readonly AccessTools.FieldRef<ControlPlatform, Player> playerRef =
            AccessTools.FieldRefAccess<ControlPlatform, Player>("player");
        /// <summary>
        /// __state records whether this call set SuppressInkForce, so the finalizer clears only a
        /// flag that this call set.
        /// </summary>
        private static void Prefix(ControlPlatform __instance, BoplFixedMath.Fix simDeltaTime,
            out bool __state)
        {
            __state = false;
            if (!PenManager.Any) return;
            PlayerPhysics pp = physicsRef(__instance);
            Player pl = playerRef(__instance);
            // The player must be on the ground, and the attached ground must map to a stroke
            // through PenManager.Surface.
            if (pp == null || pl == null || !pp.IsGrounded()) return;
            PenManager.Stroke s = PenManager.Surface(pp.getAttachedGround());
            if (s == null) return;
            // During a time stop only players protected from it may move ink.
            if (GameTime.IsTimeStopped() && !pl.isProtectedFromTimeStop) return;
            // The delta comes from GameTime.FixedDeltaTime for this player's id, not the raw
            // simDeltaTime.
            PenManager.ControlInk(s, pl, GameTime.FixedDeltaTime(pl.Id, simDeltaTime));
            // The flag stays set while the original UpdateSim runs, and the finalizer clears it
            // afterwards.
            PenManager.SuppressInkForce = true;
            __state = true;
        }

        /// <summary>
        /// Harmony runs a finalizer even when the original throws. Returning __exception unchanged
        /// lets the error go on as before, while the flag is still cleared.
        /// </summary>
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state) PenManager.SuppressInkForce = false;
            return __exception;
        }
    }

    // Skips destroying a behaviour reference that is null.
    [HarmonyPatch(typeof(Updater), "DestroyFix", new Type[] { typeof(MonoBehaviour) })]
    internal static class Patch_Updater_PenDestroyNull
    {
        // ReferenceEquals tests for a true null only. A Unity object that has been destroyed but
        // is still referenced is not null here, so it still reaches DestroyFix.
        private static bool Prefix(MonoBehaviour mb)
        {
            return !ReferenceEquals(mb, null);
        }
    }

    /// <summary>
    /// Prefix and finalizer on PlayerPhysics.Jump that scale jump strength for powered players
    /// during a single jump.
    /// </summary>
    [HarmonyPatch(typeof(PlayerPhysics), "Jump")]
    internal static class Patch_PlayerPhysics_PenPowerJump
    {
        /// <summary>
        /// Zero in __state means the strength was left alone. Otherwise it holds the original
        /// strength to restore.
        /// </summary>
        private static void Prefix(PlayerPhysics __instance, out BoplFixedMath.Fix __state)
        {
            __state = BoplFixedMath.Fix.Zero;
            if (!PenManager.AnyStatus) return;
            IPlayerIdHolder pidh = __instance.GetComponent<IPlayerIdHolder>();
            if (pidh == null || !PenManager.IsPowered(pidh.GetPlayerId())) return;
            __state = __instance.jumpStrength;
            // With strength 10 and PowerJump 1.5, Jump runs with 15 and the finalizer restores 10.
            __instance.jumpStrength = __state * PenTuning.PowerJump;
        }

        private static Exception Finalizer(PlayerPhysics __instance, BoplFixedMath.Fix __state,
            Exception __exception)
        {
            // The restore happens even if Jump throws. An original strength of zero is skipped,
            // but it would be unchanged by the multiply anyway.
            if (__state != BoplFixedMath.Fix.Zero) __instance.jumpStrength = __state;
            return __exception;
        }
    }
}
