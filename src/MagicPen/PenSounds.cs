/*
 * Builds and plays the pen's sound effects. The first call to any public entry point runs Load
 * (and LoadSpecials through it). For each effect, Or keeps a wav file when ModAudio finds one, or
 * else a clip that Synth renders from a Wave function. Most entry points then go through Play,
 * which drops calls that come too soon after the last play of the same effect. StartScribble and
 * StartRub instead return a silent looping AudioSource whose loudness the caller drives through
 * SetVolume.
 */
using System;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

/// <summary>
/// Magic Pen sounds: each effect is a <c>kalem_*.wav</c> file loaded through ModAudio when it
/// exists; without the file, a procedurally generated clip (coded tones/noise shaped by an envelope).
/// </summary>
internal static class PenSounds
{
    /// <summary>
    /// Arguments per sample: t is seconds since the clip start, k is the fraction of the clip
    /// elapsed (0 up to just under 1), and noise is a uniform value in [-1, 1) from the clip's
    /// seeded generator.
    /// </summary>
    private delegate float Wave(float t, float k, float noise);

    /// <summary>
    /// Set only by Load and LoadSpecials and read by the play methods; each holds either the wav
    /// file or the synthesized fallback.
    /// </summary>
    private static AudioClip open, close, colorClick, scribble, blocked, solid, land, melt, splat,
        absorb, sizzle, zap, slip, merge, fill, pop, clank, boing, rub, boom, fuse, flourish,
        whoosh, crumple, chime, unsign, ignite, bubble, portal, splashWave, thunder, power, strike,
        shing, freeze, hypno, refund;

    // rate limits per effect (timestamps)
    private static float lastBlocked, lastSplat, lastAbsorb, lastSizzle, lastZap, lastSlip,
        lastMelt, lastLand, lastMerge, lastFill, lastPop, lastClank, lastBoing, lastBoom,
        lastFuse, lastFlourish, lastWhoosh, lastCrumple, lastChime, lastUnsign,
        lastIgnite, lastBubble, lastPortal, lastSplashWave, lastThunder, lastPower,
        lastStrike, lastShing, lastFreeze, lastHypno, lastRefund;
    /// <summary>
    /// Every public entry point calls Load first, so callers need no particular call order; this
    /// flag limits the build work to the first call.
    /// </summary>
    private static bool loaded;

    // ---------- synthesized clips ----------

    private static AudioClip Synth(string name, float len, int seed, Wave f)
    {
        // A fixed seed per clip gives the same noise sequence on every run, so a synthesized
        // effect sounds identical each session.
        var rnd = new System.Random(seed);
        // Mono at 44100 samples per second; for example, Pen_Open at 0.55 s has 24255 samples.
        int n = (int)(44100f * len);
        float[] s = new float[n];
        for (int i = 0; i < n; i++)
            s[i] = Mathf.Clamp(f(i / 44100f, i / 44100f / len, (float)rnd.NextDouble() * 2f - 1f), -1f, 1f);
        return ModAudio.FromSamples(name, s);
    }

    /// <summary>
    /// One-pole smoother: each Run moves y a fraction a of the way toward x. With a = 0.25 and a
    /// constant input of 1, y goes 0.25, 0.4375, 0.578 and so on. A smaller a gives a duller sound.
    /// An instance keeps its state between samples, so each lambda needs its own instance.
    /// </summary>
    private sealed class Low
    {
        private float y;
        /// <summary>
        /// The result depends on every earlier call, so the samples must be fed in order, which
        /// Synth's loop does.
        /// </summary>
        public float Run(float x, float a) { y += (x - y) * a; return y; }
    }

    private const float Tau = Mathf.PI * 2f;

    /// <summary>
    /// C# evaluates the fallback argument before Or runs, so every Synth call in Load runs even
    /// when the wav file exists.
    /// </summary>
    private static AudioClip Or(string file, AudioClip fallback) => ModAudio.LoadWavIfExists(file) ?? fallback;

    // ---------- loading ----------

