// Stand-in for the game: its abilities that work on platforms and bodies (throw, spike, planting, ray guns, magnet, control).
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>What the abilities read from their owner: the held button, the aim and the body.</summary>
internal static class AbilityInput
{
    internal static bool Held(AbilityMonoBehaviour a, int button) => a.player != null && a.player.AbilityButtonIsDown(button);

    // The stick's direction, or to the right when the stick is still.
    internal static Vec2 Aim(AbilityMonoBehaviour a)
    {
        Vec2 v = a.player != null ? Vec2.NormalizedSafe(a.player.InputVector()) : Vec2.zero;
        return v == Vec2.zero ? Vec2.right : v;
    }

    internal static SlimeController Slime(AbilityMonoBehaviour a, PlayerInfo info) =>
        info != null && info.slimeController != null ? info.slimeController : a.slimeController;
}

/// <summary>Tears a boulder out of the ground while the button is held, then throws it on release (a tap: a quick throw).</summary>
public class MachoThrow2 : AbilityMonoBehaviour
{
    public Boulder boulderPrefab;
    public Fix scaleReductionOnGroundPlatform = (Fix)12;
    public Fix chargeTime = (Fix)0.4;
    public Fix throwSpeed = (Fix)28;
    private PlayerPhysics physics;
    private SpriteRenderer boulderDummy;
    private Color createdPlatfromColor = new Color(0.55f, 0.5f, 0.45f);
    private RingBufferSimple<Boulder> ringBuffer;
    private Boulder held;
    private Fix charge;
    private int button;

    public static void Prepare(GameObject prefab)
    {
        MachoThrow2 m = prefab.GetComponent<MachoThrow2>();
        m.boulderPrefab = Spawner.BoulderPrefab;
        GameObject dummy = new GameObject("BoulderDummy");
        dummy.transform.SetParent(prefab.transform, false);
        dummy.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        m.boulderDummy = dummy.AddComponent<SpriteRenderer>();
        dummy.SetActive(false);
    }

    public override void Cast(PlayerInfo playerInfo)
    {
        button = playerInfo.AbilityButtonUsedIndex012;
        isCasting = true;
        charge = Fix.Zero;
        held = null;
        OnEnterAbility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility()
    {
        physics = slimeController != null ? slimeController.playerPhysics : null;
        if (ringBuffer == null) ringBuffer = new RingBufferSimple<Boulder>(3);
        StickyRoundedRectangle ground = physics != null ? physics.getAttachedGround() : null;
        SpriteRenderer look = ground != null ? ground.GetComponent<SpriteRenderer>() : null;
        if (look != null) createdPlatfromColor = look.color;
        if (boulderDummy == null) return;
        boulderDummy.color = createdPlatfromColor;
        boulderDummy.gameObject.SetActive(true);
    }

    public override void SimStep(Fix simDeltaTime)
    {
        bool down = AbilityInput.Held(this, button);
        if (held == null && down && physics != null && physics.IsGrounded())
        {
            shrinkPlatform(simDeltaTime);
            charge += simDeltaTime;
            if (charge >= chargeTime) SpawnBoulder();
        }
        if (held != null && !held.IsDestroyed)
        {
            held.body.position = HoldPoint();
            held.body.velocity = Vec2.zero;
        }
        if (down) return;
        Fire(held == null);
        ExitAbility();
    }

    /// <summary>The ground under the thrower gives up material: it shrinks a little each step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void shrinkPlatform(Fix deltaTime)
    {
        StickyRoundedRectangle ground = physics != null ? physics.getAttachedGround() : null;
        if (ground == null || ground.rr == null) return;
        RoundedRect s = ground.rr.Shape();
        Fix area = (s.extents.x + s.radius) * (s.extents.y + s.radius) * (Fix)4;
        Fix shrink = Fix.One - deltaTime * scaleReductionOnGroundPlatform / Fix.Max((Fix)24, area);
        ground.rr.SetScale(Fix.Max((Fix)0.2, ground.rr.Scale * shrink));
        ground.UpdateBounds();
    }

    /// <summary>A new boulder above the thrower's head, carried until the throw; the oldest of three goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBoulder()
    {
        if (boulderPrefab == null || slimeController == null || slimeController.body == null) return;
        if (ringBuffer == null) ringBuffer = new RingBufferSimple<Boulder>(3);
        Boulder boulder = FixTransform.InstantiateFixed(boulderPrefab, HoldPoint());
        boulder.owner = player != null ? player.Id : -1;
        boulder.hitbox.inverseMass = Fix.Zero;
        boulder.body.velocity = Vec2.zero;
        SpriteRenderer look = boulder.GetComponent<SpriteRenderer>();
        if (look != null) look.color = createdPlatfromColor;
        Boulder old = ringBuffer.Add(boulder);
        if (old != null && !old.IsDestroyed && old != held) Updater.DestroyFix(old.gameObject);
        held = boulder;
        if (boulderDummy != null) boulderDummy.gameObject.SetActive(false);
    }

    /// <summary>Throws the carried boulder along the aim; a quick throw first tears one out at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire(bool quickThrow)
    {
        if (quickThrow && held == null && physics != null && physics.IsGrounded()) SpawnBoulder();
        if (boulderDummy != null) boulderDummy.gameObject.SetActive(false);
        if (held == null || held.IsDestroyed)
        {
            held = null;
            return;
        }
        held.hitbox.inverseMass = Fix.One;
        held.body.velocity = AbilityInput.Aim(this) * (quickThrow ? throwSpeed * (Fix)0.7 : throwSpeed);
        held.Drop();
        held = null;
    }

    public override void ExitAbility()
    {
        if (held != null && !held.IsDestroyed)
        {
            held.hitbox.inverseMass = Fix.One;
            held.Drop();
        }
        held = null;
        if (boulderDummy != null) boulderDummy.gameObject.SetActive(false);
        base.ExitAbility();
    }

    private Vec2 HoldPoint()
    {
        Fix lift = (physics != null ? physics.radius : Fix.One) + (Fix)1;
        return slimeController.body.position + Vec2.up * lift;
    }
}

/// <summary>Grows a spike out of the ground under the caster.</summary>
public class Spike : AbilityMonoBehaviour
{
    public Fix spikeLength = (Fix)2;
    private PlayerPhysics playerPhysics;
    private PlayerBody body;
    private SpikeAttack spikePrefab;
    private SpikeAttack currentSpike;

