using BoplFixedMath;
using MiraVia.Core.PhysicsUtil;

namespace MiraVia.Core.PhysicsUtil
{
    /// <summary>Edits a physics-body record in place; the record lives in DetPhysics' array.</summary>
    internal delegate void BodyEditor(ref PhysicsBody body);
}

namespace MiraVia
{
    /// <summary>
    /// Helpers for the mod's rounded rects in the game's deterministic physics. The class sits in MiraVia because
    /// MiraVia.Core.PhysicsUtil is a namespace.
    /// </summary>
    internal static class PhysicsUtil
    {
        /// <summary>
        /// About 1e-4 (430000 of 2^32): effectively infinite mass for bodies that must not move, without the zero
        /// that means something else to the physics or gets divided by.
        /// </summary>
        public static readonly Fix PinnedInverseMass = Fix.FromRaw(429497L);

        /// <summary>True when the rect is not destroyed and DetPhysics still lists it, so its index is valid.</summary>
        public static bool IsAlive(DPhysicsRoundedRect rr)
        {
            if (rr == null || rr.IsDestroyed)
            {
                return false;
            }
            DetPhysics physics = DetPhysics.Get();
            return physics != null && physics.roundedRects.ContainsParent(rr.GetPhysicsParent().instanceId);
        }

        /// <summary>Makes the rect's physics entry immovable at its current pose.</summary>
        public static void Pin(DPhysicsRoundedRect rr)
        {
            EditBody(rr, PinBody);
        }

        /// <summary>Hands the rect's physics-body record to edit by reference, so the edits stay.</summary>
        public static void EditBody(DPhysicsRoundedRect rr, BodyEditor edit)
        {
            if (edit == null || !IsAlive(rr))
            {
                return;
            }
            PhysicsBodyList<RoundedRect> list = DetPhysics.Get().roundedRects;
            edit(ref list.physicsBodies[list.ColliderIndex(rr.GetPhysicsParent().instanceId)]);
        }

        private static void PinBody(ref PhysicsBody body)
        {
            body.velocity = Vec2.zero;
            body.angularVelocity = Fix.Zero;
            body.force = Vec2.zero;
            body.gravityScale = Fix.Zero;
            body.inverseMass = PinnedInverseMass;
            body.inverseMomentOfInertia = PinnedInverseMass;
        }
    }
}
