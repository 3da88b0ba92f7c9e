using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using Example;
using HarmonyLib;
using MiraVia.Abilities.MagicPen;
using MiraVia.Shared;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // What the test files share: running scenario lines, casting the pen, drawing shapes, counters, looks and sounds.
    internal static class TestWorld
    {
        // Shapes as a player draws them: x y offsets from the cursor.
        internal static class Shapes
        {
            internal const string Circle = "0 0 -0.1 0.62 -0.38 1.18 -0.82 1.62 -1.38 1.9 -2 2 -2.62 1.9 -3.18 1.62 -3.62 1.18 -3.9 0.62 -4 0 -3.9 -0.62 -3.62 -1.18 -3.18 -1.62 -2.62 -1.9 -2 -2 -1.38 -1.9 -0.82 -1.62 -0.38 -1.18 -0.1 -0.62 0 0";
            internal const string Star = "0 0 -1.47 -4.52 2.38 -1.73 -2.38 -1.73 1.47 -4.52 0 0";
            internal const string Spiral = "0 0 0.01 0.18 -0.09 0.37 -0.3 0.48 -0.57 0.47 -0.82 0.3 -0.97 0 -0.93 -0.36 -0.69 -0.68 -0.3 -0.85 0.16 -0.79 0.54 -0.49 0.73 0 0.65 0.55 0.28 1 -0.3 1.22 -0.94 1.11 -1.46 0.67 -1.7 0 -1.57 -0.73 -1.06 -1.32 -0.3 -1.58 0.52 -1.42 1.18 -0.85 1.47 0 1.28 0.91 0.64 1.64 -0.3 1.95 -1.31 1.74 -2.09 1.04 -2.43 0 -2.2 -1.1 -1.43 -1.95 -0.3 -2.32 0.89 -2.06 1.81 -1.22 2.2 0";
            internal const string Zigzag = "0 0 1.3 2 2.6 0 3.9 2 5.2 0 6.5 2 7.8 0";
            internal const string Infinity = "0 0 -0.28 0.7 -0.92 1.04 -1.59 1 -2.14 0.74 -2.6 0.39 -3 0 -3.4 -0.39 -3.86 -0.74 -4.41 -1 -5.08 -1.04 -5.72 -0.7 -6 0 -5.72 0.7 -5.08 1.04 -4.41 1 -3.86 0.74 -3.4 0.39 -3 0 -2.6 -0.39 -2.14 -0.74 -1.59 -1 -0.92 -1.04 -0.28 -0.7 0 0";
            internal const string Arrow = "0 0 5 0 3.6 1.3 5 0 3.6 -1.3";
        }

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static Dictionary<string, int> before;

        internal static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        internal static void Do(Scenario s, string lines)
        {
            foreach (string line in lines.Split('\n')) s.Exec(line);
        }

        // Player id casts the pen (slot 1) and presses another ability button until it holds the ink (a pen starts
        // with the colour its player used last).
        internal static void Cast(Scenario s, int id, Ink ink)
        {
            Do(s, $"hold {id} ability1\nrun 1\nrelease {id} ability1\nrun 1");
            while (PenManager.FindSession(id).Color != ink) Do(s, $"hold {id} ability2\nrun 1\nrelease {id} ability2\nrun 1");
        }

        // Notes the Debug* counters; then player 1 stands at (x, 1.7) on a wide floor after `setup`, casts the pen with
        // the ink, moves the cursor by `aim` (triples: stick x, stick y, ticks at 0.4 a tick; it starts 2.4 above him)
        // and draws each shape from where the cursor is then.
        internal static Scenario Draw(int x, Ink ink, string aim, string setup, params string[] shapes)
        {
            before = typeof(PenManager).GetFields(Statics).Where(f => f.FieldType == typeof(int)).ToDictionary(f => f.Name, f => (int)f.GetValue(null));
            Scenario s = Scenario.Run($"platform 0 0 20 1\nplayer 1 {x} 3 1 pad pen\n{setup}\nrun 20");
            Cast(s, 1, ink);
            string[] a = aim.Split(' ');
            for (int i = 0; i + 2 < a.Length; i += 3) Do(s, $"stick 1 {a[i]} {a[i + 1]}\nrun {a[i + 2]}");
            s.Exec("stick 1 none");
            foreach (string shape in shapes)
            {
                Vec2 c = PenManager.FindSession(1).Cursor;
                s.Exec("draw 1 " + string.Join(" ", shape.Split(' ').Select((v, i) =>
                    (double.Parse(v, CultureInfo.InvariantCulture) + (double)(i % 2 == 0 ? c.x : c.y)).ToString(CultureInfo.InvariantCulture))));
            }
            return s;
        }

        // How much a PenManager.Debug* counter rose since Draw began.
        internal static int Rise(string counter) => (int)typeof(PenManager).GetField(counter, Statics).GetValue(null) - before[counter];

        // Calls one of the pen's private status functions (Freeze, Hypnotize, PowerUp), as a special does.
        internal static void Apply(string status, int id) =>
            typeof(PenManager).GetMethod(status, Statics).Invoke(null, new object[] { P(id) });

        internal static List<GameObject> Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.name == name).ToList();

        // A sprite of the procedural art: it has real, partly opaque pixels.
        internal static bool Drawn(Sprite s) => s != null && s.texture.GetPixels32().Any(c => c.a > 0);

        // The voice that played the clip last, while it still plays; else null. The mod's voices are a ring taken in turn.
        internal static AudioSource Voice(string clip)
        {
            Traverse audio = Traverse.Create(typeof(ModAudio));
            AudioSource[] ring = audio.Field<AudioSource[]>("voices").Value;
            int next = audio.Field<int>("nextVoice").Value;
            AudioSource last = Enumerable.Range(1, ring.Length).Select(i => ring[(next - i + ring.Length) % ring.Length])
                .FirstOrDefault(a => a.clip != null && a.clip.name == clip);
            return last != null && last.isPlaying ? last : null;
        }

        // Runs a scenario in an example process of its own (the mod looks its siblings up once, and loaded siblings
        // stay loaded) and returns its printout, one part per print.
        internal static string[] RunExample(string scenario)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, scenario);
            ProcessStartInfo start = new ProcessStartInfo(Environment.ProcessPath) { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(file);
            using Process run = Process.Start(start);
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            File.Delete(file);
            Assert.DoesNotContain("kurulamadi", output);
            return output.Split("--- tick");
        }
    }
}
