/*
 * Starts one host world for the whole test run and gives the tests a channel to it, then checks
 * startup, that channel, the takeover switch and basic movement. HostWorld clears a temp folder
 * named by process, writes a config file, starts World there and runs 30 frames. Run remembers how
 * long results.log is, writes commands.txt, and steps frames until the new text holds a marker, so
 * every command-driven test depends on it. Broken-data startup needs its own process, which Fresh
 * launches on a fresh folder. Test parallelism is off for the whole assembly, and HostCollection
 * shares the one HostWorld across the "host" collection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lanvevex.Host;
using Lanvevex.Tools;
using StandIn;
using Xunit;

// Harmony patches and the engine are process-wide: one world, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    /// <summary>One world for every test, started as the host program starts it.</summary>
    public sealed class HostWorld : IDisposable
    {
        /// <summary>
        /// The process id in the folder name keeps two test runs on one machine from sharing a
        /// folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "lanvevex-plugintests-" + Environment.ProcessId);

        public HostWorld()
        {
            // A folder left from an earlier run with the same process id is removed so results.log
            // starts empty.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            // As a user would set it in the .cfg: the Sprint key sprints, apart from Dodge.
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "config", "com.obnovo.lanvevex.cfg"), "[2 - Controls]\nSeparateSprint = true\n");
            World.Start(Dir);
            // Thirty frames are run at startup so the world is going before the first test.
            for (int i = 0; i < 30; i++) Engine.Frame(World.FrameTime);
        }

        /// <summary>
        /// Reads the whole file on each access, so it always shows everything written so far.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Dir, "results.log"));

        /// <summary>Writes commands.txt, then runs frames until results.log gains `until`; returns what it gained.</summary>
        public string Run(string until, params string[] commands)
        {
            // Only text written after this point is returned.
            int from = Log.Length;
            // With no commands, commands.txt is left as it is and Run just keeps stepping until
            // the marker appears.
            if (commands.Length > 0) File.WriteAllLines(Path.Combine(Dir, "commands.txt"), commands);
            // Stops after 1800 frames even if the marker never came; the caller then gets whatever
            // text was gained, and its assertions fail on that.
            for (int i = 0; i < 1800 && !Log[from..].Contains(until); i++) Engine.Frame(World.FrameTime);
            return Log[from..];
        }

        /// <summary>
        /// Removes the temp folder once every test in the collection is done.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostWorld>;

    [Collection("host")]
    public class JobTests(HostWorld host)
    {
        [Fact]
        public void P1_Start()
        {
            Assert.Contains("loaded 0.7.0", host.Log);
            Assert.Matches(@"data: [1-9]\d* weapons, [1-9]\d* clips", host.Log);
            Assert.DoesNotMatch("patch: .*(not found|failed)", host.Log);
            // A missing animation file must be reported, with the takeover left off.
            string missing = Fresh(dir => File.Delete(Path.Combine(dir, "lanvevex_anims_all.bin")));
            Assert.Contains("missing lanvevex_anims_all.bin", missing);
            Assert.Contains("| off (disabled or no data)", missing);
            // Keeping only the first 200 bytes of the data file must make loading fail, again with
            // the takeover off.
            string truncated = Fresh(dir => File.WriteAllBytes(Path.Combine(dir, "lanvevex_data.bin"), File.ReadAllBytes(Path.Combine(dir, "lanvevex_data.bin"))[..200]));
            Assert.Contains("data failed to load", truncated);
            Assert.Contains("| off (disabled or no data)", truncated);
        }

        /// <summary>The host program in its own process (the patches are process-wide) on data that `spoil` broke.</summary>
        static string Fresh(Action<string> spoil)
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanvevex-plugintests-" + Guid.NewGuid().ToString("N"));
            // The folder is filled with the host's data files before spoil damages one of them.
            DataWriter.WriteAll(dir);
            spoil(dir);
            // The commands end with quit so the process ends by itself.
            File.WriteAllLines(Path.Combine(dir, "commands.txt"), ["wait 0.5", "status", "quit"]);
            // Uses DOTNET_HOST_PATH, or dotnet on the PATH, to run Host.dll on the folder; if the
            // process has not exited after 60 s, it is killed and the test fails.
            using (var p = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), dir, "--fast"]))
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the host did not quit"); }
            string log = File.ReadAllText(Path.Combine(dir, "results.log"));
            Directory.Delete(dir, true);
            return log;
        }

        [Fact]
        public void P2_CommandChannel()
        {
            // Run returns as soon as "first" appears; "second" comes only after "wait 1", so it
            // must not be in that text, which shows that a wait holds back the commands after it.
            Assert.DoesNotContain("second", host.Run("first", "log first", "wait 1", "log second", "nosuch 1", "wait x", "log third", "quit"));
            float t = UnityEngine.Time.time;
            string rest = host.Run("] quit");
            // No new commands are sent; Run keeps stepping until the same batch reaches quit,
            // which takes at least the one second of game time from its wait.
            Assert.True(UnityEngine.Time.time - t >= 0.99f);
            // Newlines become spaces so .* can span lines: the unknown command and the bad wait
            // argument are both logged, and the batch still goes on to third and quit.
            Assert.Matches(@"second\s.*nosuch 1: unknown command\s.*wait x: FormatException.*\s.*third\s.*\] quit", rest.Replace("\n", " "));
            Assert.True(Engine.QuitRequested);
            // quit sets QuitRequested, so it is cleared for the tests that run after this one.
            Engine.QuitRequested = false;
        }

        [Fact]
        public void P3_Takeover()
        {
            Assert.Contains("| on |", host.Run("status:", "status"));
            Assert.Contains("| off (disabled or no data)", host.Run("status:", "setting Enabled false", "wait 0.1", "status"));
            Assert.Contains("| on |", host.Run("status:", "setting Enabled true", "wait 0.1", "status"));
        }

        [Fact]
        public void P4_Movement()
        {
            var start = Status(host.Run("status:", "status"));
            var dodge = Status(host.Run("status:", "press Dodge", "wait 0.3", "status"));
            Assert.Contains("| Act Backstep", dodge.Line);
            // The dodge is a backstep: it costs sim stamina and moves the body back by more than
            // 0.1 m in z.
            Assert.True(dodge.SimStamina < start.SimStamina && dodge.Pos.z < start.Pos.z - 0.1f);
            var sprint = Status(host.Run("status:", "hold Sprint", "stick 0 1 2", "wait 1.5", "status"));
            // Sprinting forward for 1.5 s must cover more than 5 m from where the dodge ended.
            Assert.True(sprint.Pos.z - dodge.Pos.z > 5f, sprint.Line);
            var jump = Status(host.Run("status:", "release Sprint", "press Jump", "wait 0.3", "status"));
            Assert.Contains("| Act Jump(Sprint)", jump.Line);
            Assert.True(jump.Pos.y > 0.1f, jump.Line);
            // The two-second wait lets the jump land before the attack.
            var attack = Status(host.Run("status:", "wait 2", "press LightAttack", "wait 0.2", "status"));
            Assert.Contains("| Act Attack(", attack.Line);
            // The body stands where the sim puts it (the sim's x runs the other way).
            foreach (var s in new[] { start, dodge, sprint, jump, attack })
                Assert.True(Math.Abs(s.Pos.x + s.Sim[0]) < 0.3f && Math.Abs(s.Pos.y - s.Sim[1]) < 0.3f && Math.Abs(s.Pos.z - s.Sim[2]) < 0.3f, s.Line);
        }

        /// <summary>
        /// St is one parsed status line: body position, the sim's position as x, y, z and the sim's
        /// stamina.
        /// </summary>
        record St(string Line, (float x, float y, float z) Pos, float[] Sim, float SimStamina);

        static St Status(string log)
        {
            string line = log.Split('\n').Last(l => l.Contains("status:"));
            // Seven groups: the three body coordinates, the three comma-separated sim coordinates
            // and the sim's stamina before the slash.
            var m = Regex.Match(line, @"pos \((\S+), (\S+), (\S+)\).*\| sim pos (\S+),(\S+),(\S+) stamina (\S+)/");
            Assert.True(m.Success, line);
            // Groups are parsed with the invariant culture so decimal points read the same under
            // any locale.
            float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            return new St(line, (F(1), F(2), F(3)), [F(4), F(5), F(6)], F(7));
        }
    }
}
