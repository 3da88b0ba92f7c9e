// Stand-in for the game: host-side construction of platforms, the game's prefabs and what its abilities spawn.
using BoplFixedMath;
using UnityEngine;

/// <summary>Builds the level's platforms and the objects the game's abilities make (for the example and the tests).</summary>
public static class Spawner
{
    private static Boulder boulderPrefab;
    private static SpikeAttack spikePrefab;
    private static Sprite itemSprite;

    /// <summary>The game's boulder prefab (inactive; made again after a scene clear).</summary>
    public static Boulder BoulderPrefab
    {
        get
        {
            if (boulderPrefab == null) boulderPrefab = MakeBoulderPrefab();
            return boulderPrefab;
        }
    }

    /// <summary>The game's spike prefab (inactive).</summary>
    public static SpikeAttack SpikePrefab
    {
        get
        {
            if (spikePrefab != null) return spikePrefab;
            GameObject go = Prefab("Spike", DetPhysics.WallLayer);
            SpriteRenderer look = go.AddComponent<SpriteRenderer>();
            look.color = new Color(0.8f, 0.8f, 0.85f);
            look.sprite = ItemSprite();
            spikePrefab = go.AddComponent<SpikeAttack>();
            spikePrefab.life = (Fix)1.5;
            return spikePrefab;
        }
    }

    /// <summary>A static platform; halfExtents is its half size including the corner radius.</summary>
    public static StickyRoundedRectangle Platform(Vec2 center, Vec2 halfExtents, Fix radius)
    {
        GameObject go = Begin("Platform", DetPhysics.WallLayer, center);
        StickyRoundedRectangle sticky = Surface(go, halfExtents, radius);
        go.SetActive(true);
        return sticky;
    }

    /// <summary>A platform that swings by travel around center (a sine of the given period; 0: it stays at home).</summary>
    public static StickyRoundedRectangle MovingPlatform(Vec2 center, Vec2 halfExtents, Fix radius, Vec2 travel, Fix period)
    {
        GameObject go = Begin("MovingPlatform", DetPhysics.WallLayer, center);
        StickyRoundedRectangle sticky = Surface(go, halfExtents, radius);
        AnimateVelocity av = go.AddComponent<AnimateVelocity>();
        av.HomePosition = center;
        av.travel = travel;
        av.period = period;
        go.SetActive(true);
        return sticky;
    }

    public static Arrow Arrow(Vec2 position, Vec2 velocity, int owner)
    {
        GameObject go = Begin("Arrow", DetPhysics.ProjectileLayer, position);
        go.AddComponent<DPhysicsBox>().SetExtents(new Vec2((Fix)0.4, (Fix)0.06));
        return Launch(go.AddComponent<global::Arrow>(), velocity, owner, Fix.One, Fix.Zero);
    }

    public static Missile Missile(Vec2 position, Vec2 velocity, int owner)
    {
        GameObject go = Begin("Missile", DetPhysics.ProjectileLayer, position);
        go.AddComponent<DPhysicsBox>().SetExtents(new Vec2((Fix)0.35, (Fix)0.12));
        return Launch(go.AddComponent<global::Missile>(), velocity, owner, Fix.Zero, Fix.Zero);
    }

    public static Grenade Grenade(Vec2 position, Vec2 velocity, int owner, Fix fuse)
    {
        GameObject go = Begin("Grenade", DetPhysics.ProjectileLayer, position);
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.25;
        global::Grenade g = go.AddComponent<global::Grenade>();
        g.selfDestructDelay = fuse;
        return Launch(g, velocity, owner, Fix.One, (Fix)0.5);
    }

    /// <summary>A bouncy rock (a BounceBall on the player layer).</summary>
    public static BounceBall Rock(Vec2 position, Vec2 velocity, int owner)
    {
        GameObject go = Begin("Rock", DetPhysics.PlayerLayer, position);
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.4;
        return Launch(go.AddComponent<BounceBall>(), velocity, owner, Fix.One, (Fix)0.9);
    }

    /// <summary>A thrown boulder, cloned from the game's boulder prefab.</summary>
    public static Boulder Boulder(Vec2 position, Vec2 velocity, int owner)
    {
        DetPhysics.Ensure();
        global::Boulder b = FixTransform.InstantiateFixed(BoulderPrefab, position);
        b.owner = owner;
        b.body.velocity = velocity;
        b.Drop();
        return b;
    }

    /// <summary>A black hole of the given mass, drifting with velocity.</summary>
    public static BlackHole BlackHole(Vec2 position, Vec2 velocity, Fix mass, int owner)
    {
        GameObject go = Begin("BlackHole", DetPhysics.RigidBodyAffectorLayer, position);
        DPhysicsCircle c = go.AddComponent<DPhysicsCircle>();
        c.radius = (Fix)0.5;
        c.pending.inverseMass = Fix.Zero;
        c.pending.velocity = velocity;
        global::BlackHole hole = go.AddComponent<global::BlackHole>();
        hole.owner = owner;
        go.SetActive(true);
        hole.GrowIncrementally(mass - hole.GetMass());
        return hole;
    }

