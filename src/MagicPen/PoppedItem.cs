/*
 * Animates a piece knocked off a slime as a small state machine. Start records the child
 * renderers' colours for fading, and also records the water height, the wall layer and the
 * starting rotation. Each Update then runs the current phase: Emerge stretches it out, and Hold
 * sways it until Snap launches it. Fall applies gravity, bouncing on ground found by GroundBelow,
 * then Rest fades it out. Detach pieces begin in Fall with whatever Velocity and Spin they already
 * carry.
 */
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// Something the pen popped off a slime: it pushes straight out, hangs stubbornly at the
/// end of its stroke (swaying, crumbling, or spitting flame if it is an engine), THEN snaps
/// off and falls - bouncing on the ground and fading, or splashing into the water.
/// Detached pieces skip straight to the fall.
/// </summary>
internal sealed class PoppedItem : MonoBehaviour
{
    /// <summary>
    /// Engine gets a longer hold and flames, and Detach skips Emerge and Hold; Item and Spike
    /// behave identically here.
    /// </summary>
    internal enum Kind { Item, Engine, Spike, Detach }

    public Kind Type;
    public Vector2 Velocity;
    public float Spin;
    /// <summary>
    /// The outward direction. Hold's flames and Snap's launch both follow it.
    /// </summary>
    public Vector2 Out = Vector2.up;

    private enum Phase { Emerge, Hold, Fall, Rest }

    private const float Gravity = 30f;
    private const float EmergeTime = 0.18f;
    /// <summary>
    /// Not const: Start raises it to 0.7 for engines.
    /// </summary>
    private float holdTime = 0.42f;

    private Phase phase;
    /// <summary>
    /// A NaN waterY disables the splash check in the fall.
    /// </summary>
    private float life, phaseT, flameT, waterY = float.NaN;
    /// <summary>
    /// GroundBelow gives up when the mask is 0, meaning no layer named "wall".
    /// </summary>
    private int bounces, wallMask = -1;
    private SpriteRenderer[] parts;
    private Color[] colors;
    /// <summary>
    /// Sway is applied on top of this rotation, and Snap restores it exactly.
    /// </summary>
    private Quaternion baseRot;

    private void Start()
    {
        parts = GetComponentsInChildren<SpriteRenderer>();
        colors = new Color[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            colors[i] = parts[i].color;
        }
        // On other level types the water height is read; on this one waterY stays NaN, so a fall
        // never splashes.
        if (Constants.leveltype != (LevelType)2)
        {
            waterY = (float)SceneBounds.WaterHeight;
        }
        wallMask = LayerMask.GetMask("wall");
        baseRot = transform.rotation;

        if (Type == Kind.Detach)
        {
            phase = Phase.Fall;
        }
        else
        {
            phase = Phase.Emerge;
            // Starts nearly flat along y so Emerge can grow it out.
            transform.localScale = new Vector3(1f, 0.05f, 1f);
            if (Type == Kind.Engine)
            {
                holdTime = 0.7f; // he really wanted to fly
            }
        }
    }

    // The surface under a point, skipping pen ink: a ray straight down that hits ink steps
    // past it and tries again, up to four times.
    private float GroundBelow(Vector2 at, float fromY)
    {
        DetPhysics phys = DetPhysics.Get();
        if (phys == null || wallMask == 0)
        {
            return float.NaN;
        }
        // The caller starts the ray 0.6 above the item, so a floor the item has already sunk into
        // is still found.
        Vec2 origin = new Vec2((Fix)at.x, (Fix)fromY);
        for (int tries = 0; tries < 4; tries++)
        {
            // The ray only reaches 3 units, so any surface farther down counts as none.
            RaycastInformation hit = phys.RaycastToClosest(origin, Vec2.down, (Fix)3.0,
                wallMask);
            if (!hit)
            {
                return float.NaN; // nothing below - the caller keeps falling
            }
            if (!PenManager.IsInk(hit.pp.instanceId))
            {
                return (float)hit.nearPos.y;
            }
            // Restarts 0.8 below the ink hit, so the next ray looks past that ink.
            origin = hit.nearPos + Vec2.down * (Fix)0.8;
        }
        return float.NaN;
    }

