// Stand-in for the game: its deterministic physics world (body lists, composites, contacts, raycasts, laser beams).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>The dynamic state of one collider, or of a composite (its combinedBody).</summary>
public struct PhysicsBody
{
    public CompositeBody compositeParent;
    public Vec2 position;
    public Fix rotation;
    public Vec2 velocity;
    public Fix angularVelocity;
    public Vec2 force;
    public Fix gravityScale;
    // Zero: static (moved only by its velocity); negative or tiny: pinned (never moved); above that: dynamic.
    public Fix inverseMass;
    public Fix inverseMomentOfInertia;
    public Fix bounciness;
    public Fix staticFriction;
    public Fix dynamicFriction;

    internal static PhysicsBody Defaults() => new PhysicsBody
    {
        gravityScale = Fix.One,
        staticFriction = (Fix)0.6,
        dynamicFriction = (Fix)0.4,
    };
}

/// <summary>Names a registered collider: its transform and its id, the same everywhere the collider appears.</summary>
public struct PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
}

/// <summary>One contact as a collider sees it: the other collider, a point on the other's outline, the normal
/// pointing from the other toward this one, and the overlap depth.</summary>
public struct CollisionInformation
{
    public PhysicsParent colliderPP;
    public Vec2 contactPoint;
    public Vec2 normal;
    public Fix penetration;
}

/// <summary>A ray's hit: entry and exit points and distances along the ray. A miss converts to false.</summary>
public struct RaycastInformation
{
    public PhysicsParent pp;
    public int layer;
    public Vec2 nearPos;
    public Vec2 farPos;
    public Fix nearDist;
    public Fix farDist;

    public static implicit operator bool(RaycastInformation hit) => hit.pp.instanceId != 0 || hit.layer != 0;
}

/// <summary>Receives the contacts of the collider it is registered on, every step they last.</summary>
public interface ICollisionCallback
{
    bool IsDestroyed { get; set; }
    bool IsEnabled();
    void OnCollide(CollisionInformation collision);
}

/// <summary>The parts of a body list that do not depend on the collider type.</summary>
public abstract class PhysicsBodyListBase
{
    public int Length;
    public PhysicsParent[] physicsParents = new PhysicsParent[8];
    public PhysicsBody[] physicsBodies = new PhysicsBody[8];
    internal DPhysicsCollider[] owners = new DPhysicsCollider[8];
    private readonly Dictionary<int, int> slots = new Dictionary<int, int>();

    public bool ContainsParent(int instanceId) => slots.ContainsKey(instanceId);

    public int ColliderIndex(int instanceId) => slots.TryGetValue(instanceId, out int i) ? i : -1;

    internal int Add(PhysicsParent pp, DPhysicsCollider owner, PhysicsBody body)
    {
        if (Length == owners.Length) Grow(Length * 2);
        int i = Length++;
        physicsParents[i] = pp;
        physicsBodies[i] = body;
        owners[i] = owner;
        slots[pp.instanceId] = i;
        return i;
    }

    // The last entry moves into the freed slot.
    internal void Remove(int instanceId)
    {
        if (!slots.TryGetValue(instanceId, out int i)) return;
        slots.Remove(instanceId);
        int last = --Length;
        if (i != last)
        {
            physicsParents[i] = physicsParents[last];
            physicsBodies[i] = physicsBodies[last];
            owners[i] = owners[last];
            MoveCollider(last, i);
            slots[physicsParents[i].instanceId] = i;
        }
        physicsParents[last] = default;
        physicsBodies[last] = default;
        owners[last] = null;
        MoveCollider(-1, last);
    }

    protected virtual void Grow(int size)
    {
        Array.Resize(ref physicsParents, size);
        Array.Resize(ref physicsBodies, size);
        Array.Resize(ref owners, size);
    }

    protected abstract void MoveCollider(int from, int to);
}

