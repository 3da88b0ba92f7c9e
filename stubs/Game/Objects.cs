// Stand-in for the game: the objects abilities make (arrows, missiles, grenades, rocks, black holes, spikes, planted items).
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>Something the physics steps each simulation step, before bodies move.</summary>
internal interface ISimObject
{
    void SimUpdate(Fix dt);
}

/// <summary>Base of the game's simulated objects: registers with the physics, ages, and dies through DestroyFix.</summary>
public abstract class SimBehaviour : MonoBehaviour, ISimObject
{
    internal static readonly Fix KillHeight = (Fix)(-60);
    public int owner;
    protected Fix age;

    public bool IsDestroyed { get; set; }

    protected virtual void Awake() => DetPhysics.Ensure().Track(this);

    void ISimObject.SimUpdate(Fix dt)
    {
        if (IsDestroyed) return;
        age += dt;
        Tick(dt);
    }

    protected abstract void Tick(Fix dt);

    protected BoplBody Body => GetComponent<BoplBody>();

    protected void Die()
    {
        if (!IsDestroyed) Updater.DestroyFix(this);
    }

    // Pushes every movable body within radius away from centre, harder near the middle.
    internal static void Explode(Vec2 centre, Fix radius, Fix speed, DPhysicsCollider self)
    {
        DetPhysics.Get()?.Radial(centre, radius, dist => speed * (Fix.One - dist / radius), self);
    }
}

/// <summary>Flies under gravity nose first and sticks in what it hits.</summary>
public class Arrow : SimBehaviour, ICollisionCallback
{
    private bool stuck;
    private Fix stuckFor;

    public bool IsEnabled() => !IsDestroyed && !stuck;

    protected override void Awake()
    {
        base.Awake();
        GetComponent<DPhysicsCollider>()?.RegisterCollisionCallback(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        if (stuck) return;
        stuck = true;
        BoplBody body = Body;
        body.velocity = Vec2.zero;
        body.angularVelocity = Fix.Zero;
        body.InverseMass = Fix.Zero;
    }

    protected override void Tick(Fix dt)
    {
        BoplBody body = Body;
        if (stuck)
        {
            stuckFor += dt;
            if (stuckFor > (Fix)3) Die();
            return;
        }
        if (body.velocity != Vec2.zero) GetComponent<FixTransform>().right = body.velocity;
        if (age > (Fix)10 || body.position.y < KillHeight) Die();
    }
}

/// <summary>Flies straight and explodes on the first thing it touches.</summary>
public class Missile : SimBehaviour, ICollisionCallback
{
    private bool exploded;

    public bool IsEnabled() => !IsDestroyed && !exploded;

    protected override void Awake()
    {
        base.Awake();
        GetComponent<DPhysicsCollider>()?.RegisterCollisionCallback(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision) => Blow();

    private void Blow()
    {
        if (exploded) return;
        exploded = true;
        Explode(Body.position, (Fix)3, (Fix)25, GetComponent<DPhysicsCollider>());
        Die();
    }

    protected override void Tick(Fix dt)
    {
        BoplBody body = Body;
        if (body.velocity != Vec2.zero) GetComponent<FixTransform>().right = body.velocity;
        if (age > (Fix)8 || body.position.y < KillHeight) Blow();
    }
}

/// <summary>Bounces around and explodes when its fuse runs out.</summary>
public class Grenade : SimBehaviour
{
    public Fix selfDestructDelay = (Fix)2;

    protected override void Tick(Fix dt)
    {
        selfDestructDelay -= dt;
        if (selfDestructDelay > Fix.Zero && Body.position.y >= KillHeight) return;
        Explode(Body.position, (Fix)3.5, (Fix)30, GetComponent<DPhysicsCollider>());
        Die();
    }
}

/// <summary>A bouncy rock; it goes away after a while.</summary>
public class BounceBall : SimBehaviour
{
    protected override void Tick(Fix dt)
    {
        if (age > (Fix)10 || Body.position.y < KillHeight) Die();
    }
}

/// <summary>Pulls movable bodies in and swallows what it touches, growing with what it eats.</summary>
public class BlackHole : SimBehaviour, ICollisionCallback
{
    public Fix baseRadius = (Fix)0.5;
    public Fix life = (Fix)12;
    private Fix mass = Fix.One;

    public bool IsEnabled() => !IsDestroyed;

    public Fix GetMass() => mass;

    public void GrowIncrementally(Fix amount)
    {
        mass += amount;
        DPhysicsCircle c = GetComponent<DPhysicsCircle>();
        if (c != null) c.radius = baseRadius * Fix.Sqrt(Fix.Max(mass, (Fix)0.1));
    }

    protected override void Awake()
    {
        base.Awake();
        GetComponent<DPhysicsCollider>()?.RegisterCollisionCallback(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        FixTransform other = collision.colliderPP.fixTrans;
        if (other == null || other.IsDestroyed || other.GetComponent<BlackHole>() != null) return;
        GrowIncrementally((Fix)0.25);
        Updater.DestroyFix(other.gameObject);
    }

    protected override void Tick(Fix dt)
    {
        DPhysicsCircle c = GetComponent<DPhysicsCircle>();
        Fix r = c != null ? c.radius : baseRadius;
        Vec2 centre = GetComponent<FixTransform>().position;
        DetPhysics.Get()?.Radial(centre, r * (Fix)4 + (Fix)2, dist => -(Fix)30 * mass / Fix.Max(dist * dist, Fix.One) * dt, c);
        if (age > life) Die();
    }
}

/// <summary>Something stuck to a platform's surface: it rides the platform and goes away after its life.</summary>
public abstract class GroundRider : SimBehaviour
{
    internal StickyRoundedRectangle ground;
    internal Fix local;
    internal Fix lift;
    internal Fix life = (Fix)6;

    internal void Stick(StickyRoundedRectangle onto, Vec2 at, Fix height)
    {
        ground = onto;
        local = onto.LocalPlayerPosFromPos(at, Fix.Zero);
        lift = height;
        Follow();
    }

    protected override void Tick(Fix dt)
    {
        if (age > life || ground == null || ground.IsDestroyed)
        {
            Die();
            return;
        }
        Follow();
        Act(dt);
    }

    protected virtual void Act(Fix dt) { }

    private void Follow()
    {
        Vec2 p = ground.PositionFromLocalPlayerPos(local, Fix.Zero);
        Vec2 n = ground.currentNormal(p);
        FixTransform t = GetComponent<FixTransform>();
        t.position = p + n * lift;
        t.up = n;
    }
}

/// <summary>A spike grown out of a platform's surface.</summary>
public class SpikeAttack : GroundRider
{
}

/// <summary>An item planted on a platform; a rocket engine also pushes its platform away from its side.</summary>
public class PlantedItem : GroundRider
{
    internal Fix thrust;

    protected override void Act(Fix dt)
    {
        if (thrust == Fix.Zero) return;
        Vec2 push = -ground.currentNormal(GetComponent<FixTransform>().position) * thrust * dt;
        AnimateVelocity av = ground.GetComponent<AnimateVelocity>();
        if (av != null) av.HomePosition += push;
        else if (ground.rr != null && ground.rr.Body().inverseMass > DetPhysics.MovableAbove) ground.rr.velocity += push;
    }
}