    private static void Load()
    {
        if (loaded) return;
        loaded = true;

        // pull-out: rising three-note "pluck" with a soft scrape
        var po = new Low();
        // The pitch steps 660 → 880 → 1320 Hz at 0.12 s and 0.24 s.
        open = Or("kalem_ac.wav", Synth("Pen_Open", 0.55f, 301, (t, k, n) =>
        {
            float f = t < 0.12f ? 660f : t < 0.24f ? 880f : 1320f;
            // Because of t % 0.12, the decay restarts with each note. At t = 0.13 the local time
            // is 0.01, so the envelope is exp(-0.14) ≈ 0.87.
            float pluck = Mathf.Sin(Tau * f * t) * 0.30f * Mathf.Exp(-(t % 0.12f) * 14f);
            // sin(πk) makes the scrape swell to its peak at mid-clip and fade to zero at both
            // ends.
            float scrape = po.Run(n, 0.25f) * 0.35f * Mathf.Sin(Mathf.PI * k);
            return (pluck + scrape) * (1f - k * 0.5f);
        }));

        // The tone glides from 900 Hz down to 400 Hz as k goes from 0 to 1.
        close = Or("kalem_kapat.wav", Synth("Pen_Close", 0.30f, 302, (t, k, n) =>
            Mathf.Sin(Tau * (900f - 500f * k) * t) * 0.35f * Mathf.Exp(-t * 10f)));

        // color switch: soft click-tick
        colorClick = Or("kalem_renk.wav", Synth("Pen_Color", 0.12f, 303, (t, k, n) =>
            (Mathf.Sin(Tau * 1200f * t) * 0.40f + n * 0.25f * Mathf.Exp(-t * 80f)) * Mathf.Exp(-t * 30f)));

        // drawing: pencil-on-paper shuffle (high-passed noise, irregular)
        var hp1 = new Low();
        var rough = new Low();
        scribble = Or("kalem_cizim.wav", Synth("Pen_Scribble", 1.0f, 304, (t, k, n) =>
        {
            // Subtracting the smoothed signal from the raw noise leaves its high-frequency part.
            float hp = n - hp1.Run(n, 0.18f);                        // remove rumble
            float grit = rough.Run(hp, 0.45f);
            // Because of the two sine factors, the loudness varies between 0.55 and 1.0, so the
            // scratch sounds uneven.
            float flutter = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(6f * Mathf.PI * t)) * (0.7f + 0.3f * Mathf.Sin(14f * Mathf.PI * t));
            return grit * flutter * 1.6f;
        }));

        // can't draw (hits something solid): short dull wall thud
        var bl = new Low();
        // Sin(360πt) is a 180 Hz tone, since Sin(xπt) runs at x/2 Hz. The same reading applies to
        // the other πt terms below.
        blocked = Or("kalem_engel.wav", Synth("Pen_Blocked", 0.18f, 305, (t, k, n) =>
            (bl.Run(n, 0.30f) * 0.5f + Mathf.Sin(360f * Mathf.PI * t) * 0.2f) * Mathf.Exp(-t * 18f)));

        // solidify: falling knock with a high shimmer
        solid = Or("kalem_kati.wav", Synth("Pen_Solid", 0.35f, 306, (t, k, n) =>
            (Mathf.Sin(Tau * (240f - 120f * k) * t) * 0.45f
             + Mathf.Sin(960f * Mathf.PI * t) * 0.12f) * Mathf.Exp(-t * 9f)));

        // landing (when the shape touches down): deep muffled drop
        var ld = new Low();
        land = Or("kalem_carpma.wav", Synth("Pen_Land", 0.5f, 307, (t, k, n) =>
            (Mathf.Sin(Tau * (85f - 40f * k) * t) * 0.7f + ld.Run(n, 0.1f) * 0.6f) * Mathf.Exp(-t * 8f)));