/// <summary>The registered colliders of one kind: parallel arrays of parents, collider records and bodies.</summary>
public class PhysicsBodyList<T> : PhysicsBodyListBase where T : struct
{
    public T[] colliders = new T[8];

    protected override void Grow(int size)
    {
        base.Grow(size);
        Array.Resize(ref colliders, size);
    }

    protected override void MoveCollider(int from, int to) => colliders[to] = from < 0 ? default : colliders[from];
}

/// <summary>Colliders joined into one rigid body: each member keeps its offset and angle in the composite's frame.</summary>
public class CompositeBody
{
    public PhysicsBody combinedBody;
    public List<int> boxIds = new List<int>();
    public List<int> circleIds = new List<int>();
    internal readonly List<int> rectIds = new List<int>();
    internal readonly Dictionary<int, (Vec2 offset, Fix angle)> local = new Dictionary<int, (Vec2, Fix)>();

    public bool IsDestroyed { get; set; }

    /// <summary>The composite's centre (its first rounded rect's position when it was made).</summary>
    public Vec2 position => combinedBody.position;

    /// <summary>Dissolves the composite: members that still point at it are let go.</summary>
    public void Reset()
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp != null)
        {
            foreach (int id in local.Keys)
            {
                DPhysicsCollider c = dp.Find(id);
                if (c == null) continue;
                ref PhysicsBody own = ref c.Own();
                if (ReferenceEquals(own.compositeParent, this)) own.compositeParent = null;
            }
        }
        boxIds.Clear();
        circleIds.Clear();
        rectIds.Clear();
        local.Clear();
        IsDestroyed = true;
    }

    internal void Join(int id, DPhysicsCollider c, List<int> ids)
    {
        Fix angle = c.Trans.rotation - combinedBody.rotation;
        Vec2 offset = Vec2.ComplexMul(c.Trans.position - combinedBody.position, new Vec2(-combinedBody.rotation));
        local[id] = (offset, angle);
        if (!ids.Contains(id)) ids.Add(id);
        c.Own().compositeParent = this;
    }

    // Moves the composite so that the member c sits where its transform was just put.
    internal void Reseat(DetPhysics dp, DPhysicsCollider c)
    {
        (Vec2 offset, Fix angle) = local[c.GetInstanceID()];
        Fix rotation = c.Trans.rotation - angle;
        combinedBody.rotation = rotation;
        combinedBody.position = c.Trans.position - Vec2.ComplexMul(offset, new Vec2(rotation));
        Place(dp);
    }

    // Puts every member that still belongs here at its place in the composite's frame.
    internal void Place(DetPhysics dp)
    {
        Vec2 axis = new Vec2(combinedBody.rotation);
        foreach (KeyValuePair<int, (Vec2 offset, Fix angle)> m in local)
        {
            DPhysicsCollider c = dp.Find(m.Key);
            if (c == null || !ReferenceEquals(c.Own().compositeParent, this)) continue;
            c.Trans.SetPose(combinedBody.position + Vec2.ComplexMul(m.Value.offset, axis), combinedBody.rotation + m.Value.angle);
            dp.Refresh(c);
        }
    }
}

/// <summary>Impulses on a body record.</summary>
public static class PhysTools
{
    /// <summary>Changes the body's velocity by impulse times its inverse mass, and its spin by the impulse's turn
    /// about the centre (dirFromCentre is the unit direction from the centre to where the impulse acts).</summary>
    public static void ApplyImpulseToBody(Vec2 impulse, Vec2 dirFromCentre, ref PhysicsBody body)
    {
        if (body.inverseMass <= DetPhysics.MovableAbove) return;
        body.velocity += impulse * body.inverseMass;
        body.angularVelocity += Vec2.Cross(dirFromCentre, impulse) * body.inverseMomentOfInertia;
    }
}

