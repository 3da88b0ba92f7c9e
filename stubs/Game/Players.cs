// Stand-in for the game: players, their inputs, the slime form (abilities, body, collision) and the player list.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>Something on a player's object that knows the player's id.</summary>
public interface IPlayerIdHolder
{
    int GetPlayerId();
}

/// <summary>The live players of the level.</summary>
public class PlayerHandler
{
    private static PlayerHandler current;
    private readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => current;

    public Player GetPlayer(int id)
    {
        foreach (Player p in players)
        {
            if (p.Id == id) return p;
        }
        return null;
    }

    public List<Player> PlayerList() => players;

    /// <summary>Host side: a new player with his slime at position.</summary>
    public static Player AddPlayer(int id, Vec2 position, int team, bool usesMouse)
    {
        current ??= new PlayerHandler();
        Player player = new Player { Id = id, Team = team, Position = position, Scale = Fix.One, IsAlive = true };
        player.Held.UsesMouse = usesMouse;
        GameObject go = new GameObject("Player " + id);
        int layer = LayerMask.NameToLayer("Player");
        go.layer = layer >= 0 ? layer : 9;
        go.AddComponent<SpriteRenderer>().sprite = SlimeController.BodySprite();
        PlayerBody body = go.AddComponent<PlayerBody>();
        body.position = position;
        PlayerPhysics physics = go.AddComponent<PlayerPhysics>();
        PlayerCollision collision = go.AddComponent<PlayerCollision>();
        SlimeController slime = go.AddComponent<SlimeController>();
        physics.Init(body, player.Scale);
        slime.Init(player, body, physics, collision);
        go.transform.position = (Vector2)position;
        player.Slime = slime;
        current.players.Add(player);
        return player;
    }

    /// <summary>Host side: removes every player and his objects.</summary>
    public static void Clear()
    {
        if (current == null) return;
        foreach (Player p in current.players)
        {
            if (p.Slime != null) Updater.DestroyFix(p.Slime.gameObject);
        }
        current = null;
    }
}

/// <summary>A player: id, team, life, and this tick's inputs.</summary>
public class Player
{
    public int Id { get; set; }
    public int Team { get; set; }
    public bool IsAlive { get; set; }
    public Vec2 Position { get; set; }
    public Fix Scale { get; set; }
    public bool isProtectedFromTimeStop;

    // This tick's inputs (reached by the mod through reflection by this name).
    private InputProfile inputProfile = new InputProfile();

    // Host side: what the player holds (copied into the profile at the start of every tick), the mouse,
    // his slime form and who killed him (-1 while nobody did).
    public readonly InputProfile Held = new InputProfile();
    public Vector2 MouseWorld;
    public bool MouseLeft, MouseRight;
    public SlimeController Slime;
    public int KilledBy = -1;

    internal InputProfile Inputs => inputProfile;

    public bool AbilityButtonIsDown(int index012)
    {
        switch (index012)
        {
            case 0: return inputProfile.firstAbilityButton_IS_DOWN;
            case 1: return inputProfile.secondAbilityButton_IS_DOWN;
            case 2: return inputProfile.thirdAbilityButton_IS_DOWN;
            default: return false;
        }
    }

    /// <summary>The movement stick: the pad's stick when it is used, otherwise the direction keys.</summary>
    public Vec2 InputVector()
    {
        if (!inputProfile.UsesMouse && inputProfile.joystickAngleByte != 0) return inputProfile.AimVector;
        int x = (inputProfile.d_IS_DOWN ? 1 : 0) - (inputProfile.a_IS_DOWN ? 1 : 0);
        int y = (inputProfile.w_IS_DOWN ? 1 : 0) - (inputProfile.s_IS_DOWN ? 1 : 0);
        return Vec2.NormalizedSafe(new Vec2((Fix)x, (Fix)y));
    }

    /// <summary>The local mouse: aim toward the pointer, left button = first ability, right = second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadMouse(Vector2 mouseWorld, bool leftButton, bool rightButton)
    {
        inputProfile.joystickAngleByte = InputProfile.JoyStickAngleByteFromVector((Vec2)mouseWorld - Position);
        inputProfile.firstAbilityButton_IS_DOWN |= leftButton;
        inputProfile.secondAbilityButton_IS_DOWN |= rightButton;
    }

    internal void RefreshInputs() => inputProfile.CopyFrom(Held);