        // melting: bubbly pops at random times
        var rnd = new System.Random(308);
        // Ten pop start times in [0, 0.85) s, drawn from their own seed, separate from the clip's
        // noise seed 309.
        var bubbles = new float[10]; for (int i = 0; i < bubbles.Length; i++) bubbles[i] = (float)rnd.NextDouble() * 0.85f;
        melt = Or("kalem_erime.wav", Synth("Pen_Melt", 1.0f, 309, (t, k, n) =>
        {
            float b = 0f;
            for (int bi = 0; bi < bubbles.Length; bi++)
            {
                float lt = t - bubbles[bi];
                // Each pop lasts 0.09 s. The latest start plus 0.09 stays under the 1.0 s clip
                // length, so no pop is cut off.
                if (lt < 0f || lt > 0.09f) continue;
                // The index spreads the base pitch from 300 Hz (first pop) to 930 Hz (tenth), and
                // lt·4000 makes each pop chirp upward.
                float f = 300f + bi * 70f + lt * 4000f;          // rising pop tone
                b += Mathf.Sin(Tau * f * lt) * Mathf.Exp(-lt * 40f) * 0.35f;
            }
            return b * (1f - k * 0.4f);
        }));

        // water drop: tiny high "tok"
        splat = Or("kalem_damla.wav", Synth("Pen_Splat", 0.16f, 310, (t, k, n) =>
            Mathf.Sin(Tau * (500f + 1800f * t) * t) * 0.4f * Mathf.Exp(-t * 28f)));