/// <summary>
/// The deterministic physics: three body lists, composites, gravity and contacts with callbacks, raycasts and laser
/// beams. One instance per level (Get is null before a level exists).
/// </summary>
public class DetPhysics
{
    public const int WallLayer = 8, PlayerLayer = 9, ProjectileLayer = 10, ItemLayer = 11, RigidBodyAffectorLayer = 12;
    // Inverse masses up to this are immovable (the mod's pinned bodies use about 1e-4).
    internal static readonly Fix MovableAbove = (Fix)0.001;
    // Contacts are reported while the shapes are this close, so a resting body reports every step.
    private static readonly Fix Skin = (Fix)0.02;
    private const int MaxBeams = 16;

    private static DetPhysics instance;

    public PhysicsBodyList<Box> boxes = new PhysicsBodyList<Box>();
    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    public BeamBody[] beamBodies = new BeamBody[MaxBeams];
    public Fix beamWidth = (Fix)0.6;
    public Fix beamLength = (Fix)60;
    public Vec2 gravity = new Vec2(Fix.Zero, (Fix)(-30));

    // The live beams are beamBodies[0 .. beamCount-1]; the arrays below run parallel to them.
    private int beamCount;
    private bool[] beamIsReflected = new bool[MaxBeams];
    private Fix[] beamReflectionDistance = new Fix[MaxBeams];
    private FixTransform[] beamRaycastHitRRs = new FixTransform[MaxBeams];
    // What the last RaycastBeam(Vec2, Vec2, ...) met: the direct hit and the hit after the water reflection.
    private FixTransform beamDirectHit, beamReflectedHit;
    private Fix beamDirectDistance;

    internal readonly List<CompositeBody> composites = new List<CompositeBody>();
    private readonly List<ISimObject> objects = new List<ISimObject>();
    private readonly Dictionary<int, DPhysicsCollider> byId = new Dictionary<int, DPhysicsCollider>();
    private int hierarchyCounter;

    public struct BeamBody
    {
        public Vec2 position;
        public Vec2 direction;
        public Fix distance;
        public Fix scale;
        public Fix timeLeft;
        public int owner;
    }

    public static DetPhysics Get() => instance;

    /// <summary>The level's physics, made (with the game's layers) when there is none yet.</summary>
    public static DetPhysics Ensure()
    {
        if (instance != null) return instance;
        LayerMask.DefineLayer(WallLayer, "wall");
        LayerMask.DefineLayer(PlayerLayer, "Player");
        LayerMask.DefineLayer(ProjectileLayer, "Projectile");
        LayerMask.DefineLayer(ItemLayer, "item");
        LayerMask.DefineLayer(RigidBodyAffectorLayer, "RigidBodyAffector");
        Physics2D.IgnoreLayerCollision(ProjectileLayer, ProjectileLayer, true);
        instance = new DetPhysics();
        return instance;
    }

    /// <summary>A new level: the old world is forgotten.</summary>
    public static void Clear() => instance = null;

    /// <summary>False for unknown, disabled, inactive or destroyed colliders.</summary>
    public static bool IsActive(PhysicsParent pp) =>
        instance != null && instance.byId.TryGetValue(pp.instanceId, out DPhysicsCollider c) && c.Live;

    internal DPhysicsCollider Find(int id) => byId.TryGetValue(id, out DPhysicsCollider c) ? c : null;

    internal bool Has(DPhysicsCollider c) => byId.TryGetValue(c.GetInstanceID(), out DPhysicsCollider k) && ReferenceEquals(k, c);

    internal PhysicsBodyListBase ListOf(DPhysicsCollider c) => c.Kind == 0 ? boxes : c.Kind == 1 ? circles : (PhysicsBodyListBase)roundedRects;

    internal void Track(ISimObject o)
    {
        if (!objects.Contains(o)) objects.Add(o);
    }

    // ---------- registration ----------

