/*
 * Reaches the Freeze Ray and Ice Sculptor code at runtime through Harmony's AccessTools, binding
 * each static method it finds to a typed delegate so later calls skip reflection. Every public
 * method first runs Init, which resolves all delegates once on the first call and leaves any it
 * cannot find as null. Callers treat a null delegate as absent and answer false, zero or a no-op.
 * IceLayers chains these lookups: a direct layer count if bound, else a yes/no ice check counted
 * as one layer, else any of the frozen, temporarily iced or ice-made checks.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab;

// Talks to Freeze Ray and Ice Sculptor WITHOUT referencing either: their
// public surface (FreezeManager, Combos.IcePlatforms, Combos.IceBoulders,
// Combos.RayBounce) is looked up BY NAME in whichever assembly carries it.
//
// Everything returns false / a no-op when that mod isn't loaded.
internal static class FreezeBridge
{
    /// <summary>
    /// FindType appends short names such as "Combos.RayBounce" to this prefix to form the full type
    /// name.
    /// </summary>
    private const string Ns = "MiraVia.Abilities.FreezeRay.";

    private static bool ready;
    private static Func<int, bool> isPlayerFrozen;
    private static Func<GameObject, bool> isFrozen;
    private static Func<StickyRoundedRectangle, bool> isTemporarilyIced;
    private static Func<StickyRoundedRectangle, bool> isIceMade;

    // Ray-vs-cube: distance along the ray + surface normal, or false.
    internal delegate bool IceCubeRay(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
        out BoplFixedMath.Fix dist, out Vec2 normal);
    /// <summary>
    /// Stays null unless RayBounce has FirstIceCube; CreateDelegate throws if its signature does
    /// not match this delegate, and that throw also skips every binding after it in Init.
    /// </summary>
    private static IceCubeRay iceCubeRay;

    // Same hit + the struck cube's layer count in ONE call.
    internal delegate bool IceCubeLayersRay(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
        out BoplFixedMath.Fix dist, out Vec2 normal, out int layers);
    private static IceCubeLayersRay iceCubeLayersRay;

    private static Func<GameObject, int> iceLayers;
    private static Func<GameObject, bool> isIce;

    /// <summary>
    /// Keyed on IsFrozen alone, so this reports false if FreezeManager.IsFrozen was not bound, even
    /// when other hooks were found.
    /// </summary>
    public static bool Present { get { Init(); return isFrozen != null; } }

    public static bool IsPlayerFrozen(int playerId)
    {
        Init();
        return isPlayerFrozen != null && isPlayerFrozen(playerId);
    }

    public static bool IsFrozen(GameObject go)
    {
        Init();
        return go != null && isFrozen != null && isFrozen(go);
    }

    // False when the mod isn't loaded.
    public static bool IsTemporarilyIced(StickyRoundedRectangle platform)
    {
        Init();
        return platform != null && isTemporarilyIced != null && isTemporarilyIced(platform);
    }

    public static bool IsIceMade(StickyRoundedRectangle platform)
    {
        Init();
        return platform != null && isIceMade != null && isIceMade(platform);
    }

    // Freeze Ray's ice-cube ray. False when the mod isn't loaded or nothing
    // is on the line.
    public static bool FindIceCube(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
        out BoplFixedMath.Fix dist, out Vec2 normal)
    {
        Init();
        // The out parameters must be assigned before any return, hence the zeroed distance and
        // normal on the missing-hook path.
        if (iceCubeRay == null) { dist = BoplFixedMath.Fix.Zero; normal = Vec2.zero; return false; }
        return iceCubeRay(origin, dir, limit, out dist, out normal);
    }

    // Same hit, plus the struck cube's layer count when that entry point is
    // there (falls back to 1 layer on a hit).
    public static bool FindIceCube(Vec2 origin, Vec2 dir, BoplFixedMath.Fix limit,
        out BoplFixedMath.Fix dist, out Vec2 normal, out int layers)
    {
        Init();
        if (iceCubeLayersRay != null)
            return iceCubeLayersRay(origin, dir, limit, out dist, out normal, out layers);
        // Without the layered hook, a hit from the plain ray counts as one layer and a miss as
        // zero.
        var ok = FindIceCube(origin, dir, limit, out dist, out normal);
        layers = ok ? 1 : 0;
        return ok;
    }

    // Ice layers on this object. 0 = nothing frozen there.
    public static int IceLayers(GameObject go)
    {
        Init();
        if (go == null) return 0;
        // Prefers the exact layer count, then a yes/no ice check worth one layer.
        if (iceLayers != null) return iceLayers(go);
        if (isIce != null) return isIce(go) ? 1 : 0;
        // Last resort: st may be null, which IsTemporarilyIced and IsIceMade both answer with
        // false, so any single frozen, temporarily iced or ice-made check yields one layer.
        var st = go.GetComponent<StickyRoundedRectangle>();
        return IsFrozen(go) || IsTemporarilyIced(st) || IsIceMade(st) ? 1 : 0;
    }

    // ── reflection bootstrap ─────────────────────────────────────────────

    public static Type FindType(string shortName)
    {
        return AccessTools.TypeByName(Ns + shortName);
    }

    private static void Init()
    {
        if (ready) return;
        // Set before the lookups run, so Init makes only one attempt; a failed or partial lookup
        // is never retried.
        ready = true;
        try
        {
            var fm = FindType("FreezeManager");
            if (fm != null)
            {
                var mp = AccessTools.Method(fm, "IsPlayerFrozen", new[] { typeof(int) });
                var mf = AccessTools.Method(fm, "IsFrozen", new[] { typeof(GameObject) });
                if (mp != null) isPlayerFrozen = (Func<int, bool>)Delegate.CreateDelegate(typeof(Func<int, bool>), mp);
                if (mf != null) isFrozen = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), mf);
            }

            var ice = FindType("Combos.IcePlatforms");
            // Each target type is checked on its own, so a missing type leaves only its own
            // delegates null.
            var it = ice != null ? AccessTools.Method(ice, "IsTemporarilyIced", new[] { typeof(StickyRoundedRectangle) }) : null;
            if (it != null) isTemporarilyIced = (Func<StickyRoundedRectangle, bool>)Delegate.CreateDelegate(typeof(Func<StickyRoundedRectangle, bool>), it);

            var boulders = FindType("Combos.IceBoulders");
            var ob = boulders != null ? AccessTools.Method(boulders, "IsOurs", new[] { typeof(StickyRoundedRectangle) }) : null;
            if (ob != null) isIceMade = (Func<StickyRoundedRectangle, bool>)Delegate.CreateDelegate(typeof(Func<StickyRoundedRectangle, bool>), ob);

            var ray = FindType("Combos.RayBounce");
            // Found by name only; the IceCubeRay delegate type then fixes the signature the method
            // must have.
            var fc = ray != null ? AccessTools.Method(ray, "FirstIceCube") : null;
            if (fc != null) iceCubeRay = (IceCubeRay)Delegate.CreateDelegate(typeof(IceCubeRay), fc);
            var fcl = ray != null ? AccessTools.Method(ray, "FirstIceCubeLayers") : null;
            if (fcl != null) iceCubeLayersRay = (IceCubeLayersRay)Delegate.CreateDelegate(typeof(IceCubeLayersRay), fcl);
            var il = ray != null ? AccessTools.Method(ray, "IceLayers", new[] { typeof(GameObject) }) : null;
            if (il != null) iceLayers = (Func<GameObject, int>)Delegate.CreateDelegate(typeof(Func<GameObject, int>), il);
            var ii = ray != null ? AccessTools.Method(ray, "IsIce", new[] { typeof(GameObject) }) : null;
            if (ii != null) isIce = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), ii);
        }
        catch (Exception e)
        {
            // Any reflection error ends up here and is only logged; delegates bound before it stay
            // usable and the rest remain null.
            Plugin.Log.LogWarning("Freeze Ray baglantisi kurulamadi: " + e.Message);
        }
    }
}
