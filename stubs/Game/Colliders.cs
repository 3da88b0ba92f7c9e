// Stand-in for the game: collider shapes and components, raycasts, the deterministic transform and body.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>A box collider record.</summary>
public struct Box
{
    public Vec2 position;
    public Vec2 right;
    public Vec2 extents;
    public int layer;
}

/// <summary>A circle collider record.</summary>
public struct Circle
{
    public Vec2 center;
    public Fix radius;
    public int layer;
}

/// <summary>A rounded rectangle: an inner box (half size extents, x axis right) grown by radius on every side.</summary>
public struct RoundedRect
{
    public Vec2 position;
    public Vec2 right;
    public Vec2 extents;
    public Fix radius;

    public Vec2 up => Vec2.MulByI(right);

    public bool OverlapPoint(Vec2 p)
    {
        Vec2 q = ToLocal(p);
        Fix dx = Fix.Max(Fix.Abs(q.x) - extents.x, Fix.Zero);
        Fix dy = Fix.Max(Fix.Abs(q.y) - extents.y, Fix.Zero);
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>The point of the outline nearest p.</summary>
    public Vec2 ClosestPoint(Vec2 p)
    {
        Outline(ToLocal(p), out Vec2 point, out _);
        return ToWorld(point);
    }

    /// <summary>The outward unit normal at the outline point nearest p.</summary>
    public Vec2 Normal(Vec2 p)
    {
        Outline(ToLocal(p), out _, out Vec2 n);
        return right * n.x + up * n.y;
    }

    internal Vec2 ToLocal(Vec2 p)
    {
        Vec2 d = p - position;
        return new Vec2(Vec2.Dot(d, right), Vec2.Dot(d, up));
    }

    internal Vec2 ToWorld(Vec2 q) => position + right * q.x + up * q.y;

    internal Vec2 DirToLocal(Vec2 d) => new Vec2(Vec2.Dot(d, right), Vec2.Dot(d, up));

    internal Vec2 ClampLocal(Vec2 q) => new Vec2(Fix.Clamp(q.x, -extents.x, extents.x), Fix.Clamp(q.y, -extents.y, extents.y));

    internal Vec2 Corner(int i) => ToWorld(new Vec2((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y));

    // Nearest outline point and outward normal, in local coordinates.
    internal void Outline(Vec2 q, out Vec2 point, out Vec2 normal)
    {
        Fix ax = Fix.Abs(q.x), ay = Fix.Abs(q.y);
        Fix sx = q.x >= Fix.Zero ? Fix.One : -Fix.One, sy = q.y >= Fix.Zero ? Fix.One : -Fix.One;
        if (ax > extents.x || ay > extents.y)
        {
            Vec2 c = ClampLocal(q);
            Vec2 d = q - c;
            Fix len = Vec2.Magnitude(d);
            normal = len > Fix.Zero ? d / len : ax > extents.x ? new Vec2(sx, Fix.Zero) : new Vec2(Fix.Zero, sy);
            point = c + normal * radius;
            return;
        }
        if (extents.y - ay <= extents.x - ax)
        {
            normal = new Vec2(Fix.Zero, sy);
            point = new Vec2(q.x, sy * (extents.y + radius));
        }
        else
        {
            normal = new Vec2(sx, Fix.Zero);
            point = new Vec2(sx * (extents.x + radius), q.y);
        }
    }
}

/// <summary>Rays against rounded rectangles.</summary>
public static class Raycast
{
    /// <summary>
    /// True when the line through origin along dir meets the rounded rect. near is the entry distance along dir
    /// (negative when origin is inside), far the exit distance (negative when the shape is behind).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool RayCastRoundedRect(Vec2 origin, Vec2 dir, RoundedRect rr, ref Fix near, ref Fix far)
    {
        bool hit = Line(origin, dir, rr, out Fix n, out Fix f);
        near = n;
        far = f;
        return hit;
    }

    // The rounded rect is the union of two crossed boxes and four corner discs: the line's interval is the hull of theirs.
    internal static bool Line(Vec2 origin, Vec2 dir, RoundedRect rr, out Fix near, out Fix far)
    {
        near = Fix.MaxValue;
        far = Fix.MinValue;
        if (dir == Vec2.zero) return Done(ref near, ref far, false);
        Vec2 o = rr.ToLocal(origin), d = rr.DirToLocal(dir);
        Fix ex = rr.extents.x, ey = rr.extents.y, r = rr.radius;
        bool any = Box(o, d, ex + r, ey, ref near, ref far);
        any |= Box(o, d, ex, ey + r, ref near, ref far);
        if (r > Fix.Zero)
        {
            for (int i = 0; i < 4; i++)
            {
                any |= Disc(o, d, new Vec2((i & 1) == 0 ? -ex : ex, (i & 2) == 0 ? -ey : ey), r, ref near, ref far);
            }
        }
        return Done(ref near, ref far, any);
    }

    private static bool Done(ref Fix near, ref Fix far, bool any)
    {
        if (!any)
        {
            near = Fix.Zero;
            far = Fix.Zero;
        }
        return any;
    }

    private static bool Box(Vec2 o, Vec2 d, Fix hx, Fix hy, ref Fix near, ref Fix far)
    {
        Fix lo = Fix.MinValue, hi = Fix.MaxValue;
        if (!Slab(o.x, d.x, hx, ref lo, ref hi) || !Slab(o.y, d.y, hy, ref lo, ref hi) || lo > hi) return false;
        near = Fix.Min(near, lo);
        far = Fix.Max(far, hi);
        return true;
    }

    private static bool Slab(Fix o, Fix d, Fix h, ref Fix lo, ref Fix hi)
    {
        if (d == Fix.Zero) return Fix.Abs(o) <= h;
        Fix a = (-h - o) / d, b = (h - o) / d;
        lo = Fix.Max(lo, Fix.Min(a, b));
        hi = Fix.Min(hi, Fix.Max(a, b));
        return true;
    }

    private static bool Disc(Vec2 o, Vec2 d, Vec2 c, Fix r, ref Fix near, ref Fix far)
    {
        Vec2 m = o - c;
        Fix a = Vec2.Dot(d, d), b = Vec2.Dot(m, d), k = Vec2.Dot(m, m) - r * r;
        Fix disc = b * b - a * k;
        if (disc < Fix.Zero) return false;
        Fix s = Fix.Sqrt(disc);
        near = Fix.Min(near, (-b - s) / a);
        far = Fix.Max(far, (-b + s) / a);
        return true;
    }
}

/// <summary>Contact tests between two rounded rects (boxes have radius 0, circles extents 0).</summary>
internal static class Geometry
{
    /// <summary>
    /// True when a and b overlap or are within skin. normal points from b toward a, pen is the overlap depth
    /// (negative inside the skin), onA and onB are points on the two outlines.
    /// </summary>
    internal static bool Contact(RoundedRect a, RoundedRect b, Fix skin, out Vec2 normal, out Fix pen, out Vec2 onA, out Vec2 onB)
    {
        Vec2 delta = a.position - b.position;
        Vec2 au = a.up, bu = b.up;
        Fix best = Fix.MaxValue;
        Vec2 bestAxis = Vec2.up;
        bool overlap = true;
        foreach (Vec2 axis in new[] { a.right, au, b.right, bu })
        {
            Fix ra = Fix.Abs(Vec2.Dot(a.right, axis)) * a.extents.x + Fix.Abs(Vec2.Dot(au, axis)) * a.extents.y;
            Fix rb = Fix.Abs(Vec2.Dot(b.right, axis)) * b.extents.x + Fix.Abs(Vec2.Dot(bu, axis)) * b.extents.y;
            Fix dist = Vec2.Dot(delta, axis);
            Fix gap = ra + rb - Fix.Abs(dist);
            if (gap < Fix.Zero)
            {
                overlap = false;
                break;
            }
            if (gap < best)
            {
                best = gap;
                bestAxis = dist >= Fix.Zero ? axis : -axis;
            }
        }
        if (overlap)
        {
            normal = bestAxis;
            pen = best + a.radius + b.radius;
            onA = a.ClosestPoint(b.position);
            onB = b.ClosestPoint(a.position);
            return true;
        }
        // The inner boxes are apart: their nearest points pair a corner of one with the other box.
        Fix bestD = Fix.MaxValue;
        Vec2 pa = a.position, pb = b.position;
        for (int i = 0; i < 4; i++)
        {
            Vec2 v = a.Corner(i), c = b.ToWorld(b.ClampLocal(b.ToLocal(v)));
            Fix d2 = Vec2.SqrMagnitude(v - c);
            if (d2 < bestD) { bestD = d2; pa = v; pb = c; }
            Vec2 w = b.Corner(i), e = a.ToWorld(a.ClampLocal(a.ToLocal(w)));
            d2 = Vec2.SqrMagnitude(e - w);
            if (d2 < bestD) { bestD = d2; pa = e; pb = w; }
        }
        Fix gapD = Fix.Sqrt(bestD), reach = a.radius + b.radius;
        if (gapD > reach + skin)
        {
            normal = Vec2.zero;
            pen = Fix.Zero;
            onA = onB = Vec2.zero;
            return false;
        }
        normal = gapD > Fix.Zero ? (pa - pb) / gapD : Vec2.NormalizedSafe(delta) != Vec2.zero ? Vec2.NormalizedSafe(delta) : Vec2.up;
        pen = reach - gapD;
        onA = pa - normal * a.radius;
        onB = pb + normal * b.radius;
        return true;
    }
}

/// <summary>What the collider components share: registration, the body record and the shape.</summary>
public abstract class DPhysicsCollider : MonoBehaviour
{
    public bool manuallyCallInit;
    internal PhysicsBody pending = PhysicsBody.Defaults();
    internal Vec2 halfExtents;
    internal Fix cornerRadius;
    internal Fix scale = Fix.One;
    internal int hierarchy;
    private Fix bound;
    private bool boundKnown;
    internal List<ICollisionCallback> callbacks = new List<ICollisionCallback>();
    private FixTransform ft;

    public bool IsDestroyed { get; set; }

    public int HierarchyNumber => hierarchy;

    /// <summary>The size factor applied to the shape (1 unless a scale ray changed it).</summary>
    public Fix Scale => scale;

    public Vec2 position => Trans.position;

    public Vec2 velocity { get => Body().velocity; set => Body().velocity = value; }

    public Fix angularVelocity { get => Body().angularVelocity; set => Body().angularVelocity = value; }

    public Fix inverseMass { get => Own().inverseMass; set => Own().inverseMass = value; }

    public Fix inverseMomentOfInertia { get => Own().inverseMomentOfInertia; set => Own().inverseMomentOfInertia = value; }

    internal abstract int Kind { get; }

    internal abstract RoundedRect Shape();

    internal abstract void WriteCollider(DetPhysics dp, int index);

    internal abstract void Leave(DetPhysics dp, PhysicsParent pp);

    internal FixTransform Trans
    {
        get
        {
            if (ReferenceEquals(ft, null))
            {
                ft = GetComponent<FixTransform>();
                if (ReferenceEquals(ft, null) && gameObject != null) ft = gameObject.AddComponent<FixTransform>();
            }
            return ft;
        }
    }

    internal bool Live => this != null && !IsDestroyed && enabled && gameObject.activeInHierarchy;

    // The radius of a circle around the shape, kept until the shape changes.
    internal Fix Bound()
    {
        if (boundKnown) return bound;
        RoundedRect s = Shape();
        bound = Vec2.Magnitude(s.extents) + s.radius;
        boundKnown = true;
        return bound;
    }

    protected virtual void Awake()
    {
        if (!manuallyCallInit) Register();
    }

    protected virtual void OnDestroy() => Unregister();

    /// <summary>Registers the collider with its current shape and pose (again, if it already is).</summary>
    public void ManualInit() => Register();

    internal void Register() => DetPhysics.Ensure().Register(this);

    /// <summary>Leaves the physics through DetPhysics.DestroyBox / DestroyCircle / DestroyRoundedRect.</summary>
    public void Unregister()
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp != null && dp.Has(this)) Leave(dp, GetPhysicsParent());
    }

