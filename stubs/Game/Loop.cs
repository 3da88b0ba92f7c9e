// Stand-in for the game: the simulation loop, time, rounds, level constants, scene bounds and settings.
using System.Reflection;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>Runs the deterministic simulation one step at a time.</summary>
public static class Updater
{
    public static int SimulationTicks;
    public static Fix SimTimePassed;

    /// <summary>One simulation step: time, the players' inputs, abilities and movement, then the physics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateSim(Fix simDeltaTime)
    {
        SimulationTicks++;
        SimTimePassed += simDeltaTime;
        GameTime.Advance(simDeltaTime);
        PlayerHandler handler = PlayerHandler.Get();
        if (handler != null)
        {
            Player[] players = handler.PlayerList().ToArray();
            foreach (Player p in players)
            {
                p.RefreshInputs();
                if (p.Inputs.UsesMouse) p.ReadMouse(p.MouseWorld, p.MouseLeft, p.MouseRight);
            }
            foreach (Player p in players)
            {
                if (p.IsAlive && p.Slime != null && !p.Slime.IsDestroyed) p.Slime.SimStep(simDeltaTime);
            }
        }
        DetPhysics.Get()?.Simulate(simDeltaTime);
    }

    /// <summary>Host side: one simulation step and one engine frame.</summary>
    public static void RunFrame()
    {
        UpdateSim(GameTime.FixedTimeStep);
        EngineHost.Frame((float)GameTime.FixedTimeStep);
    }

    /// <summary>Destroys a deterministic object: its colliders leave the physics, its components read destroyed.</summary>
    public static void DestroyFix(GameObject go)
    {
        if (ReferenceEquals(go, null)) return;
        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            if (c.GetType().Assembly != typeof(Updater).Assembly) continue;
            c.GetType().GetMethod("Unregister", BindingFlags.Public | BindingFlags.Instance, null, System.Type.EmptyTypes, null)?.Invoke(c, null);
            MarkDestroyed(c);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DestroyFix(MonoBehaviour mb)
    {
        MarkDestroyed(mb);
        DestroyFix(mb.gameObject);
    }

    private static void MarkDestroyed(Component c)
    {
        PropertyInfo p = c.GetType().GetProperty("IsDestroyed", BindingFlags.Public | BindingFlags.Instance);
        if (p != null && p.PropertyType == typeof(bool) && p.CanWrite) p.SetValue(c, true);
    }
}

/// <summary>Simulation time: the fixed step and the time stop.</summary>
public static class GameTime
{
    public static readonly Fix FixedTimeStep = Fix.One / (Fix)60;
    // Host side: true while time is stopped.
    public static bool timeStopped;
    private static Fix stopLeft;

    public static bool IsTimeStopped() => timeStopped;

    /// <summary>The step a player lives by: nothing while time is stopped, unless he is protected from it.</summary>
    public static Fix FixedDeltaTime(int playerId, Fix simDeltaTime)
    {
        if (!timeStopped) return simDeltaTime;
        Player p = PlayerHandler.Get()?.GetPlayer(playerId);
        return p != null && p.isProtectedFromTimeStop ? simDeltaTime : Fix.Zero;
    }

    /// <summary>Stops time for everyone but the caster for the given seconds.</summary>
    public static void StopTime(Player caster, Fix seconds)
    {
        timeStopped = true;
        stopLeft = seconds;
        if (caster != null) caster.isProtectedFromTimeStop = true;
    }

    internal static void Advance(Fix dt)
    {
        if (!timeStopped || stopLeft <= Fix.Zero) return;
        stopLeft -= dt;
        if (stopLeft <= Fix.Zero) Resume();
    }

    /// <summary>Host side: time runs again.</summary>
    public static void Resume()
    {
        timeStopped = false;
        stopLeft = Fix.Zero;
        PlayerHandler handler = PlayerHandler.Get();
        if (handler == null) return;
        foreach (Player p in handler.PlayerList()) p.isProtectedFromTimeStop = false;
    }
}

/// <summary>Round start and end.</summary>
public static class RoundManager
{
    public static bool IsRoundRunning { get; private set; }

    public static void StartRound()
    {
        IsRoundRunning = true;
        GameTime.Resume();
    }

    /// <summary>Ends the round: the players and their objects go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndRound()
    {
        IsRoundRunning = false;
        GameTime.Resume();
        PlayerHandler.Clear();
    }
}

public enum LevelType
{
    grass = 0,
    space = 2,
}

/// <summary>The level's constants.</summary>
public static class Constants
{
    public static LevelType leveltype = LevelType.grass;
    public static Fix WATER_HEIGHT = (Fix)(-10);
    public static readonly Fix DEADZONE = (Fix)0.2;
    public static readonly Fix GROUNDALIGNMENTDEADZONE = (Fix)0.3;
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
}

/// <summary>The level's water line and camera edges.</summary>
public static class SceneBounds
{
    public static Fix WaterHeight = (Fix)(-10);
    public static Fix Camera_XMin = (Fix)(-40);
    public static Fix Camera_XMax = (Fix)40;
    public static Fix Camera_YMax = (Fix)30;

    /// <summary>Host side: a level with water at waterHeight, or a space level (no water), seen by one camera.</summary>
    public static void SetLevel(LevelType type, Fix waterHeight)
    {
        Constants.leveltype = type;
        Constants.WATER_HEIGHT = waterHeight;
        WaterHeight = waterHeight;
        if (Camera.main == null) new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 0f, -10f);
    }
}

public enum Language
{
    English,
    Turkish,
}

/// <summary>The player's settings.</summary>
public class Settings
{
    private static readonly Settings current = new Settings();
    public Language Language = Language.English;
    // The effects volume, 0..1.
    public float SfxVolume = 1f;

    public static Settings Get() => current;
}

namespace DetStateMachines
{
    // The mod imports this namespace; a namespace only exists in a built library through a type in it.
    internal static class StateMachinesNamespace { }
}
