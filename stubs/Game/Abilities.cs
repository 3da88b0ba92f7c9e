// Stand-in for the game: the ability base classes, the instant abilities, spells and the ability list.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Base of every ability a slime can hold in a slot.</summary>
public abstract class AbilityMonoBehaviour : MonoBehaviour
{
    public Player player;
    public SlimeController slimeController;
    public bool isCasting;
    // Seconds between casts; the slot's timer counts up to it.
    public Fix cooldown = (Fix)2;

    public bool IsDestroyed { get; set; }

    /// <summary>A living player can cast.</summary>
    public virtual bool IsCastable(Player player) => player != null && player.IsAlive;

    public virtual void Cast(PlayerInfo playerInfo) { }

    public virtual void SimStep(Fix simDeltaTime) { }

    public virtual void ExitAbility() { isCasting = false; }

    public PlayerCollision GetPlayerCollision() => slimeController == null ? null : slimeController.GetPlayerCollision();
}

/// <summary>What the slime hands an ability when its button casts it.</summary>
public class PlayerInfo
{
    public SlimeController slimeController;
    public int AbilityButtonUsedIndex012;
}

/// <summary>An ability that does its work at the moment of the cast (Invisibility is one).</summary>
public class InstantAbility : AbilityMonoBehaviour
{
    public UnityEvent funcOnEnter;
    public GameObject EffectOnEnter;
    public string AudioOnCast = "";
    public bool isInvisibilty;
    public Fix invisibleTime = (Fix)3;
    private Fix invisibleLeft;

    public void SetCoolDown(Fix cd) { cooldown = cd; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsCastable(Player player) => base.IsCastable(player);

    public override void Cast(PlayerInfo playerInfo) { EnterAbility(playerInfo); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        SlimeController slime = playerInfo != null ? playerInfo.slimeController : slimeController;
        if (EffectOnEnter != null && slime != null)
        {
            GameObject fx = Instantiate(EffectOnEnter);
            fx.transform.position = slime.transform.position;
            fx.SetActive(true);
            Destroy(fx, 1f);
        }
        if (isInvisibilty && GetComponent<Invisibility>() != null && slime != null)
        {
            invisibleLeft = invisibleTime;
            isCasting = true;
            slime.GetPlayerSprite().enabled = false;
        }
    }

    public override void SimStep(Fix simDeltaTime)
    {
        invisibleLeft -= simDeltaTime;
        if (invisibleLeft <= Fix.Zero) ExitAbility();
    }

    public override void ExitAbility()
    {
        base.ExitAbility();
        if (slimeController != null && slimeController.GetPlayerSprite() != null) slimeController.GetPlayerSprite().enabled = true;
    }
}

/// <summary>Marks the instant ability that hides its caster.</summary>
public class Invisibility : MonoBehaviour
{
}

/// <summary>Marks a spell object that stops time.</summary>
public class TimeStop : MonoBehaviour
{
}

/// <summary>An ability that casts a spell object; the time stop is one.</summary>
public class CastSpell : AbilityMonoBehaviour
{
    private GameObject spell;
    private AnimationData animData;
    public Fix spellDuration = (Fix)3;

    internal void Setup(GameObject spellObject, AnimationData data)
    {
        spell = spellObject;
        animData = data;
    }

    public override void Cast(PlayerInfo playerInfo)
    {
        if (spell != null && spell.GetComponent<TimeStop>() != null) GameTime.StopTime(player, spellDuration);
    }
}

/// <summary>The caster's animations: named frame lists.</summary>
public class AnimationData
{
    public Animation[] animations;
}

public class Animation
{
    public string name;
    public SpriteFrame[] animation;
}

public class SpriteFrame
{
    public Sprite sprite;
    // Length in 60 fps frames.
    public int frameDuration;
}

/// <summary>One entry of the ability list: its icon, its shown name and its prefab.</summary>
public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
}

/// <summary>Holds the game's ability list; the list is built on first use (and again if its prefabs were lost).</summary>
public class SteamManager
{
    private static SteamManager current;
    public NamedSpriteList abilityIcons;
    private readonly List<GameObject> prefabs = new List<GameObject>();

    public static SteamManager instance
    {
        get
        {
            if (current == null || !current.Intact())
            {
                current = new SteamManager();
                current.BuildAbilityList();
            }
            return current;
        }
    }

    /// <summary>Makes one inactive prefab per game ability and lists it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildAbilityList()
    {
        abilityIcons = new NamedSpriteList();
        Prefab("Invisibility", typeof(InstantAbility), typeof(Invisibility)).GetComponent<InstantAbility>().isInvisibilty = true;
        GameObject spell = new GameObject("TimeStopSpell") { hideFlags = HideFlags.DontUnloadUnusedAsset };
        spell.SetActive(false);
        spell.AddComponent<TimeStop>();
        Prefab("TimeStop", typeof(CastSpell)).GetComponent<CastSpell>().Setup(spell, CasterAnimation());
        Prefab("Macho", typeof(MachoThrow2));
        Prefab("Spike", typeof(Spike));
        Prefab("Rocket", typeof(PlantObjectOnPlatform), typeof(PlaceRocketEngine));
        Prefab("Spark", typeof(PlantObjectOnPlatform), typeof(PlaceSparkNode));
        Prefab("ScaleGun", typeof(ShootScaleChange));
        Prefab("Duplicator", typeof(ShootDuplicator));
        Prefab("QuantumGun", typeof(ShootQuantum));
        Prefab("MagnetGun", typeof(MagnetGun));
        Prefab("PlatformControl", typeof(ControlPlatform));
    }

    /// <summary>Host side: the entry with this name (the list's name or its prefab's), or null.</summary>
    public NamedSprite Find(string name)
    {
        foreach (NamedSprite e in abilityIcons.sprites)
        {
            if (e != null && (string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase)
                || e.associatedGameObject != null && string.Equals(e.associatedGameObject.name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return e;
            }
        }
        return null;
    }

    private GameObject Prefab(string name, params Type[] types)
    {
        GameObject go = new GameObject(name) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        go.SetActive(false);
        foreach (Type t in types)
        {
            go.AddComponent(t);
            MethodInfo prepare = t.GetMethod("Prepare", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(GameObject) }, null);
            prepare?.Invoke(null, new object[] { go });
        }
        prefabs.Add(go);
        abilityIcons.sprites.Add(new NamedSprite { name = name, associatedGameObject = go });
        return go;
    }

    private bool Intact()
    {
        foreach (GameObject go in prefabs)
        {
            if (go == null || go.GetComponent<AbilityMonoBehaviour>() == null) return false;
        }
        return abilityIcons != null && abilityIcons.sprites != null;
    }

    // The time-stop caster's frames: "cast" and "loop", two small tinted squares each.
    private static AnimationData CasterAnimation()
    {
        return new AnimationData
        {
            animations = new[]
            {
                new Animation { name = "cast", animation = new[] { Frame(new Color32(200, 200, 255, 255), 4), Frame(new Color32(160, 160, 255, 255), 4) } },
                new Animation { name = "loop", animation = new[] { Frame(new Color32(120, 220, 255, 255), 6), Frame(new Color32(90, 190, 255, 255), 6) } },
            },
        };
    }

    private static SpriteFrame Frame(Color32 color, int duration)
    {
        Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[64];
        for (int i = 0; i < px.Length; i++) px[i] = color;
        tex.SetPixels32(px);
        tex.Apply();
        return new SpriteFrame { sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 8f), frameDuration = duration };
    }
}