    public PhysicsParent GetPhysicsParent() => new PhysicsParent { fixTrans = Trans, instanceId = GetInstanceID() };

    public void RegisterCollisionCallback(ICollisionCallback callback)
    {
        if (callback != null && !callbacks.Contains(callback)) callbacks.Add(callback);
    }

    /// <summary>Pushes the transform's pose to the collider (a composite follows its member).</summary>
    public void UpdatePhysicsPositions()
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp != null && dp.Has(this)) dp.PoseWritten(this);
        Trans.SyncLooks();
    }

    public void SetExtents(Vec2 halfExtents)
    {
        this.halfExtents = halfExtents;
        Changed();
    }

    public void SetGravityScale(Fix gravityScale) => Body().gravityScale = gravityScale;

    internal void SetScale(Fix value)
    {
        scale = value;
        Changed();
    }

    internal void Changed()
    {
        boundKnown = false;
        DetPhysics dp = DetPhysics.Get();
        if (dp != null && dp.Has(this)) dp.Refresh(this);
    }

    /// <summary>This collider's own record (its pending values while it is not registered).</summary>
    internal ref PhysicsBody Own()
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp != null)
        {
            PhysicsBodyListBase list = dp.ListOf(this);
            int i = list.ColliderIndex(GetInstanceID());
            if (i >= 0 && ReferenceEquals(list.owners[i], this)) return ref list.physicsBodies[i];
        }
        return ref pending;
    }

    /// <summary>The record that moves this collider: its composite's when it is in one.</summary>
    internal ref PhysicsBody Body()
    {
        ref PhysicsBody own = ref Own();
        CompositeBody comp = own.compositeParent;
        if (comp != null && !comp.IsDestroyed) return ref comp.combinedBody;
        return ref own;
    }

    // Before this object is cloned, its live record goes into the fields the clone copies.
    internal void PullRecord()
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp == null || !dp.Has(this)) return;
        PhysicsBody body = Body();
        pending = Own();
        pending.velocity = body.velocity;
        pending.angularVelocity = body.angularVelocity;
        pending.compositeParent = null;
    }
}

