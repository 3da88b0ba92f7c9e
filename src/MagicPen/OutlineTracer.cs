/*
 * Moves a spinning star once around a closed outline in half a second, then bursts it and removes
 * itself. Run copies the outline and sums its perimeter. It then builds the star and places it at
 * the start. From there, Update advances the elapsed time, and At turns the completed fraction
 * into a point on the perimeter. Glow debris is dropped behind the star along the way.
 */
using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// A spinning star that runs once round a closed outline, leaving a glowing trail,
/// and bursts where it finishes.
/// </summary>
internal sealed class OutlineTracer : MonoBehaviour
{
    /// <summary>
    /// points is a copy of the outline, total its full perimeter, t the elapsed seconds, and trailT
    /// the countdown to the next glow.
    /// </summary>
    private List<Vector2> points;
    private float total, t, trailT;
    private Color color;
    private SpriteRenderer head;
    private const float Duration = 0.5f;

    public static void Run(List<Vector2> outline, Ink ink)
    {
        // Fewer than three points cannot enclose anything, so nothing is created.
        if (outline == null || outline.Count < 3)
        {
            return;
        }
        GameObject go = new GameObject("MitarelMod_PenTracer");
        OutlineTracer tracer = go.AddComponent<OutlineTracer>();
        tracer.points = new List<Vector2>(outline);
        tracer.color = PenArt.Light(ink);
        for (int i = 0; i < outline.Count; i++)
        {
            // The modulo adds the closing edge from the last point back to the first, so a unit
            // square sums to 4, not 3.
            tracer.total += (outline[(i + 1) % outline.Count] - outline[i]).magnitude;
        }

        tracer.head = go.AddComponent<SpriteRenderer>();
        tracer.head.sprite = PenArt.Star;
        tracer.head.sharedMaterial = IceArt.DefaultSpriteMaterial;
        tracer.head.sortingLayerID = PenFx.Layer;
        tracer.head.sortingOrder = 50;
        tracer.head.color = tracer.color;
        tracer.Place(0f);
    }

    // A point at a distance along the perimeter (wrapping - the outline closes on itself).
    private Vector2 At(float along)
    {
        // Wraps the distance into the perimeter, so with total 4, along 5 becomes 1. The 0.001
        // floor keeps Repeat from working on zero when every point coincides.
        along = Mathf.Repeat(along, Mathf.Max(0.001f, total));
        for (int i = 0; i < points.Count; i++)
        {
            Vector2 a = points[i];
            Vector2 b = points[(i + 1) % points.Count];
            float seg = (b - a).magnitude;
            if (along <= seg)
            {
                // A zero-length segment returns its start, so the division never runs with seg at
                // zero.
                return seg > 0f ? Vector2.Lerp(a, b, along / seg) : a;
            }
            along -= seg;
        }
        // Reached only if rounding leaves along just past the last segment.
        return points[0];
    }

    private void Place(float k)
    {
        transform.position = At(total * k);
        // Scale pulses between 0.4 and 0.7.
        transform.localScale = Vector3.one * (0.55f + 0.15f * Mathf.Sin(t * 30f));
        // Spins at 540 degrees per second.
        transform.rotation = Quaternion.Euler(0f, 0f, t * 540f);
    }

    private void Update()
    {
        t += Time.deltaTime;
        float k = Mathf.Clamp01(t / Duration);
        Place(k);

        trailT -= Time.deltaTime;
        if (trailT <= 0f)
        {
            // This paces one glow per 0.012 s, but a longer frame still drops only one.
            trailT = 0.012f;
            Debris glow = Debris.Spawn(IceArt.Glow, transform.position, 0.5f,
                new Color(color.r, color.g, color.b, 0.75f), PenFx.Layer, 49);
            glow.Growth = -1.4f;
            glow.MaxLife = 0.3f;
        }

        // Finished - one last burst of a star, then the tracer goes.
        if (k >= 1f)
        {
            Debris star = Debris.Spawn(PenArt.Star, transform.position, 0.9f,
                new Color(color.r, color.g, color.b, 1f), PenFx.Layer, 51);
            star.Pulse = true;
            star.Spin = 300f;
            star.MaxLife = 0.35f;
            // Destroying the object also removes the head sprite on it.
            Destroy(gameObject);
        }
    }
}
