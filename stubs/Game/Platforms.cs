// Stand-in for the game: platforms (the sticky surface players walk on, moving platforms), boulders and their ring buffer.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum PlatformType
{
    Normal = 0,
    Ice = 2,
    Slime = 5,
}

/// <summary>
/// The surface players stick to. A place on it is a fraction in [0, 1) of the loop around the rounded rect grown by
/// the player's radius, running clockwise from the left end of the top side (so a positive speed walks right on top).
/// </summary>
public class StickyRoundedRectangle : MonoBehaviour
{
    public DPhysicsRoundedRect rr;
    public PlatformType platformType;
    public int pickupPlayerFrames;

    public bool IsDestroyed { get; set; }

    /// <summary>Re-reads the surface from the hitbox after its shape changed.</summary>
    public void UpdateBounds()
    {
        if (rr != null) rr.Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 PositionFromLocalPlayerPos(Fix localPlayerPos, Fix playerRadius)
    {
        RoundedRect s = rr.Shape();
        Fix ex = s.extents.x, ey = s.extents.y, r = s.radius + playerRadius;
        Fix arc = Fix.PiOver2 * r, w = ex * (Fix)2, h = ey * (Fix)2;
        Fix d = Fix.SlowMod(localPlayerPos, Fix.One) * Perimeter(s, playerRadius);
        Vec2 q;
        if (d < w) q = new Vec2(d - ex, ey + r);
        else if ((d -= w) < arc) q = Round(ex, ey, Fix.PiOver2 - d / r, r);
        else if ((d -= arc) < h) q = new Vec2(ex + r, ey - d);
        else if ((d -= h) < arc) q = Round(ex, -ey, -d / r, r);
        else if ((d -= arc) < w) q = new Vec2(ex - d, -ey - r);
        else if ((d -= w) < arc) q = Round(-ex, -ey, -Fix.PiOver2 - d / r, r);
        else if ((d -= arc) < h) q = new Vec2(-ex - r, -ey + d);
        else q = r > Fix.Zero ? Round(-ex, ey, Fix.Pi - Fix.Min(d - h, arc) / r, r) : new Vec2(-ex, ey);
        return s.ToWorld(q);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix LocalPlayerPosFromPos(Vec2 pos, Fix playerRadius)
    {
        RoundedRect s = rr.Shape();
        Fix length = Perimeter(s, playerRadius);
        if (length == Fix.Zero) return Fix.Zero;
        Fix ex = s.extents.x, ey = s.extents.y, r = s.radius + playerRadius;
        Fix arc = Fix.PiOver2 * r, w = ex * (Fix)2, h = ey * (Fix)2;
        Vec2 q = s.ToLocal(pos);
        // A point inside the inner box belongs to its nearest side.
        if (Fix.Abs(q.x) <= ex && Fix.Abs(q.y) <= ey)
        {
            if (ey - Fix.Abs(q.y) <= ex - Fix.Abs(q.x)) q = new Vec2(q.x, q.y >= Fix.Zero ? ey + Fix.One : -ey - Fix.One);
            else q = new Vec2(q.x >= Fix.Zero ? ex + Fix.One : -ex - Fix.One, q.y);
        }
        Fix d;
        if (q.y > ey && Fix.Abs(q.x) <= ex) d = q.x + ex;
        else if (q.x > ex && q.y > ey) d = w + r * (Fix.PiOver2 - Angle(q, ex, ey));
        else if (q.x > ex && q.y >= -ey) d = w + arc + (ey - q.y);
        else if (q.x > ex) d = w + arc + h - r * Angle(q, ex, -ey);
        else if (q.y < -ey && q.x >= -ex) d = w + arc * (Fix)2 + h + (ex - q.x);
        else if (q.y < -ey) d = w * (Fix)2 + arc * (Fix)2 + h + r * (-Fix.PiOver2 - Angle(q, -ex, -ey));
        else if (q.y <= ey) d = w * (Fix)2 + arc * (Fix)3 + h + (q.y + ey);
        else d = w * (Fix)2 + arc * (Fix)3 + h * (Fix)2 + r * (Fix.Pi - Angle(q, -ex, ey));
        return Fix.SlowMod(d / length, Fix.One);
    }

    /// <summary>The outward normal of the surface at the point nearest worldPos.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 currentNormal(Vec2 worldPos) => rr.Shape().Normal(worldPos);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 currentNormal(PlayerBody body) => currentNormal(body.position);

    /// <summary>The new local position after walking at speed for deltaTime, held back by blocking terrain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix moveAlongSurface(PlayerBody body, Fix playerRadius, Fix speed, Fix deltaTime, Fix localPlatFormPos, ref RaycastHit2D[] hitsBuffer)
    {
        Fix length = Perimeter(rr.Shape(), playerRadius);
        if (length == Fix.Zero) return localPlatFormPos;
        if (hitsBuffer != null && speed != Fix.Zero)
        {
            Vec2 along = Vec2.MulByNegI(currentNormal(body)) * speed;
            Fix allowed = maxMovementAllowed(playerRadius, body.position, along, deltaTime, ref hitsBuffer, null);
            speed = Fix.Min(Fix.Abs(speed), allowed) * (Fix)Fix.Sign(speed);
        }
        return Fix.SlowMod(Fix.One + localPlatFormPos + speed * deltaTime / length, Fix.One);
    }

    /// <summary>The speed allowed along velocity before another platform blocks a body of playerRadius (the full
    /// speed when nothing is in the way).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Fix maxMovementAllowed(Fix playerRadius, Vec2 position, Vec2 velocity, Fix deltaTime, ref RaycastHit2D[] hitsBuffer, PlayerPhysics physics)
    {
        Fix speed = Vec2.Magnitude(velocity);
        DetPhysics dp = DetPhysics.Get();
        if (dp == null || speed == Fix.Zero || deltaTime <= Fix.Zero) return speed;
        Vec2 dir = velocity / speed;
        Fix best = speed * deltaTime + playerRadius;
        bool blocked = false;
        PhysicsBodyList<RoundedRect> list = dp.roundedRects;
        for (int i = 0; i < list.Length; i++)
        {
            DPhysicsCollider c = list.owners[i];
            if (ReferenceEquals(c, rr) || !c.Live || c.gameObject.layer != DetPhysics.WallLayer) continue;
            if (!Raycast.Line(position, dir, list.colliders[i], out Fix near, out _) || near < Fix.Zero || near >= best) continue;
            best = near;
            blocked = true;
        }
        return blocked ? Fix.Max(Fix.Zero, best - playerRadius) / deltaTime : speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2 GetClosestPoint(Vec2 worldPos) => rr.Shape().ClosestPoint(worldPos);

    private static Fix Perimeter(RoundedRect s, Fix playerRadius) =>
        (s.extents.x + s.extents.y) * (Fix)4 + Fix.PiTimes2 * (s.radius + playerRadius);

    private static Vec2 Round(Fix cx, Fix cy, Fix angle, Fix r) => new Vec2(cx, cy) + new Vec2(angle) * r;

    private static Fix Angle(Vec2 q, Fix cx, Fix cy) => Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(q - new Vec2(cx, cy)));
}

/// <summary>Drives a platform toward HomePosition (plus an optional back-and-forth travel) through its velocity.</summary>
public class AnimateVelocity : SimBehaviour
{
    public bool HomeIsMovable = true;
    public Vec2 HomePosition;
    public Vec2 travel;
    public Fix period;
    // The home the platform is driven toward: it follows HomePosition at a tenth of the gap a step, so a moved home
    // is reached smoothly rather than in one jump.
    private Vec2 driven;
    private bool started;

    protected override void Tick(Fix dt)
    {
        DPhysicsCollider c = GetComponent<DPhysicsCollider>();
        if (c == null || dt <= Fix.Zero) return;
        if (!started) driven = HomePosition;
        started = true;
        driven += (HomePosition - driven) * (Fix)0.1;
        Fix phase = period > Fix.Zero ? Fix.Sin(Fix.PiTimes2 * age / period) : Fix.Zero;
        c.velocity = (driven + travel * phase - c.position) / dt;
    }
}

/// <summary>A rock made from a platform: a body that is held, then thrown, and goes away a while after the throw.</summary>
public class Boulder : SimBehaviour
{
    public BoplBody body;
    public DPhysicsRoundedRect hitbox;
    public Fix lifeAfterDrop = (Fix)20;
    private bool dropped;
    private Fix sinceDrop;

    /// <summary>Keeps the boulder held: not dropped, and its life after a drop starts over.</summary>
    public void Hold()
    {
        dropped = false;
        sinceDrop = Fix.Zero;
    }

    public bool HasBeenDropped() => dropped;

    internal void Drop()
    {
        dropped = true;
        sinceDrop = Fix.Zero;
    }

    protected override void Tick(Fix dt)
    {
        if (!dropped) return;
        sinceDrop += dt;
        if (sinceDrop > lifeAfterDrop || body.position.y < KillHeight) Die();
    }
}

/// <summary>A fixed number of slots written in turn; current is the next slot to write.</summary>
public class RingBufferSimple<T>
{
    private readonly T[] items;
    private int current;

    public RingBufferSimple(int length)
    {
        items = new T[length];
    }

    public int Length => items.Length;

    public T this[int index] => items[index];

    /// <summary>Writes item into the current slot and returns what was there before.</summary>
    public T Add(T item)
    {
        T old = items[current];
        items[current] = item;
        current = (current + 1) % items.Length;
        return old;
    }
}