/// <summary>A box collider.</summary>
public class DPhysicsBox : DPhysicsCollider
{
    internal override int Kind => 0;

    internal override RoundedRect Shape() => new RoundedRect
    {
        position = Trans.position, right = Trans.right, extents = halfExtents * scale,
    };

    internal override void WriteCollider(DetPhysics dp, int index) => dp.boxes.colliders[index] = new Box
    {
        position = Trans.position, right = Trans.right, extents = halfExtents * scale, layer = gameObject.layer,
    };

    internal override void Leave(DetPhysics dp, PhysicsParent pp) => dp.DestroyBox(pp);
}

/// <summary>A circle collider.</summary>
public class DPhysicsCircle : DPhysicsCollider
{
    public Fix radius { get => cornerRadius; set { cornerRadius = value; Changed(); } }

    internal override int Kind => 1;

    internal override RoundedRect Shape() => new RoundedRect
    {
        position = Trans.position, right = Vec2.right, radius = cornerRadius * scale,
    };

    internal override void WriteCollider(DetPhysics dp, int index) => dp.circles.colliders[index] = new Circle
    {
        center = Trans.position, radius = cornerRadius * scale, layer = gameObject.layer,
    };

    internal override void Leave(DetPhysics dp, PhysicsParent pp) => dp.DestroyCircle(pp);
}

