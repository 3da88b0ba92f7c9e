/*
 * Draws an ink pool on the water surface as one parent object with four child sprites that follow
 * a PenManager.Slick. Create builds the parts and runs Update once so the first frame is already
 * placed. After that, each Update eases position and width toward the slick, fades the pool in
 * over 0.6 s and blends its colors toward ice while sl.Frozen is true. End starts a 0.35 s fade,
 * after which the object destroys itself; it also destroys itself if sl is null.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// Su yüzeyindeki Mürekkep Gölü'nün görünümü: üstten bakış — hafif akan iki katmanlı lekeli
/// kabarcık bulutunda mürekkep; üstünde mürekkep membranı. Buz işlendiğinde membran + lekeli
/// bulut buz rengine döner ve üstüne parlak beyaz bir buz şeridi biner.
/// İnce add-on; SlickLook.Create ile kurulur.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class SlickLook : MonoBehaviour
{
    private PenManager.Slick sl;
    private SpriteRenderer cloud;        // lekeli bulut (kabarcıklar içi)
    private SpriteRenderer cloud2;       // aşağı kayan kabarcık tabakası
    private SpriteRenderer film;         // mürekkep membranı
    private SpriteRenderer crust;        // buz şeridi (yalnız dondurulunca)
    private float t;
    /// <summary>
    /// endT and frozenT use -1 to mean "not started" and count seconds once they are zero or more.
    /// </summary>
    private float x; private float half; private float endT = -1f; private float frozenT = -1f; private float seed;
    private int layer;
    private const int Order = 3;

    public static SlickLook Create(PenManager.Slick sl)
    {
        var go = new GameObject("MitarelMod_InkSlick");
        var s = go.AddComponent<SlickLook>();
        s.sl = sl;
        // The seed shifts every sine phase so slicks with different Ids wobble out of step; for
        // example, Id 2 gives 2.74.
        s.x = sl.X; s.half = sl.Half; s.seed = sl.Id * 1.37f;
        // This must be set before the Part calls, because Part copies layer into each renderer.
        s.layer = SortingLayer.NameToID("Default");
        s.cloud = s.Part(PenArt.WaterInk, Order);
        s.cloud2 = s.Part(PenArt.WaterInk, Order);
        // Mirroring the second copy of the same sprite keeps its blotches from lining up with the
        // first cloud.
        s.cloud2.flipX = true;
        s.film = s.Part(PenArt.WaterFilm, Order + 1);
        s.crust = s.Part(IceArt.Pixel, Order + 1);
        s.crust.enabled = false;
        // t is only one deltaTime here, so grow is near zero and the pool starts almost
        // transparent.
        s.Update();
        return s;
    }

    private SpriteRenderer Part(Sprite sprite, int order)
    {
        var r = new GameObject("MitarelMod_InkSlickPart").AddComponent<SpriteRenderer>();
        r.transform.SetParent(transform, false);
        r.sprite = sprite;
        r.sharedMaterial = IceArt.DefaultSpriteMaterial;
        r.sortingLayerID = layer;
        r.sortingOrder = order;
        return r;
    }

    /// Buzladı: yüzeyde buz patlaması efekti başlatır.
    public void Freeze()
    {
        frozenT = 0f;
        float surf = SceneBounds.WaterHeight;
        // The burst covers the slick plus a 0.6 margin; half 1 gives a width of 2.6.
        IceVisuals.FreezeBurst(new Vector3(x, surf, 0f), new Vector2(half * 2f + 0.6f, 0.6f), layer, 6, 0.0f);
    }

    /// <summary>
    /// Only the first call starts the fade, and later calls do not restart it.
    /// </summary>
    public void End() { if (endT < 0f) endT = 0f; }

    private void Update()
    {
        float dt = Time.deltaTime;
        t += dt;
        if (sl == null) { Destroy(gameObject); return; }
        // This is frame-rate independent smoothing: at dt 1/60 it closes about 9.5% of the gap
        // each frame.
        x = Mathf.Lerp(x, sl.X, 1f - Mathf.Exp(-dt * 6f));
        half = Mathf.Lerp(half, sl.Half, 1f - Mathf.Exp(-dt * 4f));
        float surf = SceneBounds.WaterHeight;
        float grow = Mathf.Clamp01(t / 0.6f);
        if (endT >= 0f)
        {
            endT += dt;
            grow *= 1f - Mathf.Clamp01(endT / 0.35f);
            if (endT >= 0.35f) { Destroy(gameObject); return; }
        }
        // If the slick froze without Freeze being called, frozenT jumps to 1, which is past 0.4,
        // so the ice look appears at once instead of ramping.
        if (sl.Frozen && frozenT < 0f) frozenT = 1f;
        if (frozenT >= 0f) frozenT += dt;
        float freezeP = sl.Frozen ? Mathf.Clamp01(frozenT / 0.4f) : 0f;

        Color baseC = PenArt.InkPool(sl.Color);
        Color ink = new Color(baseC.r * 0.32f, baseC.g * 0.32f, baseC.b * 0.4f + 0.03f);  // suda renk tonu orta bir mürekkep
        Color frozenC = new Color(0.78f, 0.92f, 1f);
        // The body blends only 70% toward ice, so the clouds keep some ink tint.
        Color body = Color.Lerp(ink, frozenC, freezeP * 0.7f);
        // The sprites are wider than the slick; half 1 gives w = 2.8.
        float w = half * 2f + 0.8f;
        transform.position = new Vector3(x, surf, 0f);
        cloud.transform.localPosition = new Vector3(Mathf.Sin(t * 0.6f + seed) * 0.12f, -1.3f, 0f);
        cloud.transform.localScale = new Vector3(w * (1f + Mathf.Sin(t * 0.9f + seed) * 0.04f), 2.7f, 1f);
        cloud.color = new Color(body.r, body.g, body.b, grow * 0.62f);
        cloud2.transform.localPosition = new Vector3(Mathf.Sin(t * 0.45f + seed * 2f) * 0.25f, -0.95f, 0f);
        cloud2.transform.localScale = new Vector3(w * 0.8f, 1.9f * (1f + Mathf.Sin(t * 0.7f + seed) * 0.06f), 1f);
        cloud2.color = new Color(body.r, body.g, body.b, grow * 0.45f);
        Color membrane = Color.Lerp(new Color(ink.r * 1.5f + 0.05f, ink.g * 1.5f + 0.05f, ink.b * 1.5f + 0.08f), new Color(0.92f, 0.98f, 1f), freezeP);
        film.transform.localPosition = new Vector3(0f, 0.02f + Mathf.Sin(t * 1.3f + seed) * 0.02f, 0f);
        film.transform.localScale = new Vector3(w, 0.96f, 1f);
        film.color = new Color(membrane.r, membrane.g, membrane.b, grow * 0.85f);
        crust.enabled = freezeP > 0f;
        if (crust.enabled)
        {
        crust.transform.localPosition = new Vector3(0f, 0.05f, 0f);
        // The strip starts at 30% width and reaches its full 0.96w once freezeP is 0.7.
        crust.transform.localScale = new Vector3(w * 0.96f * Mathf.Min(1f, 0.3f + freezeP), 0.12f, 1f);
        crust.color = new Color(0.92f, 0.98f, 1f, grow * freezeP * 0.9f);
        }
    }
}
