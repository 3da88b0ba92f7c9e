/*
 * Drives the game from a text script with no one playing. Run resets the shared static game state:
 * the round, players, physics, engine host, clock, level, settings and the pen's remembered
 * colours. It then starts a round and feeds each line to Exec, which splits the line into words
 * and dispatches on the first one. Input is faked by writing into each player's Held input profile
 * (or the Player's mouse fields), which later frames read. Draw closes a loop by re-aiming the
 * stick every frame until the pen's cursor reaches each target. Every print appends a Report
 * snapshot to Printed and to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BoplFixedMath;
using HarmonyLib;
using MiraVia;
using MiraVia.Abilities.MagicPen;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Runs a scenario: one command a line, '#' starts a comment. The host's part only: it builds the level and the
    /// players, holds their buttons, runs the game loop and prints what happened.
    /// </summary>
    public class Scenario
    {
        /// <summary>
        /// Static, so it holds across every Run in the process and the DLL is loaded at most once.
        /// </summary>
        private static bool loaded;
        private readonly StringBuilder printed = new StringBuilder();

        /// <summary>Loads the plug-in once per process, the way BepInEx does.</summary>
        public static void EnsurePluginLoaded()
        {
            // Loading is also skipped when patches under the plug-in's Guid already exist, that
            // is, when the plug-in was loaded another way.
            if (loaded || Harmony.HasAnyPatches(Plugin.Guid)) return;
            // Set before the load, so a load that throws is not tried again on a later Run.
            loaded = true;
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "MiraVia.MagicPen.dll"));
        }

        /// <summary>Resets the game (a new level, clock at zero), starts a round and runs every command of the text.</summary>
        public static Scenario Run(string text)
        {
            EnsurePluginLoaded();
            // A round left running by an earlier scenario is ended while its players and bodies
            // still exist; the clears below then remove them.
            if (RoundManager.IsRoundRunning) RoundManager.EndRound();
            PlayerHandler.Clear();
            DetPhysics.Clear();
            EngineHost.Clear();
            // The clock restarts, so the first report of every scenario counts ticks and time from
            // zero.
            Updater.SimulationTicks = 0;
            Updater.SimTimePassed = Fix.Zero;
            // The default level, used when the script has no level command.
            SceneBounds.SetLevel(LevelType.grass, (Fix)(-10));
            Settings.Get().Language = Language.English;
            Settings.Get().SfxVolume = 1f;
            // A scenario is a new game: the colours the pen remembers across rounds start empty, as in a new process.
            Traverse.Create(typeof(PenManager)).Field<Dictionary<int, Ink>>("lastColor").Value.Clear();
            // The round is already running when the first command executes, so player, spawn and
            // run commands all act inside it.
            RoundManager.StartRound();
            Scenario s = new Scenario();
            // A '\r' left by Windows line ends is whitespace, so Exec's split drops it.
            foreach (string line in text.Split('\n')) s.Exec(line);
            return s;
        }

        /// <summary>Everything the print commands wrote.</summary>
        public string Printed => printed.ToString();

        /// <summary>Runs one command.</summary>
        public void Exec(string line)
        {
            // Everything from the first '#' on is ignored, even inside a word: "run 5 # settle"
            // yields the words "run" and "5".
            int hash = line.IndexOf('#');
            // A null separator splits on any whitespace, and empty entries are dropped, so runs of
            // spaces and tabs are fine.
            string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and comment-only lines do nothing.
            if (w.Length == 0) return;
            switch (w[0].ToLowerInvariant())
            {
                case "level":
                    // "level none" and "level space" need no number. Any other name picks grass
                    // and reads w[2], so "level lava 3" gives grass with 3.
                    bool dry = w[1] == "none" || w[1] == "space";
                    SceneBounds.SetLevel(dry ? LevelType.space : LevelType.grass, dry ? (Fix)(-1000) : F(w[2]));
                    break;
                case "platform":
                    // Takes two coordinate pairs and an optional fifth number, which is 0.5 when
                    // left out.
                    Spawner.Platform(V(w[1], w[2]), V(w[3], w[4]), w.Length > 5 ? F(w[5]) : (Fix)0.5);
                    break;
                case "moving":
                    Spawner.MovingPlatform(V(w[1], w[2]), V(w[3], w[4]), F(w[5]), V(w[6], w[7]), F(w[8]));
                    break;
                case "player":
                    AddPlayer(w);
                    break;
                case "hold":
                case "release":
                    // Each word after the id is one button, so "hold 1 d jump" presses two at
                    // once. Buttons stay down across run commands until released.
                    for (int i = 2; i < w.Length; i++) Press(P(w[1]), w[i].ToLowerInvariant(), w[0] == "hold");
                    break;
                case "stick":
                    // Joystick angle byte 0 is a still stick; Draw resets it the same way.
                    // Otherwise the x y pair is turned into an angle byte.
                    P(w[1]).Held.joystickAngleByte = w[2] == "none" ? (byte)0 : Player.InputProfile.JoyStickAngleByteFromVector(V(w[2], w[3]));
                    break;
                case "mouse":
                    // Parsed as invariant floats so "1.5" reads the same under any locale.
                    P(w[1]).MouseWorld = new Vector2(float.Parse(w[2], CultureInfo.InvariantCulture), float.Parse(w[3], CultureInfo.InvariantCulture));
                    break;
                case "language":
                    Settings.Get().Language = Enum.Parse<Language>(w[1], true);
                    break;
                case "volume":
                    Settings.Get().SfxVolume = float.Parse(w[1], CultureInfo.InvariantCulture);
                    break;
                case "spawn":
                    Spawns.Spawn(w[1], w[2..]);
                    break;
                case "draw":
                    Draw(w);
                    break;
                case "run":
                    // Runs the frame loop the given number of times; zero or a negative count runs
                    // none.
                    for (int i = int.Parse(w[1], CultureInfo.InvariantCulture); i > 0; i--) Updater.RunFrame();
                    break;
                case "siblings":
                    Siblings(w);
                    break;
                case "endround":
                    RoundManager.EndRound();
                    break;
                case "print":
                    string report = Report();
                    printed.Append(report);
                    // The same text goes to Printed and to standard output.
                    Console.Write(report);
                    break;
                default:
                    // Run does not catch this, so an unknown command stops the scenario and the
                    // lines after it are never run.
                    throw new InvalidDataException("Unknown scenario command: " + line.Trim());
            }
        }

        /// <summary>The state as a debug overlay would show it.</summary>
        public string Report()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"--- tick {Updater.SimulationTicks}, time {N(Updater.SimTimePassed)}");
            // With no player handler the list is empty and no player lines are written.
            foreach (Player p in PlayerHandler.Get()?.PlayerList() ?? new List<Player>())
            {
                PlayerPhysics physics = p.Slime != null ? p.Slime.playerPhysics : null;
                string ground = physics != null && physics.IsGrounded() ? "grounded on " + physics.getAttachedGround().name : "airborne";
                // A negative KilledBy means no killer, and the suffix is left out.
                string killer = p.KilledBy >= 0 ? ", killed by " + p.KilledBy : "";
                sb.AppendLine($"player {p.Id}: {(p.IsAlive ? "alive" : "dead")}, at ({N(p.Position.x)}, {N(p.Position.y)}), {ground}{killer}");
            }
            // The false argument leaves inactive objects out; bodies whose name starts with
            // "MitarelMod_" are not listed.
            foreach (BoplBody b in UnityEngine.Object.FindObjectsOfType<BoplBody>(false))
                if (!b.name.StartsWith("MitarelMod_"))
                    sb.AppendLine($"{b.name}: at ({N(b.position.x)}, {N(b.position.y)}), moving ({N(b.velocity.x)}, {N(b.velocity.y)})");
            foreach (PenManager.Session se in PenManager.Sessions)
                sb.AppendLine($"session of {se.PlayerId}: {se.Color}, tank {N(se.Tank)}, cursor ({N(se.Cursor.x)}, {N(se.Cursor.y)}){(se.Drawing ? ", drawing" : "")}");
            foreach (PenManager.Stroke st in PenManager.Strokes)
                sb.AppendLine($"stroke {st.Id} of {st.Owner}: {st.Color} {st.State}{(st.Special != Special.None ? " " + st.Special : "")}{(st.Closed ? " closed" : "")}, {st.Segs.Count} segments, at ({N(st.Pivot.x)}, {N(st.Pivot.y)})");
            foreach (PenManager.Puddle pu in PenManager.Puddles) sb.AppendLine($"puddle {pu.Color} at ({N(pu.Pos.x)}, {N(pu.Pos.y)})");
            foreach (PenManager.Drop d in PenManager.Drops) sb.AppendLine($"drop {d.Color} at ({N(d.Pos.x)}, {N(d.Pos.y)})");
            foreach (PenManager.Slick sl in PenManager.Slicks) sb.AppendLine($"slick {sl.Color} at x {N(sl.X)}{(sl.Frozen ? ", frozen" : "")}");
            foreach (PenManager.Sign sg in PenManager.Signs) sb.AppendLine($"sign on {sg.PlayerId} by {sg.Owner}: {sg.Color}");
            foreach (PenManager.Status su in PenManager.Statuses)
                sb.AppendLine($"status of {su.PlayerId}: frozen {N(su.Frozen)}, hypno {N(su.Hypno)}, power {N(su.Power)}, hangover {N(su.Hangover)}");
            foreach (LaserBeamLook l in UnityEngine.Object.FindObjectsOfType<LaserBeamLook>(false))
                sb.AppendLine($"laser from ({N(l.beam.position.x)}, {N(l.beam.position.y)}): its look ends after {N(l.distance)}{(l.reflects ? ", reflected off the water" : "")}");
            Camera camera = Camera.main;
            // Camera coordinates are floats, so they are formatted directly rather than through N.
            if (camera != null) sb.AppendLine($"camera at ({camera.transform.position.x:0.00}, {camera.transform.position.y:0.00})");
            foreach (AudioSource a in UnityEngine.Object.FindObjectsOfType<AudioSource>(false))
                if (a.isPlaying && a.volume > 0f) sb.AppendLine($"sound {a.clip.name}: volume {a.volume:0.00}");
            // The Debug* counters, read the way a debug overlay would.
            foreach (Type t in new[] { typeof(PenManager), typeof(PenAim) })
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.Name.StartsWith("Debug") && f.FieldType == typeof(int) && (int)f.GetValue(null) != 0)
                        sb.AppendLine($"{f.Name} = {f.GetValue(null)}");
            return sb.ToString();
        }

        // draw <id> x y [x y ...]: holds the pen's button and steers the stick so the pen's cursor passes through each
        // point in turn, as a player watching the cursor does; then lets go.
        private static void Draw(string[] w)
        {
            Player p = P(w[1]);
            // Drawing needs a pen session already open for the player; without one the command
            // throws.
            PenManager.Session s = PenManager.FindSession(p.Id) ?? throw new InvalidDataException("No pen session for " + w[1]);
            // Session.Button counts from zero while the button names count from one: Button 1
            // presses "ability2".
            string button = "ability" + (s.Button + 1);
            Press(p, button, true);
            // Coordinates are read in pairs; an odd trailing word is ignored.
            for (int i = 2; i + 1 < w.Length; i += 2)
            {
                Vec2 target = V(w[i], w[i + 1]);
                // Each point gets at most 600 frames. The loop also stops once the session ends or
                // is replaced; the points after that then run no frames.
                for (int guard = 0; guard < 600 && PenManager.FindSession(p.Id) == s; guard++)
                {
                    Vec2 to = target - s.Cursor;
                    // Within 0.25 counts as reached. A cursor at (1, 0) with target (1.2, 0) is
                    // 0.2 away, so the next point starts.
                    if (Vec2.Magnitude(to) < (Fix)0.25) break;
                    // Only the direction of the offset survives in the angle byte, so the cursor
                    // moves at the pen's own speed.
                    p.Held.joystickAngleByte = Player.InputProfile.JoyStickAngleByteFromVector(to);
                    Updater.RunFrame();
                }
            }
            p.Held.joystickAngleByte = 0;
            Press(p, button, false);
            // One more frame so the game sees the release and the stick at rest.
            Updater.RunFrame();
        }

        // siblings: loads the sibling abilities' assembly (once); it comes first, so the plug-in's Start, at the first
        // frame, finds them for the patches that look them up by name. With more words a sibling acts:
        // "bolt x y vx vy" (a CancerBeam bolt), "freeze x y dx dy" (a FreezeRay shot), "berserk <id> seconds" (SelfStab).
        private static void Siblings(string[] w)
        {
            // An assembly already loaded under that name is reused, so repeated "siblings"
            // commands load it once.
            Assembly asm = Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "MiraVia.Siblings");
            asm ??= Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MiraVia.Siblings.dll"));
            // A bare "siblings" only loads the assembly.
            if (w.Length == 1) return;
            (string type, string method, object[] args) = w[1] switch
            {
                "bolt" => ("CancerBeam.CancerBolts", "Fire", new object[] { V(w[2], w[3]), V(w[4], w[5]) }),
                "freeze" => ("FreezeRay.FreezeManager", "Shoot", new object[] { V(w[2], w[3]), V(w[4], w[5]) }),
                "berserk" => ("SelfStab.SelfStabManager", "Stab", new object[] { int.Parse(w[2], CultureInfo.InvariantCulture), F(w[3]) }),
                _ => throw new InvalidDataException("Unknown sibling action: " + w[1]),
            };
            // The named type is looked up under "MiraVia.Abilities." and its public static method
            // is invoked with no instance. "bolt 0 5 10 0" calls CancerBolts.Fire with (0, 5) and
            // (10, 0).
            asm.GetType("MiraVia.Abilities." + type).GetMethod(method).Invoke(null, args);
        }

        // player <id> <x> <y> <team> <pad|mouse> [ability ...]   ("pen" = the entry "Magic Pen")
        private static void AddPlayer(string[] w)
        {
            // Only the exact word "mouse" makes a mouse player; "pad" or anything else gives
            // false.
            Player p = PlayerHandler.AddPlayer(int.Parse(w[1], CultureInfo.InvariantCulture), V(w[2], w[3]),
                int.Parse(w[4], CultureInfo.InvariantCulture), w[5] == "mouse");
            // The mouse starts on the player's own position rather than at the origin.
            p.MouseWorld = (Vector2)p.Position;
            for (int i = 6; i < w.Length; i++)
            {
                // "pen" in any letter case maps to the entry name; other names are looked up
                // exactly as written.
                string name = w[i].ToLowerInvariant() == "pen" ? "Magic Pen" : w[i];
                NamedSprite entry = SteamManager.instance.Find(name);
                // An unknown name and an AddAbility that returns null both throw.
                if (entry == null || p.Slime.AddAbility(entry.associatedGameObject) == null)
                {
                    throw new InvalidDataException("No ability named " + name);
                }
            }
        }

        /// <summary>
        /// Button names are matched case-sensitively. Exec lower-cases them before calling, and
        /// Draw passes "abilityN".
        /// </summary>
        private static void Press(Player p, string button, bool down)
        {
            Player.InputProfile h = p.Held;
            switch (button)
            {
                case "a": h.a_IS_DOWN = down; break;
                case "d": h.d_IS_DOWN = down; break;
                case "w": h.w_IS_DOWN = down; break;
                case "s": h.s_IS_DOWN = down; break;
                case "jump": h.jumpButton_IS_DOWN = down; break;
                case "start": h.startButton_IS_DOWN = down; break;
                case "select": h.selectButton_IS_DOWN = down; break;
                case "ability1": h.firstAbilityButton_IS_DOWN = down; break;
                case "ability2": h.secondAbilityButton_IS_DOWN = down; break;
                case "ability3": h.thirdAbilityButton_IS_DOWN = down; break;
                // The mouse buttons live on the Player, not on the Held input profile.
                case "left": p.MouseLeft = down; break;
                case "right": p.MouseRight = down; break;
                default: throw new InvalidDataException("Unknown button: " + button);
            }
        }

        /// <summary>
        /// Throws when there is no player handler as well as when no player has that id.
        /// </summary>
        private static Player P(string id) =>
            PlayerHandler.Get()?.GetPlayer(int.Parse(id, CultureInfo.InvariantCulture)) ?? throw new InvalidDataException("No player " + id);

        /// <summary>
        /// Parsed as a double in the invariant culture, then converted to Fix, so "-0.5" reads the
        /// same under every locale.
        /// </summary>
        private static Fix F(string s) => (Fix)double.Parse(s, CultureInfo.InvariantCulture);

        private static Vec2 V(string x, string y) => new Vec2(F(x), F(y));

        /// <summary>
        /// Two decimals in the invariant culture: 2.5 prints as "2.50".
        /// </summary>
        private static string N(Fix f) => ((double)f).ToString("0.00", CultureInfo.InvariantCulture);
    }
}