/// <summary>A rounded-rectangle collider (platforms, boulders). Disabling it takes it out of collisions.</summary>
public class DPhysicsRoundedRect : DPhysicsCollider
{
    public Fix radius { get => cornerRadius; set { cornerRadius = value; Changed(); } }

    internal override int Kind => 2;

    internal override RoundedRect Shape() => new RoundedRect
    {
        position = Trans.position, right = Trans.right, extents = halfExtents * scale, radius = cornerRadius * scale,
    };

    internal override void WriteCollider(DetPhysics dp, int index) => dp.roundedRects.colliders[index] = Shape();

    internal override void Leave(DetPhysics dp, PhysicsParent pp) => dp.DestroyRoundedRect(pp);
}

/// <summary>The deterministic pose of an object; the Unity transform follows it for the looks.</summary>
public class FixTransform : MonoBehaviour
{
    private Vec2 pos;
    private Fix rot;
    private Vec2 axis = Vec2.right;
    internal DPhysicsCollider col;

    public bool IsDestroyed { get; set; }

    public Vec2 position
    {
        get => pos;
        set
        {
            pos = value;
            Moved();
        }
    }

    public Fix rotation
    {
        get => rot;
        set
        {
            rot = value;
            axis = new Vec2(value);
            Moved();
        }
    }

