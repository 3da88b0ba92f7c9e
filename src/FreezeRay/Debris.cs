using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay;

// A small flying piece: it falls under gravity, spins, grows, fades out and
// then removes itself.
internal sealed class Debris : MonoBehaviour
{
    /// <summary>
    /// World units per second; gravity, drag and movement only touch it once HangTime has passed.
    /// </summary>
    public Vector2 Velocity;
    public float Gravity;
    public float Spin;
    public float Growth;
    public float GrowX;
    public float Drag;        // air drag on the velocity
    public float FadeStart;   // normalized-life point where the fade begins
    public float FadeIn;      // seconds to fade IN from nothing (0 = instant)
    public float PopIn;       // seconds of pop-in sizing — pieces spawn &
                              // grow from ~0 (0 = instant)
    public float HangTime;    // seconds after spawn the piece hovers in place
                              // before gravity takes it (0 = falls at once)
    public float MaxLife = 0.5f;
    public float SplashY = float.NaN; // if set, the piece lands at this height
    public bool Pulse;        // scale swells up & shrinks back over the life
    public bool Stretch;      // stretch along the flight direction while moving
    /// Landing hook: return TRUE to remove the piece at once, FALSE to let it
    /// go on and fade out.
    public Func<Vector3, bool> OnLand;

    private float life;
    private SpriteRenderer ren;
    private Color baseColor;
    private Vector3 baseScale;

    /// <summary>
    /// Pins z to 0 and records the spawn color and scale, which the fade, pulse and pop-in scale
    /// from. Set the motion fields after this call and before the first Update.
    /// </summary>
    public static Debris Spawn(Sprite sprite, Vector3 position, float scale,
        Color color, int sortingLayerId, int sortingOrder)
    {
        var go = new GameObject("MitarelMod_Debris");
        go.transform.position = new Vector3(position.x, position.y, 0f);
        go.transform.localScale = new Vector3(scale, scale, 1f);
        var d = go.AddComponent<Debris>();
        d.ren = go.AddComponent<SpriteRenderer>();
        d.ren.sprite = sprite;
        d.ren.color = color;
        d.ren.sortingLayerID = sortingLayerId;
        d.ren.sortingOrder = sortingOrder;
        d.baseColor = color;
        d.baseScale = go.transform.localScale;
        return d;
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        life += dt;
        // Until HangTime the piece stays put but keeps its Velocity, then starts falling with it.
        if (life >= HangTime)
        {
            Velocity.y -= Gravity * dt;
            // Clamped at 0 so a large Drag * dt stops the piece rather than reversing it. Drag 4
            // at dt 0.02 keeps 92% of the speed.
            if (Drag > 0f) Velocity *= Mathf.Max(0f, 1f - Drag * dt);
            transform.position += (Vector3)(Velocity * dt);
        }
        if (Spin != 0f) transform.Rotate(0f, 0f, Spin * dt);

        var t = Mathf.Clamp01(life / MaxLife);
        // Pulse wins over pop-in and growth: sin(PI * t) is 0 at spawn, 1 at mid-life and 0 again
        // at the end.
        if (Pulse)
            transform.localScale = baseScale * Mathf.Sin(Mathf.PI * t);
        else if (PopIn > 0f && life < PopIn)
            transform.localScale = baseScale * EaseOutBack(Mathf.Clamp01(life / PopIn)); // pop-in spawn
        else
        {
            // the pop-in just ended: settle on the full base scale
            if (PopIn > 0f && life - dt < PopIn)
                transform.localScale = baseScale;
            // Compounds each frame. Growth 2 at dt 0.016 scales by 1.032 per frame.
            if (Growth != 0f) transform.localScale *= 1f + Growth * dt;
            if (GrowX != 0f)
            {
                var ls = transform.localScale;
                ls.x *= 1f + GrowX * dt;
                transform.localScale = ls;
            }
        }

        // While moving, face the flight direction and stretch along it. Runs
        // after growth/pop-in, so it overrides the scale they set.
        if (Stretch && life >= HangTime)
        {
            var spd = Velocity.magnitude;
            // Below this speed the last angle and scale stay, because the direction of a
            // near-still velocity swings wildly.
            if (spd > 0.3f)
            {
                // At speed 20, s = 1: x doubles and y drops to 0.78. At speed 32 or more s stays
                // 1.6, so x is 2.6 and y is 0.648.
                var s = Mathf.Min(spd * 0.05f, 1.6f);
                var pop = (PopIn > 0f && life < PopIn)
                        ? EaseOutBack(Mathf.Clamp01(life / PopIn)) : 1f;
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(Velocity.y, Velocity.x) * Mathf.Rad2Deg);
                transform.localScale = new Vector3(
                    baseScale.x * (1f + s) * pop, baseScale.y * (1f - s * 0.22f) * pop, 1f);
            }
        }

        // FadeStart 0.6 at t 0.8 gives 1 - 0.2 / 0.4 = 0.5. The Max keeps FadeStart >= 1 from
        // dividing by zero.
        var a = t <= FadeStart
            ? 1f
            : 1f - (t - FadeStart) / Mathf.Max(0.0001f, 1f - FadeStart);
        if (FadeIn > 0f) a *= Mathf.Clamp01(life / FadeIn);
        var c = baseColor;
        // Scales the spawn alpha, so a see-through color fades from its own opacity.
        c.a *= Mathf.Clamp01(a);
        ren.color = c;

        // Only while falling, so a piece thrown upward from below SplashY is not caught on the way
        // up.
        if (!float.IsNaN(SplashY) && transform.position.y <= SplashY && Velocity.y < 0f)
        {
            if (OnLand != null)
            {
                if (OnLand(new Vector3(transform.position.x, SplashY, 0f)))
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                // Clearing SplashY means OnLand fires at most once.
                SplashY = float.NaN; // keep going and fade out
            }
            else
            {
                IceVisuals.Splash(new Vector3(transform.position.x, SplashY, 0f),
                    ren.sortingLayerID, ren.sortingOrder);
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
        }

        if (life >= MaxLife) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Returns 0 at t = 0 and 1 at t = 1, overshooting above 1 in between so the piece pops past
    /// full size before settling.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        const float s = 1.70158f;
        var u = t - 1f;
        return 1f + (s + 1f) * u * u * u + s * u * u;
    }
}
