// Stand-in for the game: a player's movement - walking on a platform's surface, jumping, falling and landing.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// Moves the player's body. On the ground the player is a position along the platform's surface (a fraction of its
/// perimeter) and is placed through the platform's own methods; in the air he falls and lands on platform tops.
/// </summary>
public class PlayerPhysics : MonoBehaviour
{
    public Fix radius = (Fix)0.7;
    public Fix Speed = (Fix)12;
    public Fix accel = (Fix)80;
    public Fix airAccel = (Fix)40;
    public Fix groundedSpeed;
    public Fix jumpStrength = (Fix)22;
    public Fix gravity = (Fix)50;
    public Fix maxFallSpeed = (Fix)30;

    private StickyRoundedRectangle attachedGround;
    private PlayerBody body;
    private RaycastHit2D[] blockableTerrainHitBuffer = new RaycastHit2D[8];
    // How much grounded speed is kept per step without input (ice keeps more).
    private Fix PlatformSlipperyness01 = (Fix)0.7;

    public Fix LocalPlatformPos { get; private set; }

    internal void Init(PlayerBody b, Fix scale)
    {
        body = b;
        radius = radius * scale;
    }

    public PlayerBody GetPlayerBody() => body;

    public bool IsGrounded() => attachedGround != null;

    public StickyRoundedRectangle getAttachedGround() => attachedGround;

    public void AttachToGround(StickyRoundedRectangle ground, Vec2 worldPos)
    {
        attachedGround = ground;
        LocalPlatformPos = ground.LocalPlayerPosFromPos(worldPos, radius);
        PlatformSlipperyness01 = ground.platformType == PlatformType.Ice ? (Fix)0.98 : (Fix)0.7;
    }

    /// <summary>Leaves the ground; carrySpeed turns the walking speed into air speed, stop zeroes all motion.</summary>
    public void UnGround(bool carrySpeed, bool stop)
    {
        if (carrySpeed && attachedGround != null)
        {
            body.selfImposedVelocity = Vec2.MulByNegI(attachedGround.currentNormal(body)) * groundedSpeed;
        }
        if (stop)
        {
            body.selfImposedVelocity = Vec2.zero;
            body.externalVelocity = Vec2.zero;
        }
        attachedGround = null;
        groundedSpeed = Fix.Zero;
    }

    /// <summary>Drops the player when the ground under him is gone or switched off.</summary>
    public void DropPlatformTest()
    {
        if (attachedGround == null || attachedGround.IsDestroyed || !attachedGround.gameObject.activeInHierarchy)
        {
            attachedGround = null;
            groundedSpeed = Fix.Zero;
        }
    }

    public Fix incrementTowards(Fix current, Fix target, Fix accel, Fix dt)
    {
        Fix step = accel * dt;
        if (Fix.Abs(target - current) <= step) return target;
        return current + (target > current ? step : -step);
    }

    /// <summary>The grounded player's whole step: walk, then stand where the platform says.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGrounded(Vec2 inputVector, Fix simDeltaTime)
    {
        Move(inputVector, simDeltaTime, true);
        if (!IsGrounded()) return;
        body.externalVelocity = body.externalVelocity * PlatformSlipperyness01;
        body.position = getAttachedGround().PositionFromLocalPlayerPos(LocalPlatformPos, radius);
    }

    /// <summary>The grounded walk: speed along the surface from the input, then along the surface by that speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vec2 inputVector, Fix simDeltaTime, bool moveAlongSurface)
    {
        StickyRoundedRectangle ground = attachedGround;
        if (ground == null) return;
        Fix dt = GameTime.FixedDeltaTime(GetComponent<IPlayerIdHolder>().GetPlayerId(), simDeltaTime);
        Vec2 normal = ground.currentNormal(body);
        Vec2 surface = Vec2.MulByNegI(normal);
        Fix dot = Vec2.Dot(Vec2.NormalizedSafe(inputVector), surface);
        Fix desired = Fix.Abs(dot) >= Constants.GROUNDALIGNMENTDEADZONE ? (Fix)Fix.Sign(dot) : Fix.Zero;
        groundedSpeed = desired == Fix.Zero
            ? groundedSpeed * PlatformSlipperyness01
            : incrementTowards(groundedSpeed, desired * Speed, accel, dt);
        if (moveAlongSurface)
        {
            Fix speed = groundedSpeed + Vec2.Dot(body.externalVelocity, surface);
            LocalPlatformPos = ground.moveAlongSurface(body, radius, speed, dt, LocalPlatformPos, ref blockableTerrainHitBuffer);
        }
        body.up = ground.currentNormal(body);
        DropPlatformTest();
    }