    public Vec2 right
    {
        get => axis;
        set
        {
            Vec2 n = Vec2.NormalizedSafe(value);
            if (n == Vec2.zero) return;
            axis = n;
            rot = Vec2.NormalizedVectorAngle(n);
            Moved();
        }
    }

    public Vec2 up
    {
        get => Vec2.MulByI(axis);
        set => right = Vec2.MulByNegI(value);
    }

    /// <summary>Clones prefab's object at position, registers the clone's colliders and activates it.</summary>
    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : Component
    {
        foreach (DPhysicsCollider c in prefab.GetComponentsInChildren<DPhysicsCollider>(true)) c.PullRecord();
        T copy = Instantiate(prefab);
        GameObject go = copy.gameObject;
        FixTransform ft = go.GetComponent<FixTransform>() ?? go.AddComponent<FixTransform>();
        ft.position = position;
        foreach (DPhysicsCollider c in go.GetComponentsInChildren<DPhysicsCollider>(true)) c.Register();
        go.SetActive(true);
        return copy;
    }

    // Set by the physics itself: no feedback to the collider.
    internal void SetPose(Vec2 p, Fix r)
    {
        pos = p;
        if (r != rot)
        {
            rot = r;
            axis = new Vec2(r);
        }
        SyncLooks();
    }

    private void Moved()
    {
        SyncLooks();
        DetPhysics dp = DetPhysics.Get();
        if (!ReferenceEquals(col, null) && dp != null && dp.Has(col)) dp.PoseWritten(col);
    }

    internal void SyncLooks()
    {
        Transform t = transform;
        if (ReferenceEquals(t, null)) return;
        t.position = new Vector3((float)pos.x, (float)pos.y, t.position.z);
        t.rotation = Quaternion.Euler(0f, 0f, (float)rot * Mathf.Rad2Deg);
    }
}

/// <summary>The game-side view of a physics body: pose through the FixTransform, motion through the collider's record.</summary>
public class BoplBody : MonoBehaviour
{
    public MagnetGun magnetGunHolder;
    private PhysicsBody own = PhysicsBody.Defaults();

    public bool IsDestroyed { get; set; }

    public Vec2 position { get => Trans.position; set => Trans.position = value; }

    public Fix rotation { get => Trans.rotation; set => Trans.rotation = value; }

    public Vec2 up { get => Trans.up; set => Trans.up = value; }

    public Vec2 velocity { get => Rec(true).velocity; set => Rec(true).velocity = value; }

    public Fix angularVelocity { get => Rec(true).angularVelocity; set => Rec(true).angularVelocity = value; }

    public Fix InverseMass { get => Rec(false).inverseMass; set => Rec(false).inverseMass = value; }

    public Fix momentOfInertia
    {
        get => Rec(false).inverseMomentOfInertia > Fix.Zero ? Fix.One / Rec(false).inverseMomentOfInertia : Fix.Zero;
        set => Rec(false).inverseMomentOfInertia = value > Fix.Zero ? Fix.One / value : Fix.Zero;
    }

    public bool HasBeenInitialized => Col != null && DetPhysics.Get() != null && DetPhysics.Get().Has(Col);

    public bool IsBeingHeld() => magnetGunHolder != null && !magnetGunHolder.IsDestroyed && magnetGunHolder.Holds(this);

    internal DPhysicsCollider Col => GetComponent<DPhysicsCollider>();

    private FixTransform Trans => GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();

    // The whole body's record (a composite's when the collider is in one) or the collider's own.
    private ref PhysicsBody Rec(bool whole)
    {
        DPhysicsCollider c = Col;
        if (ReferenceEquals(c, null)) return ref own;
        return ref whole ? ref c.Body() : ref c.Own();
    }
}