    /// <summary>The buttons of one tick; the stick is an angle byte (0 = not used).</summary>
    public class InputProfile
    {
        public bool UsesMouse;
        public byte joystickAngleByte;
        public bool a_IS_DOWN, d_IS_DOWN, w_IS_DOWN, s_IS_DOWN;
        public bool jumpButton_IS_DOWN, startButton_IS_DOWN, selectButton_IS_DOWN;
        public bool firstAbilityButton_IS_DOWN, secondAbilityButton_IS_DOWN, thirdAbilityButton_IS_DOWN;

        /// <summary>The stick's direction as a unit vector (zero when the stick is not used).</summary>
        public Vec2 AimVector => joystickAngleByte == 0 ? Vec2.zero : new Vec2((Fix)(joystickAngleByte - 1) * Fix.PiTimes2 / (Fix)255);

        /// <summary>A direction as 1..255 (255 steps around the circle); 0 for no direction.</summary>
        public static byte JoyStickAngleByteFromVector(Vec2 v)
        {
            if (v == Vec2.zero) return 0;
            Fix angle = Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(v));
            if (angle < Fix.Zero) angle += Fix.PiTimes2;
            int step = (int)Fix.Round(angle * (Fix)255 / Fix.PiTimes2) % 255;
            return (byte)(step + 1);
        }

        internal void CopyFrom(InputProfile o)
        {
            UsesMouse = o.UsesMouse;
            joystickAngleByte = o.joystickAngleByte;
            a_IS_DOWN = o.a_IS_DOWN;
            d_IS_DOWN = o.d_IS_DOWN;
            w_IS_DOWN = o.w_IS_DOWN;
            s_IS_DOWN = o.s_IS_DOWN;
            jumpButton_IS_DOWN = o.jumpButton_IS_DOWN;
            startButton_IS_DOWN = o.startButton_IS_DOWN;
            selectButton_IS_DOWN = o.selectButton_IS_DOWN;
            firstAbilityButton_IS_DOWN = o.firstAbilityButton_IS_DOWN;
            secondAbilityButton_IS_DOWN = o.secondAbilityButton_IS_DOWN;
            thirdAbilityButton_IS_DOWN = o.thirdAbilityButton_IS_DOWN;
        }
    }
}

/// <summary>The player's slime form: its abilities and their cooldowns, body, physics and collision.</summary>
public class SlimeController : MonoBehaviour, IPlayerIdHolder
{
    public PlayerBody body;
    public PlayerPhysics playerPhysics;
    public List<GameObject> AbilityReadyIndicators = new List<GameObject>();
    public bool IsDestroyed { get; set; }

    // The slots' abilities and, parallel to them, the seconds since each was last cast (reached by reflection).
    private List<AbilityMonoBehaviour> abilityList = new List<AbilityMonoBehaviour>();
    private Fix[] abilityTimers = new Fix[0];
    private PlayerCollision collision;
    private Player player;
    private readonly bool[] buttonWas = new bool[3];
    private bool jumpWas;
    private static Sprite bodySprite;

    public IReadOnlyList<AbilityMonoBehaviour> abilities => abilityList;

    internal void Init(Player owner, PlayerBody b, PlayerPhysics physics, PlayerCollision col)
    {
        player = owner;
        body = b;
        playerPhysics = physics;
        collision = col;
    }

    public int GetPlayerId() => player != null ? player.Id : -1;

    public PlayerCollision GetPlayerCollision() => collision;

    public PlayerCollision GetActivePlayerCollision() => gameObject.activeInHierarchy ? collision : null;

    public SpriteRenderer GetPlayerSprite() => GetComponent<SpriteRenderer>();

    /// <summary>Host side: puts an active copy of an ability prefab into the next slot, ready at once (null if it has no ability).</summary>
    public AbilityMonoBehaviour AddAbility(GameObject prefab)
    {
        GameObject copy = Instantiate(prefab, transform);
        copy.name = prefab.name;
        AbilityMonoBehaviour ability = copy.GetComponent<AbilityMonoBehaviour>();
        if (ability == null)
        {
            Destroy(copy);
            return null;
        }
        ability.player = player;
        ability.slimeController = this;
        copy.SetActive(true);
        abilityList.Add(ability);
        Array.Resize(ref abilityTimers, abilityList.Count);
        abilityTimers[abilityList.Count - 1] = ability.cooldown;
        GameObject indicator = new GameObject("AbilityReady" + abilityList.Count);
        indicator.transform.SetParent(transform, false);
        indicator.AddComponent<SpriteRenderer>().sprite = bodySprite;
        AbilityReadyIndicators.Add(indicator);
        return ability;
    }