    public static void Prepare(GameObject prefab) => prefab.GetComponent<Spike>().spikePrefab = Spawner.SpikePrefab;

    public override void Cast(PlayerInfo playerInfo)
    {
        SlimeController slime = AbilityInput.Slime(this, playerInfo);
        if (slime == null) return;
        playerPhysics = slime.playerPhysics;
        body = slime.body;
        isCasting = true;
        CastSpike();
        ExitAbility();
    }

    /// <summary>Finds the surface under the body with a ray through the ground and plants the spike there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpike()
    {
        currentSpike = null;
        StickyRoundedRectangle ground = playerPhysics != null ? playerPhysics.getAttachedGround() : null;
        if (ground == null || ground.rr == null || body == null || spikePrefab == null) return;
        Vec2 normal = ground.currentNormal(body.position);
        Fix near = Fix.Zero, far = Fix.Zero;
        if (!Raycast.RayCastRoundedRect(body.position, -normal, ground.rr.Shape(), ref near, ref far) || far < Fix.Zero) return;
        Vec2 surface = body.position - normal * Fix.Max(near, Fix.Zero);
        SpikeAttack spike = FixTransform.InstantiateFixed(spikePrefab, surface);
        spike.owner = player != null ? player.Id : -1;
        spike.Stick(ground, surface, spikeLength * (Fix)0.5);
        currentSpike = spike;
    }
}

/// <summary>Plants an item (its sibling PlaceRocketEngine or PlaceSparkNode) on the ground the caster stands on.</summary>
public class PlantObjectOnPlatform : AbilityMonoBehaviour
{
    private PlayerPhysics playerPhysics;
    private PlayerBody body;
    private SpriteRenderer dummyTeslaCoil;
    private bool playDummyAnimation;

    public static void Prepare(GameObject prefab)
    {
        GameObject dummy = new GameObject("DummyItem");
        dummy.transform.SetParent(prefab.transform, false);
        prefab.GetComponent<PlantObjectOnPlatform>().dummyTeslaCoil = dummy.AddComponent<SpriteRenderer>();
        dummy.SetActive(false);
    }