    internal void Register(DPhysicsCollider c)
    {
        if (Has(c))
        {
            Refresh(c);
            return;
        }
        int id = c.GetInstanceID();
        byId[id] = c;
        c.hierarchy = ++hierarchyCounter;
        c.Trans.col = c;
        PhysicsBody body = c.pending;
        body.compositeParent = null;
        ListOf(c).Add(new PhysicsParent { fixTrans = c.Trans, instanceId = id }, c, body);
        Refresh(c);
    }

    // Rewrites the collider record (and the body's pose) from the collider's shape and transform.
    internal void Refresh(DPhysicsCollider c)
    {
        PhysicsBodyListBase list = ListOf(c);
        int i = list.ColliderIndex(c.GetInstanceID());
        if (i < 0) return;
        list.physicsBodies[i].position = c.Trans.position;
        list.physicsBodies[i].rotation = c.Trans.rotation;
        c.WriteCollider(this, i);
    }

    // A transform of a registered collider was moved from outside: a composite follows its member.
    internal void PoseWritten(DPhysicsCollider c)
    {
        CompositeBody comp = c.Own().compositeParent;
        if (comp != null && !comp.IsDestroyed && comp.local.ContainsKey(c.GetInstanceID())) comp.Reseat(this, c);
        else Refresh(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyBox(PhysicsParent pp) => Leave(boxes, pp.instanceId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyCircle(PhysicsParent pp) => Leave(circles, pp.instanceId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyRoundedRect(PhysicsParent pp) => Leave(roundedRects, pp.instanceId);

    private void Leave(PhysicsBodyListBase list, int id)
    {
        int i = list.ColliderIndex(id);
        if (i < 0) return;
        CompositeBody comp = list.physicsBodies[i].compositeParent;
        if (comp != null)
        {
            comp.boxIds.Remove(id);
            comp.circleIds.Remove(id);
            comp.rectIds.Remove(id);
            comp.local.Remove(id);
        }
        DPhysicsCollider c = list.owners[i];
        if (!ReferenceEquals(c, null))
        {
            c.pending = list.physicsBodies[i];
            c.pending.compositeParent = null;
        }
        list.Remove(id);
        byId.Remove(id);
    }

    /// <summary>Joins the box to the rounded rect's composite, making the composite first if the rect has none.</summary>
    public void AddBoxToRR(int boxInstanceId, int roundedRectInstanceId)
    {
        int bi = boxes.ColliderIndex(boxInstanceId), ri = roundedRects.ColliderIndex(roundedRectInstanceId);
        if (bi < 0 || ri < 0) return;
        DPhysicsCollider rect = roundedRects.owners[ri];
        CompositeBody comp = roundedRects.physicsBodies[ri].compositeParent;
        if (comp == null || comp.IsDestroyed)
        {
            comp = new CompositeBody { combinedBody = roundedRects.physicsBodies[ri] };
            comp.combinedBody.compositeParent = null;
            comp.combinedBody.position = rect.Trans.position;
            comp.combinedBody.rotation = rect.Trans.rotation;
            comp.Join(roundedRectInstanceId, rect, comp.rectIds);
            composites.Add(comp);
        }
        comp.Join(boxInstanceId, boxes.owners[bi], comp.boxIds);
    }

    // ---------- the step ----------

    /// <summary>One physics step: the game's objects act, bodies move, contacts are reported and resolved, beams are cast.</summary>
    public void Simulate(Fix dt)
    {
        Purge();
        foreach (ISimObject o in objects.ToArray())
        {
            var mb = (MonoBehaviour)o;
            if (mb == null) objects.Remove(o);
            else if (mb.gameObject.activeInHierarchy) o.SimUpdate(dt);
        }
        Integrate(boxes, dt);
        Integrate(circles, dt);
        Integrate(roundedRects, dt);
        foreach (CompositeBody comp in composites.ToArray())
        {
            if (!comp.IsDestroyed && comp.local.Count > 0 && Advance(ref comp.combinedBody, dt)) comp.Place(this);
        }
        Contacts();
        for (int i = 0; i < beamCount;)
        {
            beamBodies[i].timeLeft -= dt;
            if (beamBodies[i].timeLeft > Fix.Zero)
            {
                RaycastBeam(i);
                i++;
                continue;
            }
            beamCount--;
            beamBodies[i] = beamBodies[beamCount];
            beamBodies[beamCount] = default;
        }
    }

    // Colliders whose object went away without leaving the physics leave it now.
    private void Purge()
    {
        foreach (PhysicsBodyListBase list in new PhysicsBodyListBase[] { boxes, circles, roundedRects })
        {
            for (int i = list.Length - 1; i >= 0; i--)
            {
                DPhysicsCollider c = list.owners[i];
                if (ReferenceEquals(c, null)) list.Remove(list.physicsParents[i].instanceId);
                else if (c == null || c.IsDestroyed) c.Leave(this, list.physicsParents[i]);
            }
        }
        composites.RemoveAll(c => c.IsDestroyed || c.local.Count == 0);
    }

    private void Integrate(PhysicsBodyListBase list, Fix dt)
    {
        for (int i = 0; i < list.Length; i++)
        {
            ref PhysicsBody b = ref list.physicsBodies[i];
            if (b.inverseMass == Fix.Zero && b.velocity == Vec2.zero && b.angularVelocity == Fix.Zero) continue;
            if (b.inverseMass < Fix.Zero || (b.compositeParent != null && !b.compositeParent.IsDestroyed)) continue;
            DPhysicsCollider c = list.owners[i];
            if (!c.Live) continue;
            b.position = c.Trans.position;
            b.rotation = c.Trans.rotation;
            if (!Advance(ref b, dt)) continue;
            c.Trans.SetPose(b.position, b.rotation);
            c.WriteCollider(this, i);
        }
    }

    // Dynamic bodies fall and take their force; static ones only follow their velocity; pinned ones stay.
    private bool Advance(ref PhysicsBody b, Fix dt)
    {
        if (b.inverseMass > MovableAbove)
        {
            b.velocity += (gravity * b.gravityScale + b.force * b.inverseMass) * dt;
            b.force = Vec2.zero;
        }
        else if (b.inverseMass != Fix.Zero)
        {
            return false;
        }
        if (b.velocity == Vec2.zero && b.angularVelocity == Fix.Zero) return false;
        b.position += b.velocity * dt;
        b.rotation += b.angularVelocity * dt;
        return true;
    }

    internal List<DPhysicsCollider> LiveColliders()
    {
        var all = new List<DPhysicsCollider>();
        foreach (PhysicsBodyListBase list in new PhysicsBodyListBase[] { boxes, circles, roundedRects })
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list.owners[i].Live) all.Add(list.owners[i]);
            }
        }
        return all;
    }

    private static Fix Weight(DPhysicsCollider c)
    {
        Fix m = c.Body().inverseMass;
        return m > MovableAbove ? m : Fix.Zero;
    }

    // Pairs where one side moves or listens: layer matrix, bounds, exact shapes, callbacks on both sides, then the push.
    // The coarse test uses the positions from the start of the pass, with a margin for pushes made during it.
    private void Contacts()
    {
        List<DPhysicsCollider> all = LiveColliders();
        int n = all.Count;
        var active = new bool[n];
        var bound = new Fix[n];
        var at = new Vec2[n];
        var layer = new int[n];
        for (int i = 0; i < n; i++)
        {
            active[i] = Weight(all[i]) > Fix.Zero || all[i].callbacks.Count > 0;
            bound[i] = all[i].Bound() + Skin;
            at[i] = all[i].Trans.position;
            layer[i] = all[i].gameObject.layer;
        }
        Fix margin = (Fix)0.5;
        for (int a = 0; a < n; a++)
        {
            if (!active[a]) continue;
            for (int b = 0; b < n; b++)
            {
                if (b == a || (active[b] && b < a)) continue;
                Fix reach = bound[a] + bound[b];
                Fix coarse = reach + margin;
                if (Fix.Abs(at[a].x - at[b].x) > coarse || Fix.Abs(at[a].y - at[b].y) > coarse) continue;
                if (Physics2D.GetIgnoreLayerCollision(layer[a], layer[b])) continue;
                Pair(all[a], all[b], reach);
            }
        }
    }

    private void Pair(DPhysicsCollider a, DPhysicsCollider b, Fix reach)
    {
        if (!a.Live || !b.Live) return;
        Vec2 d = a.Trans.position - b.Trans.position;
        if (Fix.Abs(d.x) > reach || Fix.Abs(d.y) > reach || Vec2.SqrMagnitude(d) > reach * reach) return;
        CompositeBody ca = a.Own().compositeParent;
        if (ca != null && !ca.IsDestroyed && ReferenceEquals(ca, b.Own().compositeParent)) return;
        if (!Geometry.Contact(a.Shape(), b.Shape(), Skin, out Vec2 normal, out Fix pen, out Vec2 onA, out Vec2 onB)) return;
        Notify(a, b, normal, pen, onB);
        Notify(b, a, -normal, pen, onA);
        if (!a.Live || !b.Live || (InComposite(a) && Pinned(b)) || (InComposite(b) && Pinned(a))) return;
        Resolve(a, b);
    }

    private static bool InComposite(DPhysicsCollider c)
    {
        CompositeBody comp = c.Own().compositeParent;
        return comp != null && !comp.IsDestroyed;
    }

    // Bodies pinned by hand (a tiny or negative inverse mass) hold single bodies, but a composite is solved only
    // against static ground, free bodies and other composites.
    private static bool Pinned(DPhysicsCollider c)
    {
        if (InComposite(c)) return false;
        Fix m = c.Own().inverseMass;
        return m != Fix.Zero && m <= MovableAbove;
    }

    private static void Notify(DPhysicsCollider receiver, DPhysicsCollider other, Vec2 normal, Fix pen, Vec2 point)
    {
        if (receiver.callbacks.Count == 0) return;
        var info = new CollisionInformation { colliderPP = other.GetPhysicsParent(), contactPoint = point, normal = normal, penetration = pen };
        foreach (ICollisionCallback cb in receiver.callbacks.ToArray())
        {
            if (cb == null || (cb is UnityEngine.Object o && o == null) || cb.IsDestroyed || !cb.IsEnabled()) continue;
            cb.OnCollide(info);
        }
    }

    // Pushes the movable side(s) apart by the depth and removes the closing speed (with bounce and friction).
    private void Resolve(DPhysicsCollider a, DPhysicsCollider b)
    {
        Fix wa = Weight(a), wb = Weight(b), w = wa + wb;
        if (w == Fix.Zero) return;
        if (!Geometry.Contact(a.Shape(), b.Shape(), Fix.Zero, out Vec2 n, out Fix pen, out _, out _)) return;
        if (pen > Fix.Zero)
        {
            Translate(a, n * (pen * wa / w));
            Translate(b, -n * (pen * wb / w));
        }
        ref PhysicsBody A = ref a.Body();
        ref PhysicsBody B = ref b.Body();
        Fix vn = Vec2.Dot(A.velocity - B.velocity, n);
        if (vn >= Fix.Zero) return;
        Fix e = Fix.Abs(vn) > Fix.One ? Fix.Max(A.bounciness, B.bounciness) : Fix.Zero;
        Fix j = -(Fix.One + e) * vn / w;
        A.velocity += n * (j * wa);
        B.velocity -= n * (j * wb);
        Vec2 rel = A.velocity - B.velocity;
        Vec2 t = rel - n * Vec2.Dot(rel, n);
        Fix tl = Vec2.Magnitude(t);
        if (tl == Fix.Zero) return;
        Fix jt = Fix.Min(tl / w, (A.dynamicFriction + B.dynamicFriction) * (Fix)0.5 * j);
        A.velocity -= t / tl * (jt * wa);
        B.velocity += t / tl * (jt * wb);
    }

    private void Translate(DPhysicsCollider c, Vec2 delta)
    {
        if (delta == Vec2.zero) return;
        CompositeBody comp = c.Own().compositeParent;
        if (comp != null && !comp.IsDestroyed)
        {
            comp.combinedBody.position += delta;
            comp.Place(this);
            return;
        }
        c.Trans.SetPose(c.Trans.position + delta, c.Trans.rotation);
        Refresh(c);
    }

    /// <summary>Gives every movable body within radius of centre a speed change: push(away, dist) along away.</summary>
    internal void Radial(Vec2 centre, Fix radius, Func<Fix, Fix> push, DPhysicsCollider skip)
    {
        var seen = new HashSet<CompositeBody>();
        foreach (DPhysicsCollider c in LiveColliders())
        {
            if (ReferenceEquals(c, skip) || Weight(c) == Fix.Zero) continue;
            CompositeBody comp = c.Own().compositeParent;
            if (comp != null && !seen.Add(comp)) continue;
            Vec2 d = c.Trans.position - centre;
            Fix dist = Vec2.Magnitude(d);
            if (dist > radius || dist == Fix.Zero) continue;
            c.Body().velocity += d / dist * push(dist);
        }
    }

    // ---------- raycasts ----------

    // The nearest live collider on a mask layer whose outline the ray meets within maxDist (dir is made unit).
    internal bool Cast(Vec2 origin, Vec2 dir, Fix maxDist, int mask, out RaycastInformation hit, out DPhysicsCollider who)
    {
        dir = Vec2.NormalizedSafe(dir);
        hit = new RaycastInformation { nearPos = origin, farPos = origin + dir * maxDist, farDist = maxDist };
        who = null;
        if (dir == Vec2.zero) return false;
        Fix best = maxDist;
        foreach (PhysicsBodyListBase list in new PhysicsBodyListBase[] { boxes, circles, roundedRects })
        {
            for (int i = 0; i < list.Length; i++)
            {
                DPhysicsCollider c = list.owners[i];
                if (!c.Live) continue;
                int layer = c.gameObject.layer;
                if ((mask & (1 << layer)) == 0) continue;
                if (!Raycast.Line(origin, dir, c.Shape(), out Fix near, out Fix far) || far < Fix.Zero) continue;
                Fix d = Fix.Max(near, Fix.Zero);
                if (d > best || (who != null && d == best)) continue;
                best = d;
                who = c;
                hit = new RaycastInformation
                {
                    pp = list.physicsParents[i], layer = layer,
                    nearPos = origin + dir * near, farPos = origin + dir * far, nearDist = near, farDist = far,
                };
            }
        }
        return who != null;
    }

    /// <summary>The nearest collider on the mask's layers along the ray, within maxDist. A miss converts to false
    /// (then nearPos is the origin and farPos the ray's end).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 dir, Fix maxDist, LayerMask mask)
    {
        Cast(origin, dir, maxDist, mask, out RaycastInformation hit, out _);
        return hit;
    }

    /// <summary>Three parallel rays (the middle one and two at halfWidth to the sides); the nearest hit wins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 dir, Fix maxDist, Fix halfWidth, LayerMask mask)
    {
        Vec2 side = Vec2.MulByI(Vec2.NormalizedSafe(dir)) * halfWidth;
        Cast(origin, dir, maxDist, mask, out RaycastInformation best, out _);
        foreach (Vec2 o in new[] { origin + side, origin - side })
        {
            if (Cast(o, dir, maxDist, mask, out RaycastInformation hit, out _) && (!best || hit.nearDist < best.nearDist)) best = hit;
        }
        return best;
    }

    // ---------- laser beams ----------

    /// <summary>Host side: a laser beam from position along direction for duration seconds; returns its index.</summary>
    internal int AddBeam(Vec2 position, Vec2 direction, Fix scale, Fix duration, int owner)
    {
        if (beamCount == MaxBeams) return -1;
        int i = beamCount++;
        beamBodies[i] = new BeamBody { position = position, direction = Vec2.NormalizedSafe(direction), scale = scale, timeLeft = duration, owner = owner };
        RaycastBeam(i);
        new GameObject("LaserBeam").AddComponent<LaserBeamLook>().beam = beamBodies[i];
        return i;
    }

    /// <summary>
    /// Casts a beam against the walls. distance is how far it goes before it stops or meets the water; when it meets
    /// the water first it reflects there: the result is true and reflectionDistance is the length of the reflected leg.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RaycastBeam(Vec2 position, Vec2 direction, ref Fix distance, ref Fix reflectionDistance) =>
        CastBeam(position, direction, ref distance, ref reflectionDistance);

    // The cast itself; a beam's own recast (RaycastBeam(int)) uses it directly, not the public query.
    private bool CastBeam(Vec2 position, Vec2 direction, ref Fix distance, ref Fix reflectionDistance)
    {
        Vec2 dir = Vec2.NormalizedSafe(direction);
        int mask = 1 << WallLayer;
        bool hit = Cast(position, dir, beamLength, mask, out RaycastInformation first, out DPhysicsCollider who);
        distance = hit ? Fix.Max(first.nearDist, Fix.Zero) : beamLength;
        reflectionDistance = Fix.Zero;
        beamDirectDistance = distance;
        beamDirectHit = who != null ? who.Trans : null;
        beamReflectedHit = null;
        if (dir == Vec2.zero || Constants.leveltype == LevelType.space || dir.y >= Fix.Zero || position.y <= Constants.WATER_HEIGHT) return false;
        Fix toWater = (position.y - Constants.WATER_HEIGHT) / -dir.y;
        if (toWater >= distance) return false;
        distance = toWater;
        Vec2 bounce = new Vec2(dir.x, -dir.y);
        Fix rest = beamLength - toWater;
        hit = Cast(position + dir * toWater, bounce, rest, mask, out RaycastInformation second, out who);
        reflectionDistance = hit ? Fix.Max(second.nearDist, Fix.Zero) : rest;
        beamReflectedHit = who != null ? who.Trans : null;
        return true;
    }

    /// <summary>Recasts beam i: its distance, whether it reflects, the reflected length and what it hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastBeam(int index)
    {
        if (index < 0 || index >= beamCount) return;
        Fix distance = Fix.Zero, reflection = Fix.Zero;
        bool reflected = CastBeam(beamBodies[index].position, beamBodies[index].direction, ref distance, ref reflection);
        beamBodies[index].distance = distance;
        beamIsReflected[index] = reflected;
        beamReflectionDistance[index] = reflected ? reflection : Fix.Zero;
        beamRaycastHitRRs[index] = reflected ? beamReflectedHit : distance == beamDirectDistance ? beamDirectHit : null;
    }
}

/// <summary>
/// A laser beam's look, values only: once a frame it asks the physics' public query where its beam ends and whether it
/// reflects off the water, and keeps both. It goes when its beam has gone.
/// </summary>
public class LaserBeamLook : MonoBehaviour
{
    public DetPhysics.BeamBody beam;
    public Fix distance;
    public bool reflects;

    private void Update()
    {
        DetPhysics physics = DetPhysics.Get();
        if (physics == null || !Array.Exists(physics.beamBodies, b => b.timeLeft > Fix.Zero && b.position == beam.position && b.direction == beam.direction))
        {
            Destroy(gameObject);
            return;
        }
        Fix reflection = Fix.Zero;
        reflects = physics.RaycastBeam(beam.position, beam.direction, ref distance, ref reflection);
    }
}