    /// <summary>Called when this form dies, before the player is marked dead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFormDeath()
    {
        foreach (AbilityMonoBehaviour a in abilityList)
        {
            if (a != null && a.isCasting) a.ExitAbility();
        }
    }

    /// <summary>One simulation step of this form: cast on fresh presses, step casting abilities, move.</summary>
    internal void SimStep(Fix simDeltaTime)
    {
        Fix dt = GameTime.FixedDeltaTime(player.Id, simDeltaTime);
        if (dt == Fix.Zero) return;
        for (int i = 0; i < abilityList.Count; i++)
        {
            abilityTimers[i] += dt;
            if (i >= buttonWas.Length) continue;
            bool down = player.AbilityButtonIsDown(i);
            AbilityMonoBehaviour a = abilityList[i];
            if (down && !buttonWas[i] && a != null && !a.IsDestroyed && abilityTimers[i] >= a.cooldown && a.IsCastable(player))
            {
                abilityTimers[i] = Fix.Zero;
                a.Cast(new PlayerInfo { slimeController = this, AbilityButtonUsedIndex012 = i });
            }
            buttonWas[i] = down;
        }
        foreach (AbilityMonoBehaviour a in abilityList.ToArray())
        {
            if (a != null && !a.IsDestroyed && a.isCasting) a.SimStep(dt);
        }
        if (!player.IsAlive) return;

        bool jump = player.Inputs.jumpButton_IS_DOWN;
        if (playerPhysics.IsGrounded() && jump && !jumpWas) playerPhysics.Jump();
        else if (playerPhysics.IsGrounded()) playerPhysics.UpdateGrounded(player.InputVector(), simDeltaTime);
        else playerPhysics.UpdateAirborne(player.InputVector(), simDeltaTime);
        jumpWas = jump;
        player.Position = body.position;
        transform.position = (Vector2)body.position;

        if (Constants.leveltype != LevelType.space && body.position.y < SceneBounds.WaterHeight)
        {
            collision.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, true);
        }
    }

    // The ready indicators show while the slot's cooldown is over.
    private void Update()
    {
        for (int i = 0; i < AbilityReadyIndicators.Count && i < abilityList.Count; i++)
        {
            SpriteRenderer r = AbilityReadyIndicators[i] != null ? AbilityReadyIndicators[i].GetComponent<SpriteRenderer>() : null;
            if (r != null && abilityList[i] != null) r.enabled = abilityTimers[i] >= abilityList[i].cooldown;
        }
    }

    // A small white disc, 1 unit across.
    internal static Sprite BodySprite()
    {
        if (bodySprite != null) return bodySprite;
        Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        Color32[] px = new Color32[256];
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                float dx = x - 7.5f, dy = y - 7.5f;
                px[y * 16 + x] = dx * dx + dy * dy <= 64f ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        bodySprite = Sprite.Create(tex, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
        return bodySprite;
    }
}

/// <summary>The player's deterministic body: where he is and how he moves.</summary>
public class PlayerBody : MonoBehaviour
{
    public Vec2 position;
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    public Vec2 up = Vec2.up;
}

/// <summary>The player's hit box: kills and invulnerability.</summary>
public class PlayerCollision : MonoBehaviour
{
    private uint invulnerableLocks;

    public bool IsDestroyed { get; set; }

    public bool IsInvulnerable => invulnerableLocks != 0;

    /// <summary>Sets or clears one lock bit; the player is invulnerable while any bit is set.</summary>
    public void SetInvulnerable(bool on, uint lockFlag)
    {
        if (on) invulnerableLocks |= lockFlag;
        else invulnerableLocks &= ~lockFlag;
    }

    /// <summary>Kills the player now (unless invulnerable) and records who did it.</summary>
    public void killPlayer(int killerId, bool playEffects = true, bool byWater = false)
    {
        SlimeController slime = GetComponent<SlimeController>();
        Player player = slime != null ? PlayerHandler.Get()?.GetPlayer(slime.GetPlayerId()) : null;
        if (IsDestroyed || IsInvulnerable || player == null || !player.IsAlive) return;
        slime.OnFormDeath();
        player.IsAlive = false;
        player.KilledBy = killerId;
        slime.gameObject.SetActive(false);
    }
}
