using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// What the victim's ink says, drawn letter by letter as a fast calligraphic autograph
/// above its head: a stroke loops round, runs on in cursive and returns in a swash, then
/// the whole signature fades. The pen itself is the cursor.
///
/// It follows the victim locally, so it needs nothing networked.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class SignLook : MonoBehaviour
{
    private PenManager.Sign sign;

    // The player's own sprite tinted in ink, a glow behind it, then the autograph above them.
    // The calligraphy's stroke WIDTH is fixed; only its length grows as the letters complete.
    private SpriteRenderer paint;
    private SpriteRenderer nib, gleam;
    private LineRenderer autograph, underline;

    // Only present while the victim lives. A victim that has gone (dead, or switched away) leaves
    // them null, so everything that reads them has to ask first.
    private SlimeController slime;
    private SpriteRenderer source;

    /// <summary>
    /// Unit-space points for the current signer, rebuilt only by Restart; the head position and
    /// Scale are applied each frame.
    /// </summary>
    private readonly List<Vector3> path = new List<Vector3>();
    /// <summary>
    /// Reused each frame for the world-space points, so drawing allocates no new list.
    /// </summary>
    private readonly List<Vector3> tmp = new List<Vector3>();

    private float t;
    private float dripT;

    // Resigning starts writing again from the start: the bond is new, and the look should say so.
    private float writeStart;
    private float endT = -1f; // >= 0 once the Sign is spent - fades out, then the object goes
    private Ink color;

    private const float WriteTime = 0.55f;
    private const float HoldTime = 1.1f;
    private const float FadeTime = 0.5f;
    private const float Scale = 1.25f; // how big the signature is relative to the slime

    public static SignLook Create(PenManager.Sign sign)
    {
        // Build runs at once, so creating a look already plays the first write, sound and splash.
        SignLook look = new GameObject("MitarelMod_InkSignature").AddComponent<SignLook>();
        look.sign = sign;
        look.Build();
        return look;
    }

    private void Build()
    {
        int layer = PenFx.Layer;

        // The player's own sprite, copied and tinted in ink.
        paint = new GameObject("MitarelMod_SignPaint").AddComponent<SpriteRenderer>();
        paint.transform.SetParent(transform, false);
        paint.sharedMaterial = IceArt.DefaultSpriteMaterial;

        // The light behind it.
        gleam = new GameObject("MitarelMod_SignGleam").AddComponent<SpriteRenderer>();
        gleam.transform.SetParent(transform, false);
        gleam.sprite = IceArt.Glow;
        gleam.sharedMaterial = IceArt.DefaultSpriteMaterial;
        gleam.sortingLayerID = layer;
        gleam.sortingOrder = 53;

        autograph = AutographLine("MitarelMod_SignInk", layer, 55);
        underline = AutographLine("MitarelMod_SignFlourish", layer, 55);

        // The nib writes, then lifts away.
        nib = new GameObject("MitarelMod_SignNib").AddComponent<SpriteRenderer>();
        nib.transform.SetParent(transform, false);
        nib.sprite = PenArt.Pen;
        nib.sharedMaterial = IceArt.DefaultSpriteMaterial;
        nib.sortingLayerID = layer;
        nib.sortingOrder = 56;

        Restart();
    }

    private LineRenderer AutographLine(string name, int layer, int order)
    {
        LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        line.sharedMaterial = PenArt.InkMaterial;
        line.textureMode = LineTextureMode.Tile;
        // Positions are computed in world space every frame, so where the child objects sit does
        // not matter.
        line.useWorldSpace = true;
        line.sortingLayerID = layer;
        line.sortingOrder = order;
        line.numCornerVertices = 3;
        line.numCapVertices = 3;
        line.positionCount = 0;
        return line;
    }

    /// <summary>"I sign again" - a fresh signature, written anew in the new owner's colour.</summary>
    public void Resign() => Restart();

    private void Restart()
    {
        // The colour is copied here, so a later change to the Sign's colour shows only after
        // Resign.
        color = sign.Color;
        // along restarts at zero, so the write, hold and fade of the autograph all play again.
        writeStart = t;
        BuildPath(sign.Owner);

        PenSounds.Flourish();

        Vector2? victim = Victim();
        if (victim.HasValue)
        {
            PenFx.Splash(victim.Value, color, 6, 3f);
            Debris ring = Debris.Spawn(PenArt.Ring, victim.Value, 0.7f, PenArt.Light(color),
                PenFx.Layer, 52);
            ring.Growth = 4.5f;
            ring.MaxLife = 0.28f;
        }
    }

    /// <summary>
    /// An autograph, not a block capital: an opening loop, a run of cursive arcs on a rising
    /// baseline, then a long swash back to the left. Two signers never look alike: the shape
    /// is seeded by the owner. Built once, in unit space around the head.
    /// </summary>
    private void BuildPath(int owner)
    {
        path.Clear();
        // Seeded only by the owner, so the same owner always gets the same shape, and a Resign by
        // the same owner redraws it identically.
        System.Random rng = new System.Random(owner * 7919 + 17);
        // Every call advances rng, so adding, removing or reordering calls below changes every
        // owner's signature.
        float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        float sy = R(0.28f, 0.4f);          // height of the loops above the baseline
        float slope = R(0.15f, 0.3f);       // baseline writes on an upward slope
        Vector2 start = new Vector2(-0.95f, 0.12f);

        // The opening flourish: one sweep of the hand before the word begins.
        for (int i = 0; i <= 22; i++)
        {
            // Starts at the top of the loop and runs 2.6 turns over 23 points, so the stroke
            // leaves the loop partway round.
            float u = Mathf.PI / 2f + i / 22f * Mathf.PI * 2.6f;
            // Narrower than tall: the x radius is 0.8 of the loop height.
            path.Add(start + new Vector2(Mathf.Cos(u) * sy * 0.8f, Mathf.Sin(u) * sy));
        }

        // The cursive line, left to right, never lifting off.
        int letters = rng.Next(4, 7);
        // Continues from the loop's last point so the stroke never breaks.
        float x = path[path.Count - 1].x;
        float width = 1.6f;
        for (int i = 1; i <= letters * 10; i++)
        {
            float f = i / (letters * 10f);
            float arcs = f * letters * Mathf.PI * 2f;
            float padX = f * width + Mathf.Sin(arcs) * 0.07f;
            // Each letter is one cosine period: height runs from -0.02 on the baseline up to about
            // 0.19 to 0.25 at the top, varying per point.
            float up = -0.02f + (1f - Mathf.Cos(arcs)) * 0.11f * R(0.85f, 1.15f);
            // Taller points shift right by up * slope, giving the cursive its lean.
            path.Add(new Vector2(x + padX + up * slope, up));
        }

        // The swash: one long tail off the last letter, down and left.
        Vector2 end = path[path.Count - 1];
        for (int i = 1; i <= 18; i++)
        {
            float f = i / 18f;
            // f * f starts the tail slowly off the last letter and speeds it towards x = -1.15.
            float px = Mathf.Lerp(end.x + 0.15f, -1.15f, f * f);
            // Reaches y = -0.32 by a third of the way, then holds, with a 0.05 sag in the middle.
            float py = Mathf.Lerp(end.y, -0.32f, Mathf.Min(1f, f * 3f))
                     + Mathf.Sin(f * Mathf.PI) * -0.05f;
            path.Add(new Vector2(px, py));
        }
    }

    /// <summary>The Sign is spent: the look fades out, then the object goes.</summary>
    public void End()
    {
        // A second End does nothing: no new drops and no restart of the fade.
        if (endT >= 0f)
        {
            return;
        }
        endT = 0f;

        Vector2? victim = Victim();
        if (victim.HasValue)
        {
            // The ink running off: a few fat drops away from the head.
            for (int i = 0; i < 9; i++)
            {
                Debris drop = Debris.Spawn(PenArt.Crumb,
                    victim.Value + VisualRandom.InsideUnitCircle() * 0.5f,
                    VisualRandom.Range(0.16f, 0.28f), PenArt.InkLine(color), PenFx.Layer, 46);
                // Biased upward: a random push up to 2.5 plus 1.5 up, then gravity pulls them
                // down.
                drop.Velocity = VisualRandom.InsideUnitCircle() * 2.5f + Vector2.up * 1.5f;
                drop.Gravity = 16f;
                drop.Spin = VisualRandom.Range(-400f, 400f);
                drop.MaxLife = VisualRandom.Range(0.5f, 0.8f);
                drop.FadeStart = 0.5f;
            }
            PenSounds.Unsign();
        }
    }

    /// <summary>
    /// The signed player's body, looked up again whenever the cached one is gone.
    /// </summary>
    private Vector2? Victim()
    {
        if (sign?.Player == null)
        {
            return null;
        }

        // Looked up again only when the cached body is missing or destroyed; an inactive body
        // stays cached and is reused once active again.
        if (slime == null || slime.IsDestroyed)
        {
            slime = PlayerKill.SlimeOf(sign.Player);
            source = slime != null ? slime.GetComponent<SpriteRenderer>() : null;
            if (slime != null && source == null)
            {
                // Falls back to a child renderer when the body has none of its own.
                source = slime.GetComponentInChildren<SpriteRenderer>();
            }
        }

        // Gone: dead, switched away, or not instantiated in this scene.
        if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy)
        {
            return null;
        }

        return slime.transform.position;
    }

    /// <summary>
    /// With execution order 1000 this runs after LateUpdate of scripts with a lower order, so it
    /// follows the body where they left it this frame.
    /// </summary>
    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        t += dt;

        float fade = 1f;
        if (endT >= 0f)
        {
            endT += dt;
            // The end fade lasts 0.3 s regardless of FadeTime; 0.15 s after End everything is at
            // half strength.
            fade = 1f - endT / 0.3f;
            if (fade <= 0f)
            {
                // Checked before the victim, so a spent look is destroyed even when no victim is
                // found.
                Object.Destroy(gameObject);
                return;
            }
        }

        Vector2? victim = Victim();
        bool visible = victim.HasValue && source != null && source.sprite != null;
        paint.enabled = gleam.enabled = visible;
        // t keeps running while hidden, so a victim that comes back mid-write sees the autograph
        // at its current progress; drips do not count down meanwhile.
        if (!visible)
        {
            autograph.enabled = underline.enabled = nib.enabled = false;
            return;
        }

        Color ink = PenArt.InkLine(color);
        Color lit = PenArt.Light(color);

        // ---- The player's own sprite, tinted in ink ---------
        // Read live - the slime's facing flips while he sticks to walls.
        Transform src = source.transform;
        paint.transform.SetPositionAndRotation(src.position, src.rotation);
        // This object sits at the origin with unit scale, so the copied world scale works as a
        // local scale.
        paint.transform.localScale = src.lossyScale;
        paint.sprite = source.sprite;
        paint.flipX = source.flipX;
        paint.flipY = source.flipY;
        paint.sortingLayerID = source.sortingLayerID;
        paint.sortingOrder = source.sortingOrder + 1; // its own ink, nothing else
        // Breathes between 0.4 and 0.6 alpha.
        float breath = 0.5f + 0.1f * Mathf.Sin(t * 6f);
        paint.color = new Color(ink.r, ink.g, ink.b, breath * fade);

        gleam.transform.position = victim.Value + Vector2.up * 0.25f;
        gleam.transform.localScale = Vector3.one * (2.2f + 0.2f * Mathf.Sin(t * 4f));
        gleam.color = new Color(lit.r, lit.g, lit.b, 0.18f * fade);

        // ---- The autograph, above its head ----
        float along = t - writeStart;
        float write = Mathf.Clamp01(along / WriteTime);
        // Full for 1.65 s (write plus hold), then linear to zero at 2.15 s; the tint and glow stay
        // until End.
        float alpha = fade * (along < WriteTime + HoldTime
            ? 1f : 1f - Mathf.Clamp01((along - WriteTime - HoldTime) / FadeTime));

        Vector3 c = victim.Value + Vector2.up * 1.75f;
        // At least two points, so a line shows from the first frame; e.g. 81 points at write 0.5
        // gives 41.
        int frontier = Mathf.Max(2, Mathf.RoundToInt(path.Count * write));

        tmp.Clear();
        for (int i = 0; i < frontier && i < path.Count; i++)
        {
            tmp.Add(c + path[i] * Scale);
        }

        autograph.enabled = alpha > 0.01f && tmp.Count > 1;
        if (autograph.enabled)
        {
            autograph.positionCount = tmp.Count;
            autograph.SetPositions(tmp.ToArray());
            autograph.widthMultiplier = 0.12f;
            autograph.startColor = autograph.endColor = new Color(ink.r, ink.g, ink.b, alpha);
        }

        // The flourish shadows everything already written, a touch to the right and a
        // touch below - the fake third dimension of pen art.
        underline.enabled = autograph.enabled;
        if (underline.enabled)
        {
            for (int i = 0; i < tmp.Count; i++)
            {
                // The offset is applied in place after the autograph has taken its copy, so the
                // autograph's SetPositions must stay first.
                tmp[i] += new Vector3(0.03f, -0.025f, 0f);
            }
            underline.positionCount = tmp.Count;
            underline.SetPositions(tmp.ToArray());
            underline.widthMultiplier = 0.045f;
            Color shade = PenArt.InkSketch(color);
            underline.startColor = underline.endColor = new Color(shade.r, shade.g, shade.b, alpha * 0.7f);
        }

        // The nib, at the end of the stroke - it lifts away once the signature is written.
        nib.enabled = write < 1f && fade > 0f;
        if (nib.enabled)
        {
            Vector3 f = c + path[Mathf.Clamp(frontier - 1, 0, path.Count - 1)] * Scale;
            nib.transform.position = f;
            nib.transform.rotation = Quaternion.Euler(0f, 0f, -30f + Mathf.Sin(t * 40f) * 6f);
            nib.transform.localScale = Vector3.one * 0.9f;
            nib.color = new Color(1f, 1f, 1f, fade);
            // Tested once per frame, so sparkles come more often at higher frame rates.
            if (Random.value < 0.35f)
            {
                Debris sparkle = Debris.Spawn(PenArt.Star, f, Random.Range(0.18f, 0.3f),
                    new Color(lit.r, lit.g, lit.b, 1f), PenFx.Layer, 57);
                sparkle.Pulse = true;
                sparkle.MaxLife = 0.25f;
            }
        }
        else if (write >= 1f && along - dt < WriteTime) // the last frame of the write: one flash
        {
            Vector3 f = c + path[path.Count - 1] * Scale;
            Debris flash = Debris.Spawn(PenArt.Star, f, 0.55f, new Color(lit.r, lit.g, lit.b, 1f),
                PenFx.Layer, 57);
            flash.Pulse = true;
            flash.Spin = 200f;
            flash.MaxLife = 0.4f;
        }

        // Old ink keeps running down, a few drops a second - the signature stays alive
        // while the slime does. Not while it is fading out.
        dripT -= dt;
        if (dripT <= 0f && endT < 0f)
        {
            dripT = Random.Range(0.18f, 0.32f);
            PenFx.Drip(victim.Value + new Vector2(Random.Range(-0.45f, 0.45f), -0.45f), color, 0.75f);
        }
    }
}