    public override void Cast(PlayerInfo playerInfo)
    {
        SlimeController slime = AbilityInput.Slime(this, playerInfo);
        if (slime == null) return;
        playerPhysics = slime.playerPhysics;
        body = slime.body;
        isCasting = true;
        if (dummyTeslaCoil != null) dummyTeslaCoil.gameObject.SetActive(true);
        playDummyAnimation = true;
        PlantObject();
        if (isCasting) ExitAbility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlantObject()
    {
        StickyRoundedRectangle ground = playerPhysics != null ? playerPhysics.getAttachedGround() : null;
        if (ground != null && body != null)
        {
            PlaceRocketEngine rocket = GetComponent<PlaceRocketEngine>();
            PlaceSparkNode spark = GetComponent<PlaceSparkNode>();
            if (rocket != null) rocket.Place(ground, body.position);
            else if (spark != null) spark.Place(ground, body.position);
        }
        ExitAbility();
    }

    public override void ExitAbility()
    {
        if (dummyTeslaCoil != null) dummyTeslaCoil.gameObject.SetActive(false);
        playDummyAnimation = false;
        base.ExitAbility();
    }
}

/// <summary>Places a rocket engine that pushes its platform.</summary>
public class PlaceRocketEngine : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Place(StickyRoundedRectangle ground, Vec2 at) => Spawner.PlantItem("RocketEngine", ground, at, (Fix)4);
}

/// <summary>Places a spark node.</summary>
public class PlaceSparkNode : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Place(StickyRoundedRectangle ground, Vec2 at) => Spawner.PlantItem("SparkNode", ground, at, Fix.Zero);
}

/// <summary>A gun whose shot is a ray: the ray's hit gets the gun's effect.</summary>
public abstract class RayGun : AbilityMonoBehaviour
{
    public Fix range = (Fix)40;
    internal Vec2 origin;
    internal Vec2 direction = Vec2.right;
    internal RaycastInformation lastHit;

    public override void Cast(PlayerInfo playerInfo)
    {
        SlimeController slime = AbilityInput.Slime(this, playerInfo);
        if (slime == null || slime.body == null) return;
        isCasting = true;
        origin = slime.body.position;
        direction = AbilityInput.Aim(this);
        Shoot();
        ExitAbility();
    }

    public abstract void Shoot();

    // The shot: a ray (or three side by side) through the physics, then the hit is handled.
    protected void Fire(bool wide)
    {
        DetPhysics dp = DetPhysics.Get();
        if (dp == null) return;
        lastHit = wide ? dp.RaycastToClosestTriple(origin, direction, range, (Fix)0.3, ~0) : dp.RaycastToClosest(origin, direction, range, ~0);
        if (lastHit) OnRayHit(lastHit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRayHit(RaycastInformation hit) => ApplyEffect(hit);

    protected abstract void ApplyEffect(RaycastInformation hit);

    protected static DPhysicsCollider ColliderOf(RaycastInformation hit) => DetPhysics.Get()?.Find(hit.pp.instanceId);
}

/// <summary>Its ray makes what it hits bigger.</summary>
public class ShootScaleChange : RayGun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot() => Fire(true);

    protected override void ApplyEffect(RaycastInformation hit)
    {
        DPhysicsCollider c = ColliderOf(hit);
        if (c == null) return;
        c.SetScale(Fix.Min((Fix)3, c.Scale * (Fix)1.25));
    }
}

/// <summary>Its ray copies what it hits, a little toward the shooter.</summary>
public class ShootDuplicator : RayGun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot() => Fire(false);

    protected override void ApplyEffect(RaycastInformation hit)
    {
        FixTransform original = hit.pp.fixTrans;
        DPhysicsCollider c = ColliderOf(hit);
        if (original == null || original.IsDestroyed || c == null) return;
        FixTransform.InstantiateFixed(original, original.position - direction * (c.Bound() * (Fix)2 + (Fix)0.2));
    }
}

/// <summary>Its ray carries the shooter to the point it hits.</summary>
public class ShootQuantum : RayGun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot() => Fire(false);

    protected override void ApplyEffect(RaycastInformation hit)
    {
        PlayerPhysics physics = slimeController != null ? slimeController.playerPhysics : null;
        if (physics == null || slimeController.body == null) return;
        Vec2 to = hit.nearPos - direction * (physics.radius + (Fix)0.1);
        if (physics.IsGrounded()) physics.UnGround(true, false);
        slimeController.body.position = to;
        if (player != null) player.Position = to;
    }
}