    /// <summary>Jumps off the ground along its normal, keeping the walking speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (attachedGround == null) return;
        Vec2 normal = attachedGround.currentNormal(body);
        UnGround(true, false);
        body.selfImposedVelocity = body.selfImposedVelocity + normal * jumpStrength;
    }

    /// <summary>Gravity on the player's own velocity, down to the fall-speed limit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddGravityFactor(Fix simDeltaTime)
    {
        Vec2 v = body.selfImposedVelocity;
        body.selfImposedVelocity = new Vec2(v.x, Fix.Max(-maxFallSpeed, v.y - gravity * simDeltaTime));
    }

    /// <summary>The airborne step: gravity, steering, motion, then contacts with platforms.</summary>
    public void UpdateAirborne(Vec2 inputVector, Fix simDeltaTime)
    {
        attachedGround = null;
        Fix dt = GameTime.FixedDeltaTime(GetComponent<IPlayerIdHolder>().GetPlayerId(), simDeltaTime);
        AddGravityFactor(dt);
        Vec2 v = body.selfImposedVelocity;
        Fix targetX = Fix.Abs(inputVector.x) < Constants.DEADZONE ? Fix.Zero : inputVector.x * Speed;
        body.selfImposedVelocity = new Vec2(incrementTowards(v.x, targetX, airAccel, dt), v.y);
        body.position = body.position + (body.selfImposedVelocity + body.externalVelocity) * dt;
        body.externalVelocity = body.externalVelocity * (Fix)0.98;
        body.up = Vec2.up;
        CollideWithPlatforms();
    }

    // Lands on the top of an active platform the body falls onto; any other touch pushes the body out.
    private void CollideWithPlatforms()
    {
        DetPhysics physics = DetPhysics.Get();
        if (physics == null) return;
        PhysicsBodyList<RoundedRect> rects = physics.roundedRects;
        for (int i = 0; i < rects.Length; i++)
        {
            PhysicsParent pp = rects.physicsParents[i];
            if (!DetPhysics.IsActive(pp)) continue;
            RoundedRect rr = rects.colliders[i];
            Vec2 pos = body.position;
            Vec2 closest = rr.ClosestPoint(pos);
            if (!rr.OverlapPoint(pos) && Vec2.Distance(pos, closest) >= radius) continue;
            Vec2 normal = rr.Normal(pos);
            Vec2 velocity = body.selfImposedVelocity + body.externalVelocity;
            StickyRoundedRectangle ground = pp.fixTrans != null ? pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
            if (ground != null && normal.y >= (Fix)0.5 && Vec2.Dot(velocity, normal) <= Fix.Zero)
            {
                RaycastInformation hit = new RaycastInformation { pp = pp, layer = pp.fixTrans.gameObject.layer, nearPos = closest, farPos = closest };
                collideWithGround(hit, closest + normal * radius);
                return;
            }
            body.position = closest + normal * radius;
            body.selfImposedVelocity = body.selfImposedVelocity - normal * Fix.Min(Fix.Zero, Vec2.Dot(body.selfImposedVelocity, normal));
            body.externalVelocity = body.externalVelocity - normal * Fix.Min(Fix.Zero, Vec2.Dot(body.externalVelocity, normal));
        }
    }

    // Lands on the platform a ray or a contact found, at location (one radius out from its surface).
    private void collideWithGround(RaycastInformation hit, Vec2 location)
    {
        StickyRoundedRectangle ground = hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
        if (ground == null) return;
        groundedSpeed = Vec2.Dot(body.selfImposedVelocity, Vec2.MulByNegI(ground.currentNormal(location)));
        body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = Vec2.zero;
        AttachToGround(ground, location);
        body.position = ground.PositionFromLocalPlayerPos(LocalPlatformPos, radius);
    }
}