    private void SetAlpha(float a)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != null)
            {
                parts[i].color = new Color(colors[i].r, colors[i].g, colors[i].b, colors[i].a * a);
            }
        }
    }

    private Vector2 Tip => (Vector2)transform.position + Out * 0.8f;

    private void Update()
    {
        float dt = Time.deltaTime;
        life += dt;
        phaseT += dt;

        switch (phase)
        {
            case Phase.Emerge:
            {
                // Straight out, stretching: it overshoots, settles, and lands with a clank.
                float e = Mathf.Clamp01(phaseT / EmergeTime);
                // At e = 0 this gives 0 (clamped to 0.05) and at e = 1 it gives 1. It peaks near
                // 1.05 around e ≈ 0.64, which makes the overshoot.
                float stretch = 1f + 2.2f * Mathf.Pow(e - 1f, 3f) + 1.2f * Mathf.Pow(e - 1f, 2f);
                transform.localScale = new Vector3(1f, Mathf.Max(0.05f, stretch), 1f);
                if (e >= 1f)
                {
                    transform.localScale = Vector3.one;
                    phase = Phase.Hold;
                    phaseT = 0f;
                    PenSounds.Clank(0.35f);
                }
                break;
            }
            case Phase.Hold:
            {
                // Stubborn: the farther along the held time, the harder it sways.
                float h = Mathf.Clamp01(phaseT / holdTime);
                // Amplitude grows from 2 degrees at the start of the hold to 11 at its end.
                float sway = Mathf.Sin(phaseT * 55f) * (2f + 9f * h * h);
                transform.rotation = baseRot * Quaternion.Euler(0f, 0f, sway);
                if (Type == Kind.Engine)
                {
                    flameT -= dt;
                    if (flameT <= 0f)
                    {
                        flameT = 0.035f;
                        PenFx.EngineFlame(transform.position, Out);
                    }
                }
                else if (VisualRandom.Range(0f, 1f) < dt * 14f * h)
                {
                    PenFx.Crumbs(transform.position, 1);
                }
                if (h >= 1f)
                {
                    Snap();
                }
                break;
            }
            case Phase.Rest:
            {
                // Lying where it stopped: it fades, then it is gone.
                SetAlpha(1f - Mathf.Clamp01((phaseT - 0.70f) / 0.45f));
                if (phaseT > 1.15f)
                {
                    Destroy(gameObject);
                }
                break;
            }
            default:
            {
                // Covers Fall.
                Velocity.y -= Gravity * dt;
                Vector3 p = transform.position + (Vector3)(Velocity * dt);
                transform.position = p;
                transform.Rotate(0f, 0f, Spin * dt);

                // Ground is tested only while descending and once the item has lived more than
                // 0.08 s in total.
                if (Velocity.y < 0f && life > 0.08f)
                {
                    float floor = GroundBelow(p, p.y + 0.6f);
                    if (!float.IsNaN(floor) && p.y - floor <= 0.3f)
                    {
                        // Settles it 0.3 above the surface, the same margin used for the landing
                        // test.
                        transform.position = new Vector3(p.x, floor + 0.3f, 0f);
                        Debris land = Debris.Spawn(IceArt.Glow, new Vector2(p.x, floor + 0.1f),
                            0.7f, new Color(0.85f, 0.83f, 0.78f, 0.45f), PenFx.Layer, 42);
                        land.Growth = 1.4f;
                        land.MaxLife = 0.3f;
                        // It bounces at most twice, and only if it hits faster than 5 units per
                        // second. For example, Velocity (2, −10) becomes (1.1, 3.5), and Spin
                        // reverses at 45%.
                        if (bounces < 2 && Velocity.y < -5f)
                        {
                            Velocity = new Vector2(Velocity.x * 0.55f, -Velocity.y * 0.35f);
                            Spin *= -0.45f;
                            bounces++;
                            PenSounds.Clank(bounces == 1 ? 1f : 0.6f);
                        }
                        else
                        {
                            phase = Phase.Rest;
                            phaseT = 0f;
                            PenSounds.Clank(0.4f);
                        }
                        // Leaves the switch, skipping this frame's water and lifetime checks.
                        break;
                    }
                }

                if (!float.IsNaN(waterY) && p.y < waterY)
                {
                    IceVisuals.Splash(new Vector3(p.x, waterY, 0f), PenFx.Layer, 44);
                    Destroy(gameObject);
                }
                else if (life > 6f || p.y < -300f)
                {
                    // Any item that never lands or splashes goes after 6 s or below y −300.
                    Destroy(gameObject);
                }
                break;
            }
        }
    }

    private void Snap()
    {
        phase = Phase.Fall;
        phaseT = 0f;
        transform.rotation = baseRot;
        // Out turned 90 degrees, used for sideways jitter.
        Vector2 perp = new Vector2(-Out.y, Out.x);
        // Launches outward at 1.5–2.6 with up to ±1.2 of sideways drift, and a spin of 80–190
        // degrees per second in a random direction.
        Velocity = Out * VisualRandom.Range(1.5f, 2.6f) + perp * VisualRandom.Range(-1.2f, 1.2f);
        Spin = VisualRandom.Range(80f, 190f) * (VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f);
        PenFx.SnapOff(transform.position, Out);
        PenSounds.Pop();
    }
}