    /// <summary>A laser beam from position along direction for duration seconds; its index in DetPhysics.beamBodies.</summary>
    public static int LaserBeam(Vec2 position, Vec2 direction, Fix duration, int owner)
    {
        return DetPhysics.Ensure().AddBeam(position, direction, Fix.One, duration, owner);
    }

    /// <summary>One shot of a ray gun ("scale", "duplicator" or "quantum") with no player behind it; returns its hit.</summary>
    public static RaycastInformation RayShot(string gun, Vec2 origin, Vec2 direction, int owner)
    {
        DetPhysics.Ensure();
        GameObject go = new GameObject("RayShot");
        go.SetActive(false);
        RayGun g = gun == "scale" ? go.AddComponent<ShootScaleChange>()
            : gun == "duplicator" ? go.AddComponent<ShootDuplicator>()
            : gun == "quantum" ? (RayGun)go.AddComponent<ShootQuantum>() : null;
        RaycastInformation hit = default;
        if (g != null)
        {
            g.origin = origin;
            g.direction = Vec2.NormalizedSafe(direction);
            g.Shoot();
            hit = g.lastHit;
        }
        Object.Destroy(go);
        return hit;
    }

    // An item stuck to the ground where at meets it; thrust pushes the ground away from the item's side.
    internal static GameObject PlantItem(string name, StickyRoundedRectangle ground, Vec2 at, Fix thrust)
    {
        GameObject go = Begin(name, DetPhysics.ItemLayer, at);
        go.AddComponent<SpriteRenderer>().sprite = ItemSprite();
        PlantedItem item = go.AddComponent<PlantedItem>();
        item.thrust = thrust;
        go.SetActive(true);
        item.Stick(ground, ground.GetClosestPoint(at), (Fix)0.3);
        return go;
    }

    // The picture of items and spikes: a small grey square (the game draws each; here one plain sprite serves them all).
    private static Sprite ItemSprite()
    {
        if (itemSprite != null) return itemSprite;
        Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[16];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(160, 160, 170, 255);
        tex.SetPixels32(px);
        tex.Apply();
        itemSprite = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0f), 8f);
        return itemSprite;
    }

    private static GameObject Begin(string name, int layer, Vec2 position)
    {
        DetPhysics.Ensure();
        GameObject go = new GameObject(name) { layer = layer };
        go.SetActive(false);
        go.AddComponent<FixTransform>().position = position;
        return go;
    }

    private static GameObject Prefab(string name, int layer)
    {
        GameObject go = new GameObject(name) { layer = layer, hideFlags = HideFlags.DontUnloadUnusedAsset };
        go.SetActive(false);
        go.AddComponent<FixTransform>();
        return go;
    }

    private static StickyRoundedRectangle Surface(GameObject go, Vec2 halfExtents, Fix radius)
    {
        Fix r = Fix.Min(radius, Fix.Min(halfExtents.x, halfExtents.y));
        DPhysicsRoundedRect rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.SetExtents(new Vec2(halfExtents.x - r, halfExtents.y - r));
        rr.radius = r;
        go.AddComponent<SpriteRenderer>().color = new Color(0.45f, 0.42f, 0.38f);
        StickyRoundedRectangle sticky = go.AddComponent<StickyRoundedRectangle>();
        sticky.rr = rr;
        return sticky;
    }

    private static T Launch<T>(T obj, Vec2 velocity, int owner, Fix gravityScale, Fix bounciness) where T : SimBehaviour
    {
        GameObject go = obj.gameObject;
        DPhysicsCollider c = go.GetComponent<DPhysicsCollider>();
        c.pending.inverseMass = Fix.One;
        c.pending.gravityScale = gravityScale;
        c.pending.bounciness = bounciness;
        c.pending.velocity = velocity;
        go.AddComponent<BoplBody>();
        obj.owner = owner;
        go.SetActive(true);
        return obj;
    }

    private static Boulder MakeBoulderPrefab()
    {
        GameObject go = Prefab("Boulder", DetPhysics.WallLayer);
        go.AddComponent<SpriteRenderer>().color = new Color(0.55f, 0.5f, 0.45f);
        DPhysicsRoundedRect rr = go.AddComponent<DPhysicsRoundedRect>();
        rr.SetExtents(new Vec2((Fix)0.4, (Fix)0.4));
        rr.radius = (Fix)0.3;
        rr.pending.inverseMass = Fix.One;
        rr.pending.inverseMomentOfInertia = Fix.One;
        rr.pending.bounciness = (Fix)0.2;
        BoplBody body = go.AddComponent<BoplBody>();
        StickyRoundedRectangle sticky = go.AddComponent<StickyRoundedRectangle>();
        sticky.rr = rr;
        global::Boulder b = go.AddComponent<global::Boulder>();
        b.body = body;
        b.hitbox = rr;
        return b;
    }
}