/// <summary>Grabs the body its ray hits, holds it in front of the shooter while the button is held, and shoots it on release.</summary>
public class MagnetGun : AbilityMonoBehaviour
{
    public Fix range = (Fix)15;
    public Fix holdDistance = (Fix)2.5;
    public Fix shootSpeed = (Fix)30;
    private BoplBody heldBody;
    private Vec2 holdPoint;
    private int button;

    internal bool Holds(BoplBody body) => ReferenceEquals(heldBody, body);

    public override void Cast(PlayerInfo playerInfo)
    {
        SlimeController slime = AbilityInput.Slime(this, playerInfo);
        DetPhysics dp = DetPhysics.Get();
        if (slime == null || slime.body == null || dp == null) return;
        button = playerInfo.AbilityButtonUsedIndex012;
        Vec2 aim = AbilityInput.Aim(this);
        RaycastInformation hit = dp.RaycastToClosest(slime.body.position, aim, range, ~0);
        BoplBody target = hit && hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<BoplBody>() : null;
        if (target == null || target.IsDestroyed || target.IsBeingHeld()) return;
        heldBody = target;
        target.magnetGunHolder = this;
        holdPoint = slime.body.position + aim * holdDistance;
        isCasting = true;
    }

    public override void SimStep(Fix simDeltaTime)
    {
        if (heldBody == null || heldBody.IsDestroyed || slimeController == null)
        {
            ExitAbility();
            return;
        }
        Vec2 aim = AbilityInput.Aim(this);
        holdPoint = slimeController.body.position + aim * holdDistance;
        if (!AbilityInput.Held(this, button))
        {
            ShootHeld(aim);
            ExitAbility();
            return;
        }
        // A free body is flown to the hold point (at most 70 a second); others are left to whoever moves them.
        DPhysicsCollider c = heldBody.Col;
        DetPhysics dp = DetPhysics.Get();
        if (c == null || dp == null || c.Own().compositeParent != null || c.Own().inverseMass <= DetPhysics.MovableAbove || simDeltaTime <= Fix.Zero) return;
        Vec2 to = holdPoint - heldBody.position;
        Fix dist = Vec2.Magnitude(to), step = (Fix)70 * simDeltaTime;
        heldBody.velocity = (dist > step ? to / dist * (Fix)70 : to / simDeltaTime) - dp.gravity * c.Own().gravityScale * simDeltaTime;
    }

    /// <summary>Lets the held body go with shootSpeed along direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootHeld(Vec2 direction)
    {
        BoplBody body = heldBody;
        heldBody = null;
        if (body == null || body.IsDestroyed) return;
        body.magnetGunHolder = null;
        body.velocity = Vec2.NormalizedSafe(direction) * shootSpeed;
    }

    public override void ExitAbility()
    {
        if (heldBody != null && !heldBody.IsDestroyed) heldBody.magnetGunHolder = null;
        heldBody = null;
        base.ExitAbility();
    }
}

/// <summary>Moves the platform its caster stands on with the stick while the button is held.</summary>
public class ControlPlatform : AbilityMonoBehaviour
{
    public Fix speed = (Fix)8;
    private PlayerPhysics physics;
    private new Player player;
    private int button;

    public override void Cast(PlayerInfo playerInfo)
    {
        SlimeController slime = AbilityInput.Slime(this, playerInfo);
        if (slime == null) return;
        physics = slime.playerPhysics;
        player = base.player;
        button = playerInfo.AbilityButtonUsedIndex012;
        isCasting = true;
    }

    public override void SimStep(Fix simDeltaTime)
    {
        if (!AbilityInput.Held(this, button))
        {
            ExitAbility();
            return;
        }
        UpdateSim(simDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSim(Fix simDeltaTime)
    {
        if (physics == null || player == null || !physics.IsGrounded()) return;
        StickyRoundedRectangle ground = physics.getAttachedGround();
        Vec2 input = player.InputVector();
        if (Vec2.SqrMagnitude(input) > Fix.One) input = Vec2.NormalizedSafe(input);
        Vec2 step = input * speed * simDeltaTime;
        if (ground == null || step == Vec2.zero) return;
        // A driven platform moves its home; a pinned body is placed by its owner and stays.
        AnimateVelocity av = ground.GetComponent<AnimateVelocity>();
        FixTransform ft = ground.GetComponent<FixTransform>();
        Fix m = ground.rr != null ? ground.rr.inverseMass : Fix.Zero;
        if (av != null) av.HomePosition += step;
        else if (ft != null && (m == Fix.Zero || m > DetPhysics.MovableAbove)) ft.position += step;
    }
}