        // absorb into the pen: soft inward whoosh
        absorb = Or("kalem_emme.wav", Synth("Pen_Absorb", 0.35f, 311, (t, k, n) =>
        {
            // The pitch falls from 610 Hz at t = 0 toward 90 Hz.
            float f = 520f * Mathf.Exp(-t * 6f) + 90f;
            // Min(1, 1.4k) reaches 1 at k ≈ 0.714, where sin(π) = 0. The swell therefore peaks
            // near k ≈ 0.36 and the last ~0.1 s of the clip is silent.
            return Mathf.Sin(Tau * f * t) * 0.55f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.4f));
        }));

        // sizzle: hiss with noise ticks
        var sz = new Low();
        sizzle = Or("kalem_cizirti.wav", Synth("Pen_Sizzle", 0.45f, 312, (t, k, n) =>
        {
            float hiss = n - sz.Run(n, 0.08f);
            // Only noise samples with |n| > 0.92 pass, about 8% of them, which gives scattered
            // ticks.
            float crackle = (Mathf.Abs(n) > 0.92f ? n : 0f) * 0.6f;
            return (hiss * 0.45f + crackle) * (1f - k);
        }));

        // zap: falling square buzz
        zap = Or("kalem_zap.wav", Synth("Pen_Zap", 0.30f, 313, (t, k, n) =>
            (Mathf.Sign(Mathf.Sin(Tau * (1400f - 1100f * k) * t)) * 0.25f + n * 0.2f)
            * Mathf.Exp(-t * 12f)));

        // slippery scrape
        var sl = new Low();
        slip = Or("kalem_kayma.wav", Synth("Pen_Slip", 0.30f, 314, (t, k, n) =>
        {
            float rub = sl.Run(n, 0.12f);
            // sin(πk) fades the scrape in and out while the tone rises from 300 Hz to 800 Hz.
            return (rub * 0.7f + Mathf.Sin(Tau * (300f + 500f * k) * t) * 0.15f) * Mathf.Sin(Mathf.PI * k);
        }));

        // two shapes touching: bright merge bloop
        merge = Or("kalem_birles.wav", Synth("Pen_Merge", 0.35f, 315, (t, k, n) =>
        {
            // At 0.07 s the pitch jumps to 1480 Hz and lt restarts the decay. The phase still uses
            // t, so the jump happens without resetting the waveform's time base.
            float f = t < 0.07f ? 990f : 1480f;
            float lt = t < 0.07f ? t : t - 0.07f;
            return Mathf.Sin(Tau * f * t) * 0.35f * Mathf.Exp(-lt * 12f)
                 + Mathf.Sin(Tau * f * 2f * t) * 0.08f * Mathf.Exp(-lt * 20f);
        }));

        // paint bucket: "schluck" liquid gulp + dry crackle tail as it drains
        var fr = new Low();
        fill = Or("kalem_dolum.wav", Synth("Pen_Fill", 0.6f, 316, (t, k, n) =>
        {
            // The pitch rises quadratically: 160 Hz at the start, 290 Hz at k = 0.5 and 680 Hz at
            // the end.
            float f = 160f + 520f * k * k;                        // rising gulp
            float gulp = Mathf.Sin(Tau * f * t) * 0.4f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.2f));
            float liq = fr.Run(n, 0.2f) * 0.25f * (0.5f + 0.5f * Mathf.Sin(36f * Mathf.PI * t));
            // The crackle plays only in the last 30%: a 2200 Hz tone at amplitude 0.108 when k =
            // 0.7, falling to 0 at the end.
            float dry = k > 0.7f ? Mathf.Sin(4400f * Mathf.PI * t) * 0.12f * (1f - k) * 3f : 0f;
            return gulp + liq * (1f - k) + dry;
        }));

        // little confetti pop
        pop = Or("kalem_firla.wav", Synth("Pen_Pop", 0.4f, 317, (t, k, n) =>
        {
            // The pitch falls from 600 Hz toward 220 Hz with a 14 Hz, ±40 Hz vibrato.
            float f = 220f + 380f * Mathf.Exp(-t * 9f) + 40f * Mathf.Sin(28f * Mathf.PI * t);
            return Mathf.Sin(Tau * f * t) * 0.45f * Mathf.Exp(-t * 6f)
                   + n * 0.15f * Mathf.Exp(-t * 60f);
        }));

        // hard metallic tink
        clank = Or("kalem_tink.wav", Synth("Pen_Clank", 0.25f, 318, (t, k, n) =>
            (Mathf.Sin(3400f * Mathf.PI * t) * 0.25f
             + Mathf.Sin(5300f * Mathf.PI * t) * 0.15f
             + n * 0.3f * Mathf.Exp(-t * 90f)) * Mathf.Exp(-t * 18f)));

        // spring: chonky zip-zip "boing" rising while it stretches away
        var bgg = new Low();
        boing = Or("kalem_zipzip.wav", Synth("Pen_Boing", 0.5f, 319, (t, k, n) =>
        {
            // The body rises from 160 Hz to 680 Hz, with an 18 Hz wobble that shrinks to nothing
            // by the end.
            float f = 160f + 520f * k + 70f * Mathf.Sin(36f * Mathf.PI * t) * (1f - k);  // rising body + wobble while rising
            float body = Mathf.Sin(Tau * f * t) * 0.5f * Mathf.Exp(-t * 4.5f);
            // t·200 reaches 1 at 5 ms, a fade-in that avoids a click on the first sample.
            return body * Mathf.Min(1f, t * 200f);                      // soft start, no click on on/off
        }));

        // eraser dragging over ink: rough grit scrape with a dragged-about wobble
        var ee = new Low(); var gg = new Low();
        rub = Or("kalem_silgi.wav", Synth("Pen_Rub", 1.0f, 320, (t, k, n) =>
        {
            // A high-pass (noise minus a slow smoother) followed by a faster smoother gives
            // band-limited grit.
            float grit = gg.Run(n - ee.Run(n, 0.05f), 0.25f);
            float wobble = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(9f * Mathf.PI * t));
            return grit * wobble * 1.9f;
        }));

        // thud: deep body rumble + low crackle that tails off (~1.4s)
        var bmg = new Low();
        boom = Or("kalem_bomba.wav", Synth("Pen_Boom", 1.4f, 321, (t, k, n) =>
        {
            // The pitch glides from 70 Hz to 30 Hz over the first 0.5 s, then holds.
            float body = Mathf.Sin(Tau * (70f - 40f * Mathf.Min(1f, t * 2f)) * t) * Mathf.Exp(-t * 3.5f) * 0.8f;
            float crackle = n * Mathf.Exp(-t * 14f) * 0.7f; // crumble burst
            float rumble = bmg.Run(n, 0.03f) * Mathf.Exp(-t * 2.2f) * 2.2f; // decaying low-rumble tail
            return Mathf.Clamp(body + crackle + rumble, -1f, 1f);
        }));

        // fuse hiss + tick
        var ff = new Low();
        fuse = Or("kalem_fitil.wav", Synth("Pen_Fuse", 0.12f, 322, (t, k, n) =>
            (n - ff.Run(n, 0.3f)) * 0.5f * Mathf.Exp(-t * 25f)
            + Mathf.Sin(4800f * Mathf.PI * t) * 0.1f * Mathf.Exp(-t * 40f)));

        // sign: scribble sweep, then a bright note
        var fd = new Low();
        flourish = Or("kalem_imza.wav", Synth("Pen_Sign", 0.7f, 323, (t, k, n) =>
        {
            // The sweep stops at 0.5 s and the 1760 Hz note starts at 0.48 s, so the two overlap
            // by 20 ms.
            float sweep = (n - fd.Run(n, 0.2f)) * (t < 0.5f ? Mathf.Abs(Mathf.Sin(12f * Mathf.PI * t)) : 0f) * 0.6f;
            float notes = t > 0.48f ? Mathf.Sin(3520f * Mathf.PI * t) * 0.30f * Mathf.Exp(-(t - 0.48f) * 9f) : 0f;
            return sweep + notes;
        }));

        // signing revoked: small fading scribble
        unsign = Or("kalem_imza_bitti.wav", Synth("Pen_Unsign", 0.3f, 324, (t, k, n) =>
            n * 0.35f * Mathf.Exp(-t * 12f) * (0.5f + 0.5f * Mathf.Sin(80f * Mathf.PI * t))));

        // pen dash whoosh
        var wp = new Low();
        whoosh = Or("kalem_vuus.wav", Synth("Pen_Whoosh", 0.55f, 325, (t, k, n) =>
            wp.Run(n, 0.08f + 0.3f * k) * 1.6f * Mathf.Sin(Mathf.PI * k)));

        // crumple burst + fading paper noise
        crumple = Or("kalem_burus.wav", Synth("Pen_Crumple", 0.4f, 326, (t, k, n) =>
            (Mathf.Abs(n) > 0.8f ? n : n * 0.15f) * Mathf.Exp(-t * 6f) * (0.6f + 0.4f * Mathf.Sin(46f * Mathf.PI * t))));

        // doodle confirm: two-note chime
        chime = Or("kalem_tanindi.wav", Synth("Pen_Chime", 0.6f, 327, (t, k, n) =>
        {
            // The chime is a 1318 Hz note, followed by a 1975 Hz note entering at 0.11 s with its
            // own decay.
            float note = Mathf.Sin(2636f * Mathf.PI * t) * Mathf.Exp(-t * 7f);
            float note2 = t > 0.11f ? Mathf.Sin(3950f * Mathf.PI * t) * Mathf.Exp(-(t - 0.11f) * 6f) : 0f;
            return (note + note2) * 0.30f;
        }));

        // The sign-effect clips are built here, under the same once-only guard as the rest.
        LoadSpecials();
    }

    // ---------- sign-effect sounds ----------

    private static void LoadSpecials()
    {
        // ignite: woomph + flame licks
        var ig = new Low();
        ignite = Or("kalem_tutusma.wav", Synth("Pen_Ignite", 0.6f, 401, (t, k, n) =>
        {
            // The smoothing coefficient moves from 0.32 down to 0.12 over the clip, so the rush
            // gets duller as it fades. Min(1, 20t) ramps it in over the first 0.05 s.
            float whoomp = (ig.Run(n, 0.12f + 0.2f * (1f - k))) * 1.4f * Mathf.Min(1f, t * 20f) * (1f - k);
            float lick = Mathf.Abs(n) > 0.93f ? n * 0.5f * (1f - k) : 0f;
            return whoomp + lick;
        }));

        // bubble: water pop
        bubble = Or("kalem_baloncuk.wav", Synth("Pen_Bubble", 0.18f, 402, (t, k, n) =>
            Mathf.Sin(Tau * (300f + 900f * k) * t) * 0.5f * Mathf.Exp(-t * 22f)
            + n * 0.15f * Mathf.Exp(-t * 60f)));

        // portal: warbling dual tone
        portal = Or("kalem_portal.wav", Synth("Pen_Portal", 0.5f, 403, (t, k, n) =>
        {
            // The pitch rises from 260 Hz to 780 Hz at mid-clip and falls back. The 1.5× partial
            // is phase-wobbled at 18 Hz.
            float fq = 260f + 520f * Mathf.Sin(Mathf.PI * k);
            return (Mathf.Sin(Tau * fq * t) * 0.3f + Mathf.Sin(Tau * fq * 1.5f * t + Mathf.Sin(36f * Mathf.PI * t) * 2f) * 0.2f)
                   * Mathf.Sin(Mathf.PI * k);
        }));

        // splash: water crash
        var spl = new Low();
        splashWave = Or("kalem_dalga.wav", Synth("Pen_Wave", 0.7f, 404, (t, k, n) =>
            spl.Run(n, 0.25f) * 1.3f * Mathf.Exp(-t * 4f) * Mathf.Min(1f, t * 30f)));

        // Thunder: a loud rumbling boom with a low, trembling rumble under it (~1.4s)
        var thudrop = new Low();
        var thumod = new Low();
        thunder = Or("kalem_gokgurultusu.wav", Synth("Pen_Thunder", 1.4f, 405, (t, k, n) =>
        {
            float crack = n * Mathf.Exp(-t * 18f) * 0.9f;                        // sharp initial crack
            // Two smoothers in series leave only a deep rumble, which is very quiet, so the gain
            // of 9 brings it back up. The clamp in Synth bounds the result.
            float rumble = thumod.Run(thudrop.Run(n, 0.03f), 0.05f) * 9f
                          * Mathf.Exp(-t * 2.2f)
                          * (0.6f + 0.4f * Mathf.Sin(6f * Mathf.PI * t));          // slow trembling low rumble (longer tail)
            return crack + rumble;
        }));

        // power-up: rising arpeggio
        power = Or("kalem_guc.wav", Synth("Pen_Power", 0.7f, 406, (t, k, n) =>
        {
            // The note steps every 0.07 s and is capped at step 7, giving eight notes. The top
            // note, 523·1.26^7 ≈ 2640 Hz, holds from 0.49 s to the end.
            int step = Mathf.Min(7, (int)(t / 0.07f));
            float fq = 523f * Mathf.Pow(1.26f, step);
            return Mathf.Sin(Tau * fq * t) * 0.3f * (1f - k * 0.7f) + Mathf.Sin(Tau * fq * 2f * t) * 0.08f;
        }));

        // strike: sharp "punk" hit + crunch
        strike = Or("kalem_strike.wav", Synth("Pen_Strike", 0.6f, 407, (t, k, n) =>
        {
            float hit = Mathf.Sin(220f * Mathf.PI * t) * Mathf.Exp(-t * 18f) * 0.7f;
            float crunch = (Mathf.Abs(n) > 0.85f ? n : 0f) * Mathf.Exp(-t * 6f) * (0.5f + 0.5f * Mathf.Sin(62f * Mathf.PI * t));
            return hit + crunch * 0.6f;
        }));

        // shuriken: whistling metal blade sweeps past
        shing = Or("kalem_shuriken.wav", Synth("Pen_Shing", 0.45f, 408, (t, k, n) =>
            (Mathf.Sin(6400f * Mathf.PI * t) * 0.18f
             + Mathf.Sin(9400f * Mathf.PI * t) * 0.12f
             + n * 0.1f) * Mathf.Exp(-t * 8f)));

        // freeze ray: creaky crystallize
        freeze = Or("kalem_donma.wav", Synth("Pen_Freeze", 0.5f, 409, (t, k, n) =>
            (Mathf.Abs(n) > 0.75f ? n * 0.6f : 0f) * Mathf.Exp(-t * 6f)
            + Mathf.Sin(Tau * (2400f - 1200f * k) * t) * 0.12f * Mathf.Exp(-t * 5f)));

        // hypnosis: mesmerizing warble
        hypno = Or("kalem_hipnoz.wav", Synth("Pen_Hypno", 0.8f, 410, (t, k, n) =>
            Mathf.Sin(Tau * (440f + 120f * Mathf.Sin(12f * Mathf.PI * t)) * t) * 0.28f * Mathf.Sin(Mathf.PI * k)));

        // ink refund: soft coin chime
        refund = Or("kalem_iade.wav", Synth("Pen_Refund", 0.2f, 411, (t, k, n) =>
            Mathf.Sin(Tau * (500f + 700f * k) * t) * 0.25f * Mathf.Sin(Mathf.PI * k)));
    }

    /// <summary>
    /// Each entry passes its own timestamp field by ref, so the cooldowns of different effects
    /// never block each other.
    /// </summary>
    public static void Ignite() => Play(ignite, 0.6f, ref lastIgnite, 0.12f);
    public static void BubblePop() => Play(bubble, 0.65f, ref lastBubble, 0.06f);
    public static void Portal() => Play(portal, 0.55f, ref lastPortal, 0.08f);
    public static void Splash() => Play(splashWave, 0.6f, ref lastSplashWave, 0.1f);
    public static void Thunder() => Play(thunder, 0.9f, ref lastThunder, 0.1f);
    public static void PowerUp() => Play(power, 0.6f, ref lastPower, 0.1f);
    public static void Strike() => Play(strike, 0.7f, ref lastStrike, 0.08f);
    /// <summary>
    /// The caller's volume scales the base level of 0.5.
    /// </summary>
    public static void Shing(float volume) => Play(shing, 0.5f * volume, ref lastShing, 0.06f);
    public static void Freeze() => Play(freeze, 0.6f, ref lastFreeze, 0.08f);
    public static void Hypno() => Play(hypno, 0.5f, ref lastHypno, 0.15f);
    /// <summary>
    /// Each refund gets a random pitch in [0.95, 1.15), so repeats sound slightly different.
    /// </summary>
    public static void Refund() => Play(refund, 0.35f, ref lastRefund, 0.09f, UnityEngine.Random.Range(0.95f, 1.15f));

    // ---------- public API ----------

    /// <summary>Loads the sound clips now instead of on the first play.</summary>
    public static void Warmup() => Load();

    /// <summary>
    /// Plays <paramref name="clip"/> subject to a per-effect minimum interval; pitch is passed
    /// to <see cref="ModAudio.Play"/>.
    /// </summary>
    private static void Play(AudioClip clip, float volume, ref float last, float gap, float pitch = 1f)
    {
        // Load runs first, so a clip exists before it is played, even on the very first call.
        Load();
        // Unscaled time keeps the cooldown running while the game's time scale is changed or
        // paused. Every timestamp starts at 0, so a call in the first gap seconds of runtime is
        // skipped.
        if (Time.unscaledTime - last < gap) return;
        // The timestamp is updated only when a sound plays, so dropped calls do not push the next
        // allowed play later.
        last = Time.unscaledTime;
        ModAudio.Play(clip, volume, pitch);
    }

    /// <summary>
    /// Open and Close call ModAudio directly with no cooldown, so every call plays.
    /// </summary>
    public static void Open() { Load(); ModAudio.Play(open, 0.6f); }
    public static void Close() { Load(); ModAudio.Play(close, 0.5f); }

    public static void Color(Ink c)
    {
        Load();
        // Blue 1.0, Purple 1.45, Green 0.8. Any other ink value plays at 1.25.
        float pitch = c switch { Ink.Blue => 1.0f, Ink.Purple => 1.45f, Ink.Green => 0.8f, _ => 1.25f };
        ModAudio.Play(colorClick, 0.55f, pitch);
    }

    public static void Blocked() => Play(blocked, 0.4f, ref lastBlocked, 0.15f);

    /// <summary>
    /// Solidify also has no cooldown.
    /// </summary>
    public static void Solidify() { Load(); ModAudio.Play(solid, 0.55f); }

    /// <summary>
    /// The volume is 0.35 + 0.02·speed, clamped to [0.35, 0.9]. Speed 10 gives 0.55, any speed of
    /// 27.5 or more gives 0.9, and a negative speed stays at 0.35.
    /// </summary>
    public static void Land(float speed) => Play(land,
        Mathf.Clamp(0.35f + speed * 0.02f, 0.35f, 0.9f), ref lastLand, 0.08f);

    /// <summary>
    /// Water melting plays quieter and at 0.8 pitch, and it shares the single melt cooldown with
    /// the non-water case.
    /// </summary>
    public static void Melt(bool water) => Play(melt, water ? 0.35f : 0.5f, ref lastMelt, 0.1f, water ? 0.8f : 1.0f);

    public static void Splat() => Play(splat, 0.3f, ref lastSplat, 0.06f);

    public static void Absorb() => Play(absorb, 0.7f, ref lastAbsorb, 0.08f);

    public static void Sizzle() => Play(sizzle, 0.45f, ref lastSizzle, 0.12f);

    public static void Zap(float volume) => Play(zap, 0.6f * volume, ref lastZap, 0.06f);

    /// <summary>
    /// An underside slip is louder and may repeat after 0.12 s. Otherwise the gap is 0.35 s.
    /// </summary>
    public static void Slip(bool underside) => Play(slip, underside ? 0.6f : 0.3f, ref lastSlip, underside ? 0.12f : 0.35f);

    public static void Merge() => Play(merge, 0.55f, ref lastMerge, 0.05f);

    /// <summary>
    /// Each boing gets a random pitch in [0.92, 1.10).
    /// </summary>
    public static void Boing() => Play(boing, 0.6f, ref lastBoing, 0.06f, UnityEngine.Random.Range(0.92f, 1.10f));

    /// <summary>Detonation thud; a larger <paramref name="radius"/> plays it louder and lower.</summary>
    public static void Boom(float radius) => Play(boom,
        Mathf.Clamp(0.55f + radius * 0.06f, 0.6f, 1.0f), ref lastBoom, 0.05f,
        Mathf.Clamp(1.35f - radius * 0.08f, 0.75f, 1.2f));

    /// <summary>
    /// The caller sets the pitch. The 0.04 s gap lets the sound repeat quickly.
    /// </summary>
    public static void Fuse(float pitch) => Play(fuse, 0.4f, ref lastFuse, 0.04f, pitch);

    public static void Flourish() => Play(flourish, 0.55f, ref lastFlourish, 0.1f);

    public static void Unsign() => Play(unsign, 0.35f, ref lastUnsign, 0.1f);

    public static void Whoosh() => Play(whoosh, 0.5f, ref lastWhoosh, 0.08f);

    public static void Crumple() => Play(crumple, 0.55f, ref lastCrumple, 0.08f);

    public static void Chime() => Play(chime, 0.5f, ref lastChime, 0.1f);

    /// <summary>Looping eraser scrape. The caller adjusts the volume.</summary>
    public static AudioSource StartRub()
    {
        Load();
        // Callers must handle a null source here and on failure.
        if (rub == null) return null;
        try
        {
            // Each call creates a new GameObject and source, so the caller owns the returned
            // source and must keep its own reference.
            GameObject go = new GameObject("MitarelMod_PenRub");
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.clip = rub;
            src.loop = true;
            // The loop starts silent and becomes audible only when the caller raises it through
            // SetVolume.
            src.volume = 0f;
            src.Play();
            // The object is destroyed 30 s after creation whatever the caller does, and the loop
            // stops with it.
            UnityEngine.Object.Destroy(go, 30f);
            return src;
        }
        catch (Exception e)
        {
            // A failure is logged at debug level only and turns into a null return.
            Plugin.Log.LogDebug("Dongu calinamadi: " + e.Message);
            return null;
        }
    }

    public static void Fill(bool merged) => Play(fill, 0.6f, ref lastFill, 0.1f, merged ? 1.12f : 1.0f);

    public static void Pop() => Play(pop, 0.55f, ref lastPop, 0.05f);

    public static void Clank(float volume) => Play(clank, 0.5f * volume, ref lastClank, 0.05f);

    public static AudioSource StartScribble()
    {
        Load();
        // This follows the same pattern as StartRub: null when there is no clip, and a new silent
        // looping source otherwise.
        if (scribble == null) return null;
        try
        {
            GameObject go = new GameObject("MitarelMod_PenScribble");
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;   // UI-like, no 3D attenuation
            src.clip = scribble;
            src.loop = true;
            src.volume = 0f;
            src.Play();
            // The same 30 s lifetime applies, so a stroke that runs longer loses its sound.
            UnityEngine.Object.Destroy(go, 30f);
            return src;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Dongu calinamadi: " + e.Message);
            return null;
        }
    }

    /// <summary>Sets a looping source's volume, scaled to the game's volume.</summary>
    public static void SetVolume(AudioSource src, float volume)
    {
        // The volume is multiplied by the game volume and clamped to [0, 1]. For example, 0.8 at a
        // game volume of 0.5 gives 0.4. A null source is ignored.
        if (src != null) src.volume = Mathf.Clamp01(volume * ModAudio.GameVolume());
    }
}
