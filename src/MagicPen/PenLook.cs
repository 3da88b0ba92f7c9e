/*
 * Builds and animates the visuals and looping sounds for one magic-pen session: a pen sprite with
 * an ink-level window that follows a smoothed cursor, an eraser and its ring while erasing, a
 * tether from the slime body to the cursor, a hover carpet and a row of colored ink orbs above the
 * body. Create sets the session before Build makes every renderer and runs Update once. Each frame
 * Update reads the session, and LateUpdate swaps the slime's sprite for a time-stop cast frame
 * while hovering and restores it otherwise. End either destroys the object at once or starts a
 * 0.25 s fade. OnColor, OnEraser, OnRefund and Sputter are event hooks that spawn one-off effects.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// Order 1000 runs this component after lower-ordered scripts in a frame, so the sprite written in
/// LateUpdate comes after their writes.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class PenLook : MonoBehaviour
{
    /// <summary>
    /// Base world scale of the pen; the eraser uses half of it.
    /// </summary>
    private const float PenScale = 4f;

    private PenManager.Session s;
    private SpriteRenderer[] orbs, glows, symbols;
    private SpriteRenderer ring, pen, ink, meniscus, glass, infinity, tip, eraser, eraseRing, carpet;
    private LineRenderer tether;
    private Transform orbRoot;
    private float endT = -1f; // < 0: kalem dönüyor, >= 0: kaybolma oynuyor
    /// <summary>
    /// Accumulated blink cycles; only the fractional part decides whether the blink is on or off.
    /// </summary>
    private float blinkPhase;

    /// <summary>
    /// Static, so it holds whatever the last updated instance computed: 1 when not blinking,
    /// otherwise 1 or 0.15.
    /// </summary>
    internal static float DebugBlink = 1f;
    /// <summary>
    /// An index in this array is an orb slot, and s.Tanks is indexed by the same Ink values cast to
    /// int.
    /// </summary>
    private static readonly Ink[] Order = { Ink.Blue, Ink.Green, Ink.Red, Ink.Purple };

    /// <summary>
    /// Create is what sets s before Build; Build's direct Update call would destroy the object if s
    /// were null.
    /// </summary>
    public static PenLook Create(PenManager.Session s)
    {
        var go = new GameObject("MitarelMod_MagicPenLook");
        var l = go.AddComponent<PenLook>();
        l.s = s;
        l.Build();
        return l;
    }

    /// <summary>
    /// Uses fx, so Build assigns fx before its first call here.
    /// </summary>
    private SpriteRenderer Make(Transform parent, Sprite sprite, int order)
    {
        var go = new GameObject("MitarelMod_PenPart");
        go.transform.SetParent(parent, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = sprite;
        r.sharedMaterial = IceArt.DefaultSpriteMaterial;
        r.sortingLayerID = fx;
        r.sortingOrder = order;
        return r;
    }

    private int fx;

    /// <summary>
    /// Sorting orders layer the parts back to front: carpet 30, tether 58, glows 60, orbs 61,
    /// symbols 62, ring 63, erase ring 65, pen and eraser 66, ink 67, gloss 68, glass 69, infinity
    /// 70, tip 71.
    /// </summary>
    private void Build()
    {
        fx = PenFx.Layer;
        orbRoot = new GameObject("MitarelMod_PenOrbs").transform;
        orbRoot.SetParent(transform, false);
        orbs = new SpriteRenderer[Order.Length];
        glows = new SpriteRenderer[Order.Length];
        symbols = new SpriteRenderer[Order.Length];
        for (var i = 0; i < Order.Length; i++)
        {
            glows[i] = Make(orbRoot, IceArt.Glow, 60);
            orbs[i] = Make(orbRoot, PenArt.Disc, 61);
            symbols[i] = Make(orbs[i].transform, PenArt.Symbol(Order[i]), 62);
            // Symbols are children of their orb, so they inherit its scale and 0.62 is relative to
            // the orb.
            symbols[i].transform.localScale = Vector3.one * 0.62f;
        }
        ring = Make(orbRoot, PenArt.Ring, 63);
        pen = Make(transform, PenArt.LuxuryPen, 66);
        ink = Make(pen.transform, PenArt.InkBar, 67);
        // The ink bar's base sits at local y 0.3; PenWindow scales its height and puts the
        // meniscus at 0.3 plus that height.
        ink.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        meniscus = Make(pen.transform, PenArt.Gloss, 68);
        glass = Make(pen.transform, PenArt.PenGlass, 69);
        infinity = Make(pen.transform, PenArt.Infinity, 70);
        // This local point is also where OnRefund sends drops for the current color.
        infinity.transform.localPosition = new Vector3(0f, 0.496f, 0f);
        infinity.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        infinity.transform.localScale = Vector3.one * 0.11f;
        tip = Make(transform, IceArt.Glow, 71);
        eraser = Make(transform, PenArt.Eraser, 66);
        eraser.enabled = false;
        eraseRing = Make(transform, PenArt.Ring, 65);
        eraseRing.enabled = false;
        carpet = Make(transform, PenArt.Carpet, 30);
        // The carpet starts transparent; Carpet fades it in.
        carpet.color = Color.clear;

        tether = new GameObject("MitarelMod_PenTether").AddComponent<LineRenderer>();
        tether.transform.SetParent(transform, false);
        tether.sharedMaterial = IceArt.DefaultSpriteMaterial;
        // World space because both endpoints are set from world positions in every Update.
        tether.useWorldSpace = true;
        tether.positionCount = 2;
        tether.sortingLayerID = fx;
        tether.sortingOrder = 58;
        tether.numCapVertices = 2;

        // Starting both at the real cursor keeps the first frame from lerping in from the origin
        // or counting as movement.
        cursor = lastCursor = (Vector2)s.Cursor;
        shownColor = oldColor = s.Color;
        // Starting at the current fill keeps the window from animating down from the field default
        // of 1.
        level = Mathf.Clamp01((float)(s.Tank / PenTuning.TankOf(s.Color)));
        slimeRen = s.Slime != null ? s.Slime.GetPlayerSprite() : null;
        // Both sources stay silent until Update ramps their volume up from zero; OnDestroy
        // destroys them.
        scribble = PenSounds.StartScribble();
        rub = PenSounds.StartRub();

        HideIndicators();
        // Running Update now places every part before the first render.
        Update();
    }

    /// <summary>
    /// Filled once in Build and never shrunk; destroyed entries are skipped wherever the list is
    /// used.
    /// </summary>
    private readonly List<SpriteRenderer> hidden = new List<SpriteRenderer>();

    /// <summary>
    /// Collects renderers from inactive children as well and skips duplicates; disabling them
    /// happens in LateUpdate.
    /// </summary>
    private void HideIndicators()
    {
        var indicators = s.Slime != null ? s.Slime.AbilityReadyIndicators : null;
        if (indicators == null) return;
        foreach (var i in indicators)
        {
            if (i == null) continue;
            foreach (var r in i.GetComponentsInChildren<SpriteRenderer>(true))
                if (r != null && !hidden.Contains(r)) hidden.Add(r);
        }
    }

    /// <summary>
    /// False when nothing was collected, so an empty list never reports the indicators as hidden.
    /// </summary>
    internal bool IndicatorsHidden => hidden.Count > 0 && hidden.TrueForAll(r => r == null || !r.enabled);

    internal float DebugLevel => level;

    internal bool DebugPosed => lastOverride != null && slimeRen != null;

    // ------------------------------------------------------------------

    private SpriteRenderer slimeRen;
    private Sprite animSprite;    // şu anki animasyonun sprite'ı
    private Sprite lastOverride;  // bizim sprite'ımız bu: başkası değiştirdiyse geri dönmeyiz

    /// <summary>
    /// After End starts the fade, only the sprite is restored and indicators are no longer
    /// re-hidden. Otherwise they are disabled again every frame, so a re-enable elsewhere lasts at
    /// most until this runs.
    /// </summary>
    private void LateUpdate()
    {
        if (endT >= 0f) { Unpose(); return; }

        foreach (var r in hidden) if (r != null) r.enabled = false;

        if (s != null && s.Hovering && s.Slime != null && !s.Slime.IsDestroyed)
            Pose(FrameAt("loop", t));
        else
            Unpose();
    }

    /// <summary>
    /// If the sprite differs from the one written last, the animation has written a new one, which
    /// is saved for restoring. Example: the animation sets A, so A is saved and F1 written; next
    /// frame it writes B, which differs from F1, so B is saved.
    /// </summary>
    private void Pose(Sprite frame)
    {
        // With no cast frames found, frame is null and the slime keeps its own sprite.
        if (slimeRen == null || frame == null) return;
        if (slimeRen.sprite != lastOverride || animSprite == null)
            animSprite = slimeRen.sprite;   // gerçek animasyonun bu nesneye yazdığı
        slimeRen.sprite = frame;
        lastOverride = frame;
    }

    private void Unpose()
    {
        // Restores only while our frame is still on the renderer, so a sprite set by other code is
        // left alone.
        if (slimeRen != null && lastOverride != null && slimeRen.sprite == lastOverride && animSprite != null)
            slimeRen.sprite = animSprite;
        lastOverride = null;
    }

    /// <summary>
    /// Shared by every instance and built once; after a failed scan it stays empty and the scan is
    /// never retried.
    /// </summary>
    private static Dictionary<string, SpriteFrame[]> castFrames;

    /// <summary>
    /// Scans ability icons for a CastSpell whose private spell field holds a TimeStop object, then
    /// caches that component's non-empty animations by name.
    /// </summary>
    private static SpriteFrame[] CastAnim(string name)
    {
        if (castFrames == null)
        {
            castFrames = new Dictionary<string, SpriteFrame[]>();
            try
            {
                foreach (var ns in SteamManager.instance.abilityIcons.sprites)
                {
                    var cast = ns.associatedGameObject != null ? ns.associatedGameObject.GetComponent<CastSpell>() : null;
                    if (cast == null) continue;

                    var spell = Traverse.Create(cast).Field("spell").GetValue<GameObject>();
                    if (spell == null || spell.GetComponent<TimeStop>() == null) continue;

                    var data = Traverse.Create(cast).Field("animData").GetValue<AnimationData>();
                    if (data == null || data.animations == null) continue;

                    foreach (Animation a in data.animations)
                        if (a.animation != null && a.animation.Length > 0) castFrames[a.name] = a.animation;
                    // Only the first match is used.
                    break;
                }
            }
            catch (Exception e)
            {
                // On an exception the cache keeps whatever was added before it.
                Plugin.Log.LogDebug("Kalem: zaman durdurma kareleri bulunamadi: " + e.Message);
            }
        }
        return castFrames.TryGetValue(name, out var frames) ? frames : null;
    }

    /// <summary>
    /// Durations are frame counts at 60 fps with a minimum of 1. Example: durations 3, -6 and 0
    /// give 0.05, 0.1 and 0.0167 s, 0.1667 s in all; time 0.2 wraps to 0.0333, which ends inside
    /// the first frame.
    /// </summary>
    private static Sprite FrameAt(string anim, float time)
    {
        var frames = CastAnim(anim);
        if (frames == null || frames.Length == 0) return null;

        // 60 fps'de süre = |değer| / 60 sn.
        float total = 0f;
        foreach (var f in frames) total += Mathf.Max(1, Mathf.Abs(f.frameDuration)) / 60f;
        time = Mathf.Repeat(time, Mathf.Max(0.01f, total));

        foreach (var f in frames)
        {
            time -= Mathf.Max(1, Mathf.Abs(f.frameDuration)) / 60f;
            if (time < 0f) return f.sprite;
        }
        // Reached only when float rounding leaves time at or above zero after the last frame.
        return frames[frames.Length - 1].sprite;
    }

    /// <summary>
    /// Undoes Build's side effects: the sprite override, the two sound objects and the hidden
    /// indicators.
    /// </summary>
    private void OnDestroy()
    {
        Unpose();
        if (scribble != null) Destroy(scribble.gameObject);
        if (rub != null) Destroy(rub.gameObject);
        foreach (var r in hidden) if (r != null) r.enabled = true;
    }

    private Ink shownColor;
    private Ink oldColor;
    /// <summary>
    /// Runs from 1 to 0 over 0.35 s; PenWindow drains oldColor in the first half and fills
    /// shownColor in the second.
    /// </summary>
    private float swapT;

    public void OnColor()
    {
        colorPop = 1f;
        // oldColor comes from the shown color, so a swap started mid-swap drains from the newer
        // color.
        oldColor = shownColor;
        shownColor = s.Color;
        swapT = 1f;
        var puff = Debris.Spawn(PenArt.Ring, (Vector2)s.Cursor, 0.5f, PenArt.InkLine(s.Color), fx, 69);
        puff.Growth = 4f;
        puff.MaxLife = 0.25f;
    }

    /// <summary>
    /// Converts the fixed-point position to a Unity vector.
    /// </summary>
    public void Sputter(Vec2 at, bool overBopl) => PenFx.Sputter((Vector2)at, overBopl, s.Color);

    public void OnRefund(Vector2 at, Fix amount, Ink color)
    {
        // this == null is Unity's destroyed-object check; refunds after destruction are ignored.
        if (this == null || pen == null) return;
        var target = color == s.Color
            ? (Vector2)pen.transform.TransformPoint(new Vector3(0f, 0.496f, 0f))
            : (Vector2)orbs[Array.IndexOf(Order, color)].transform.position;
        var ink = PenArt.Main(color);
        // Example: amount 2 gives round(3) = 3 drops; amount 0.1 rounds to 0 and is raised to 1;
        // larger amounts cap at 4.
        int adet = Mathf.Clamp(Mathf.RoundToInt((float)amount * 1.5f), 1, 4);

        for (var i = 0; i < adet; i++)
        {
            var from = at + VisualRandom.InsideUnitCircle() * 0.4f;
            var d = Debris.Spawn(IceArt.Drop, from, VisualRandom.Range(0.12f, 0.2f),
                new Color(ink.r, ink.g, ink.b, 0.95f), fx, 72);
            // Speed is distance over 0.32 s, the same as MaxLife.
            d.Velocity = (target - from) / 0.32f;
            d.MaxLife = 0.32f;
            d.FadeStart = 0.8f;
            d.Stretch = true;
        }
        PenSounds.Refund();
    }

    public void End(bool alive)
    {
        if (this == null) return;
        // A session that is not alive removes the visuals at once, with no fade.
        if (!alive) { Destroy(gameObject); return; }

        // endT at 0 starts the fade that Update runs and finishes by destroying the object.
        endT = 0f;
        Unpose();
        foreach (var r in hidden) if (r != null) r.enabled = true;
        var puff = Debris.Spawn(IceArt.Glow, cursor, 1.2f, new Color(1f, 1f, 1f, 0.5f), fx, 69);
        puff.Growth = 2f;
        puff.MaxLife = 0.25f;
    }

    public void OnEraser(bool on)
    {
        eraserPop = 1f;
        // Pink puff when the eraser turns on, white when it turns off.
        var puff = Debris.Spawn(IceArt.Glow, cursor, 1f, on ? new Color(1f, 0.75f, 0.82f, 0.6f) : new Color(1f, 1f, 1f, 0.5f),
            fx, 69);
        puff.Growth = 2.5f;
        puff.MaxLife = 0.2f;
        PenSounds.Color(s.Color);
    }

    /// <summary>
    /// colorPop decays at 4 per second (0.25 s), eraserPop at 5 per second, and press moves at 8
    /// per second.
    /// </summary>
    private float colorPop;
    private float press;
    private float eraserPop;
    private Vector2 cursor, lastCursor;
    private float t, bubbleT, carpetA, dripT, scribbleVol, rubVol;
    private AudioSource scribble, rub;

    private void Update()
    {
        // Destroys the visuals when the session or its slime is gone.
        if (s == null || s.Slime == null || s.Slime.IsDestroyed)
        {
            Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        t += dt;
        colorPop = Mathf.Max(0f, colorPop - dt * 4f);
        eraserPop = Mathf.Max(0f, eraserPop - dt * 5f);
        swapT = Mathf.Max(0f, swapT - dt / 0.35f);

        float fade = 1f;
        if (endT >= 0f)
        {
            endT += dt;
            // The fade goes from 1 to 0 over 0.25 s; for example, endT 0.1 gives 0.6.
            fade = 1f - endT / 0.25f;
            if (fade <= 0f) { Destroy(gameObject); return; }
        }

        // Below 3 this value starts the blink, which speeds up as it falls; an infinite session
        // never blinks.
        float time = (float)(PenTuning.SessionTime - s.Time);
        float blinkAlpha = 1f;
        if (endT < 0f && time < 3f && !s.Infinite)
        {
            // Rate goes from 3 cycles per second at 3 up to 12 at 0; for example, 1.5 gives 7.5.
            // Each cycle is 55% at alpha 1 and the rest at 0.15.
            blinkPhase += dt * Mathf.Lerp(3f, 12f, 1f - Mathf.Clamp01(time / 3f));
            blinkAlpha = Mathf.Repeat(blinkPhase, 1f) < 0.55f ? 1f : 0.15f;
        }
        DebugBlink = blinkAlpha;

        Vector2 body = s.Slime.transform.position;
        Player pl = PlayerHandler.Get()?.GetPlayer(s.PlayerId);
        // The player's scale is floored at 0.6; it is 1 when no player is found.
        float scale = pl != null ? Mathf.Max(0.6f, (float)pl.Scale) : 1f;
        Color line = PenArt.InkLine(s.Color);

        Vector2 gercek = (Vector2)s.Cursor;
        // Frame-rate independent smoothing: at 60 fps, 1 - e^(-40/60) ≈ 0.49 of the gap closes
        // each frame.
        cursor = Vector2.Lerp(cursor, gercek, 1f - Mathf.Exp(-dt * 40f));
        // Compares the raw cursor, not the smoothed one; a squared step of 0.0001 is a 0.01-unit
        // move.
        bool moved = (gercek - lastCursor).sqrMagnitude > 0.0001f;
        lastCursor = gercek;

        press = Mathf.MoveTowards(press, s.Drawing && !s.Blocked ? 1f : 0f, dt * 8f);

        float wiggle = s.Drawing && moved ? Mathf.Sin(t * 38f) * 3f : 0f;

        pen.transform.position = cursor;
        // Rest tilt -32°, up to 8° more when pressed, plus a ±3° wiggle only while drawing and
        // moving.
        pen.transform.rotation = Quaternion.Euler(0f, 0f, -32f + press * 8f + wiggle);
        // Pressing shrinks the pen by 0.2 and a color change swells it by up to 0.35, all scaled
        // by fade.
        pen.transform.localScale = Vector3.one * (PenScale - press * 0.2f + colorPop * 0.35f) * fade;
        pen.color = new Color(1f, 1f, 1f, fade * blinkAlpha);

        PenWindow(dt, fade * blinkAlpha);

        tip.transform.position = cursor;
        tip.transform.localScale = Vector3.one * (s.Drawing ? 0.55f : 0.35f) * fade;
        var tipCol = s.Blocked ? new Color(0.6f, 0.6f, 0.6f) : PenArt.Main(s.Color);
        tip.color = new Color(tipCol.r, tipCol.g, tipCol.b, (s.Drawing ? 0.85f : 0.45f) * fade * blinkAlpha);

        bool er = s.Erasing;
        infinity.enabled = !er && s.Infinite;
        // Erasing hides every pen part and shows the eraser and its ring instead; infinity shows
        // only when not erasing.
        pen.enabled = ink.enabled = meniscus.enabled = glass.enabled = tip.enabled = !er;
        eraser.enabled = eraseRing.enabled = er;
        if (er)
        {
            float nudge = s.Rubbing || moved ? Mathf.Sin(t * 30f) * 9f : 0f;
            // The sideways jitter runs only while rubbing; the tilt nudge also runs while the
            // cursor moves.
            eraser.transform.position = cursor + new Vector2(Mathf.Sin(t * 30f) * (s.Rubbing ? 0.06f : 0f), 0f);
            eraser.transform.rotation = Quaternion.Euler(0f, 0f, -28f + nudge);
            eraser.transform.localScale = Vector3.one * (PenScale * 0.5f + eraserPop * 0.4f) * fade;
            eraser.color = new Color(1f, 1f, 1f, fade);
            // The ring's scale is twice EraserRadius, and it pulses 6% while rubbing.
            float r = (float)PenTuning.EraserRadius * 2f;
            eraseRing.transform.position = cursor;
            eraseRing.transform.localScale = Vector3.one * r * (1f + (s.Rubbing ? 0.06f * Mathf.Sin(t * 25f) : 0f));
            eraseRing.color = new Color(1f, 0.7f, 0.8f, (s.Rubbing ? 0.5f : 0.3f) * fade);
        }

        float wantRub = endT < 0f && er && s.Rubbing ? 0.5f : 0f;
        // Rub targets 0.5, rising at 8 per second and falling at 4; scribble targets 0.38, rising
        // at 6 and falling at 3. Both targets are 0 during the fade.
        rubVol = Mathf.MoveTowards(rubVol, wantRub, dt * (wantRub > rubVol ? 8f : 4f));
        PenSounds.SetVolume(rub, rubVol);
        float wantScribble = endT < 0f && s.Drawing && !s.Blocked && moved ? 0.38f : 0f;
        scribbleVol = Mathf.MoveTowards(scribbleVol, wantScribble, dt * (wantScribble > scribbleVol ? 6f : 3f));
        PenSounds.SetVolume(scribble, scribbleVol);

        // The line tapers from body to cursor in width and alpha.
        tether.SetPosition(0, body);
        tether.SetPosition(1, cursor);
        tether.startWidth = 0.06f * fade;
        tether.endWidth = 0.03f * fade;
        tether.startColor = new Color(line.r, line.g, line.b, 0.28f * fade);
        tether.endColor = new Color(line.r, line.g, line.b, 0.08f * fade);

        Carpet(dt, body, fade);
        Orbs(dt, body, scale, fade);
    }

    private float level = 1f;

    private void PenWindow(float dt, float fade)
    {
        // An infinite pen reads as full; otherwise the target is the tank's share of its color's
        // capacity.
        float target = s.Infinite ? 1f : Mathf.Clamp01((float)(s.Tank / PenTuning.TankOf(s.Color)));

        // Rises at 1.6 per second and falls at 2.5.
        level = Mathf.MoveTowards(level, target, dt * (target > level ? 1.6f : 2.5f));
        // Example: swapT 0.75 gives roll 0.5 of the old color, and swapT 0.25 gives roll 0.5 of
        // the new one.
        float roll = swapT > 0.5f ? (swapT - 0.5f) * 2f : 1f - swapT * 2f;
        Ink show = swapT > 0.5f ? oldColor : shownColor;
        float k = Mathf.Clamp01(level * (swapT > 0f ? roll : 1f));

        Color c = PenArt.Main(show);
        // Under 20% fill, the ink flashes toward white for half of each 16 rad/s cycle.
        if (!s.Infinite && level < 0.2f && Mathf.Sin(t * 16f) > 0f) c = Color.Lerp(c, Color.white, 0.55f);

        if (s.Infinite)
            c = Color.Lerp(c, PenArt.Hot(show), 0.35f + 0.35f * Mathf.Sin(t * 6f));

        // Maximum height is about 0.392 in pen space, so a full bar reaches local y 0.692.
        float height = 0.39199996f * k;
        ink.transform.localScale = new Vector3(0.66f, Mathf.Max(0.0001f, height), 1f);
        // The ink is hidden when k is tiny, so a near-zero scale does not leave a sliver.
        ink.color = new Color(c.r, c.g, c.b, k > 0.002f ? fade : 0f);

        meniscus.transform.localPosition = new Vector3(0f, 0.3f + height, 0f);
        meniscus.transform.localScale = new Vector3(0.15675001f, 0.045f, 1f);
        var glare = PenArt.Light(show);
        meniscus.color = new Color(glare.r, glare.g, glare.b, k > 0.02f ? 0.85f * fade : 0f);

        glass.color = new Color(1f, 1f, 1f, fade);
        infinity.color = new Color(1f, 0.95f, 0.85f, (0.75f + 0.25f * Mathf.Sin(t * 7f)) * fade);

        bubbleT -= dt;
        // Bubbles need k above 0.1, no fade and no eraser, and come every 0.12–0.3 s.
        if (bubbleT <= 0f && k > 0.1f && endT < 0f && !s.Erasing)
        {
            bubbleT = VisualRandom.Range(0.12f, 0.3f);
            // Spawns between 10% and 90% of the current ink height, above the bar's 0.3 base.
            float start = 0.3f + VisualRandom.Range(0.1f, 0.8f) * height;
            var across = VisualRandom.Range(-0.6f, 0.6f);
            var dot = Debris.Spawn(IceArt.Dot, (Vector2)pen.transform.TransformPoint(new Vector3(across * 0.0825f, start, 0f)),
                VisualRandom.Range(0.04f, 0.07f), new Color(1f, 1f, 1f, 0.75f), fx, 68);
            // Bubbles rise along the pen's own up axis, so they follow its tilt.
            dot.Velocity = (Vector2)pen.transform.up * 0.6f;
            dot.MaxLife = 0.35f;
            dot.FadeStart = 0.5f;
        }
    }

    private void Carpet(float dt, Vector2 body, float fade)
    {
        bool want = s.Hovering && endT < 0f;
        // Fades in at 5 per second and out at 7; at 0 the carpet is cleared and drips stop.
        carpetA = Mathf.MoveTowards(carpetA, want ? 1f : 0f, dt * (want ? 5f : 7f));
        if (carpetA <= 0f) { carpet.color = Color.clear; return; }

        // 0.76 is the fallback radius when the slime has no physics.
        float r = s.Slime.playerPhysics != null ? (float)s.Slime.playerPhysics.radius : 0.76f;
        // Eased growth; for example, carpetA 0.5 gives sin(π/4) ≈ 0.71 of full size.
        float rise = carpetA < 1f ? Mathf.Sin(carpetA * Mathf.PI * 0.5f) : 1f;
        carpet.transform.position = body + new Vector2(0f, -r * 1.05f + Mathf.Sin(t * 2.6f) * 0.06f);
        carpet.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.7f) * 4f);
        carpet.transform.localScale = new Vector3(r * 3.4f * rise, r * 3.4f * rise * (1f + 0.07f * Mathf.Sin(t * 4.3f)), 1f);
        carpet.color = new Color(1f, 1f, 1f, carpetA * fade);

        // The timer counts down even when not hovering, so a drip can spawn on the first hovering
        // frame.
        dripT -= dt;
        if (want && dripT <= 0f)
        {
            dripT = VisualRandom.Range(0.15f, 0.35f);
            var from = body + new Vector2(VisualRandom.Range(-1.4f, 1.4f) * r, -r * 1.2f);
            var star = Debris.Spawn(PenArt.Star, from, VisualRandom.Range(0.15f, 0.25f),
                PenArt.Light(s.Color), fx, 31);
            star.Velocity = Vector2.down * VisualRandom.Range(0.5f, 1.2f);
            star.MaxLife = 0.6f;
            star.FadeStart = 0.4f;
            PenFx.Drip(from, s.Color, 0.6f);
        }
    }

    private void Orbs(float dt, Vector2 body, float scale, float fade)
    {
        // Example: scale 1 puts the orbs 2.8 units above the body.
        orbRoot.position = body + Vector2.up * (2.4f * scale + 0.4f);

        // Low below 25% of the chosen tank, never when infinite; the chosen orb then flashes
        // white.
        bool low = (s.Infinite ? 1f : Mathf.Clamp01((float)(s.Tank / PenTuning.TankOf(s.Color)))) < 0.25f;
        bool blink = low && Mathf.Sin(t * 18f) > 0f;
        float timeLeft = (float)(PenTuning.SessionTime - s.Time);
        bool endSoon = timeLeft < 2f && !s.Infinite;
        // In the last 2 units of time, every orb's alpha pulses between 0.55 and 1.
        float endBlink = endSoon ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * 10f)) : 1f;

        for (var i = 0; i < Order.Length; i++)
        {
            bool chosen = Order[i] == s.Color;
            float want = chosen ? 1.3f + colorPop * 0.35f : 0.8f;

            var orb = orbs[i].transform;
            // The four slots are centered: x = -2.025, -0.675, 0.675 and 2.025; the chosen orb is
            // raised 0.25 and bobs.
            orb.localPosition = new Vector3((i - (Order.Length - 1) * 0.5f) * 1.35f,
                chosen ? 0.25f + Mathf.Sin(t * 5f) * 0.07f : 0f, 0f);
            // Size is smoothed from the current scale; because an empty orb's scale is shrunk
            // after this, it settles smaller than want.
            float size = orb.localScale.x <= 0f ? want : Mathf.Lerp(orb.localScale.x, want * fade, 1f - Mathf.Exp(-dt * 18f));
            orb.localScale = Vector3.one * size;

            Color ink = PenArt.Main(Order[i]);
            if (chosen && blink) ink = Color.white;
            // Empty means that color's own tank is at zero or below; it turns grey, shrinks and
            // dims.
            bool out_ = !s.Infinite && s.Tanks[(int)Order[i]] <= Fix.Zero;
            if (out_) { ink = new Color(0.45f, 0.45f, 0.5f); orb.localScale *= 0.85f; }

            float o = fade * endBlink;
            // Unchosen orbs are darkened to 55%.
            orbs[i].color = chosen ? new Color(ink.r, ink.g, ink.b, o)
                : new Color(ink.r * 0.55f, ink.g * 0.55f, ink.b * 0.55f, (out_ ? 0.5f : 0.85f) * o);
            symbols[i].color = new Color(1f, 1f, 1f, (out_ ? 0.25f : chosen ? 0.95f : 0.55f) * o);

            glows[i].transform.localPosition = orb.localPosition;
            glows[i].transform.localScale = Vector3.one * size * (chosen ? 2.3f : 1.4f);
            glows[i].color = new Color(ink.r, ink.g, ink.b, (chosen ? 0.5f : 0.12f) * o);

            if (chosen)
            {
                // The single ring follows the chosen orb and spins at 120° per second.
                ring.transform.localPosition = orb.localPosition;
                ring.transform.localScale = Vector3.one * size * 1.35f;
                ring.transform.rotation = Quaternion.Euler(0f, 0f, t * 120f);
                ring.color = new Color(1f, 1f, 1f, 0.8f * o);
            }
        }
    }
}
