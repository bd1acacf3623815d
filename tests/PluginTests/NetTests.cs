/*
 * Runs a second copy of the host program as a server on a loopback port and switches this test
 * world between a client session joined to it and a solo session. Server sets up a temporary data
 * directory, config and process, and talks to the process only through files: commands.txt goes in
 * and results.log comes out. Session swaps the ZNet component to change mode, Until pumps engine
 * frames until a condition holds, and Hit measures one light attack on a training dummy. The tests
 * cover served settings, posing the remote player from its ZDO record, refusing a different data
 * build, and the pose record's round trip.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Lanvevex;
using Lanvevex.Host;
using Lanvevex.Tools;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PluginTests
{
    /// <summary>A server host program over loopback, with this world joining it as the client.</summary>
    [Collection("host")]
    public class NetTests(HostWorld host)
    {
        /// <summary>
        /// Owns one server process and its directory, so it must be disposed. Dispose asks the
        /// process to quit, waits up to 20 s, kills it if it is still running, and then deletes the
        /// directory.
        /// </summary>
        sealed class Server : IDisposable
        {
            /// <summary>
            /// A fresh GUID for each server keeps two servers, or a leftover directory, from
            /// sharing files.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "lanvevex-plugintests-" + Guid.NewGuid().ToString("N"));
            public readonly int Port;
            readonly Process _process;

            public Server(string cfg, Action<string> spoil = null)
            {
                // Binding to port 0 lets the OS pick a free port. The port is read back and the
                // listener is stopped, so the server process can bind that port itself.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                // The data files are written first so that spoil can alter them before the server
                // starts and loads them.
                DataWriter.WriteAll(Dir);
                spoil?.Invoke(Dir);
                Directory.CreateDirectory(Path.Combine(Dir, "config"));
                File.WriteAllText(Path.Combine(Dir, "config", "com.obnovo.lanvevex.cfg"), cfg);
                // Uses DOTNET_HOST_PATH when it is set, and plain dotnet otherwise. The arguments
                // are Host.dll from beside the test assembly, the directory, and server mode on
                // the chosen port.
                _process = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                    [Path.Combine(AppContext.BaseDirectory, "Host.dll"), Dir, "--server", Port.ToString()]);
            }

            /// <summary>
            /// Empty until the server has written results.log.
            /// </summary>
            public string Log => File.Exists(Path.Combine(Dir, "results.log")) ? File.ReadAllText(Path.Combine(Dir, "results.log")) : "";

            /// <summary>
            /// Replaces commands.txt as a whole, so a batch still in the file is overwritten.
            /// </summary>
            public void Command(params string[] lines) => File.WriteAllLines(Path.Combine(Dir, "commands.txt"), lines);

            public void Dispose()
            {
                Command("quit");
                if (!_process.WaitForExit(20000)) _process.Kill();
                _process.Dispose();
                Directory.Delete(Dir, true);
            }
        }

        /// <summary>Frames paced to real time until `done`, at most a minute.</summary>
        static void Until(Func<bool> done)
        {
            // Each pass advances the engine by one World.FrameTime step and then sleeps 15 ms, so
            // the server's traffic has real time to arrive between frames.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 60)
            {
                Engine.Frame(World.FrameTime);
                Thread.Sleep(15);
            }
            // done is checked once more so the failure reflects the state after the last frame.
            Assert.True(done(), "timed out");
        }

        /// <summary>This world's session ends and a new one starts: joining the port, or on its own (0).</summary>
        static void Session(int port)
        {
            var main = ZNet.instance.gameObject;
            Object.Destroy(main.GetComponent<ZNet>());
            ZNet.s_client = port != 0;
            ZNet.s_port = port;
            ZNet.s_address = "127.0.0.1";
            main.AddComponent<ZNet>();
            Engine.Frame(World.FrameTime);
        }

        /// <summary>
        /// Null when no player other than the local one is in the world.
        /// </summary>
        static Player RemotePlayer() => Character.GetAllCharacters().OfType<Player>().FirstOrDefault(p => p != Player.m_localPlayer);

        /// <summary>
        /// Counts every occurrence in the whole host log, so tests take a count before acting and
        /// then wait for it to grow.
        /// </summary>
        int Count(string line) => Regex.Matches(host.Log, Regex.Escape(line)).Count;

        float Hit()
        {
            // Damage is 100000 minus the dummy's hp read from the "near" log line. For example, hp
            // 99980 gives 20. The dummy is cleared afterwards, so every call starts from a fresh
            // one.
            string log = host.Run("near: Training", "target TrainingDummy", "wait 0.3", "press LightAttack", "wait 1.2", "near 5", "clear TrainingDummy");
            // InvariantCulture parses the logged hp with a dot decimal separator whatever the
            // machine locale.
            return 100000f - float.Parse(Regex.Match(log, @"near: TrainingDummy.* hp (\S+),").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void P12_ServerSettingsWhileConnected()
        {
            // The client's own config path. It is read before joining and compared afterwards.
            string cfg = Path.Combine(host.Dir, "config", "com.obnovo.lanvevex.cfg");
            // Away from the server's player at the origin, so it stands in no blow's way.
            host.Run("NoDamageRoll", "setting NoDamageRoll true", "tp 5 0 -5", "log NoDamageRoll");
            string own = File.ReadAllText(cfg);
            using var server = new Server("[6 - Combat (server)]\nDamageScale = 2\n");
            // The baseline count makes the waits below react only to messages from this session.
            int before = Count("balance: using the server's settings");
            try
            {
                Session(server.Port);
                Until(() => Count("balance: using the server's settings") > before);
                Assert.Equal(2f, Settings.DamageScale.Value);
                float served = Hit();
                // A second "using the server's settings" message after this command shows that the
                // change was pushed to the connected client.
                server.Command("setting AdrenalineCostScale 0.5");
                Until(() => Count("balance: using the server's settings") > before + 1);
                Assert.Equal(0.5f, Settings.AdrenalineCostScale.Value);
                // Served values apply in memory only, and the local file stays exactly as it was
                // read.
                Assert.Equal(own, File.ReadAllText(cfg));

                Session(0);
                // Solo again, both values come back to 1 from the local config.
                Assert.Equal(1f, Settings.DamageScale.Value);
                Assert.Equal(1f, Settings.AdrenalineCostScale.Value);
                float mine = Hit();
                // DamageScale 2 on the served hit should roughly double it, for example 40 against
                // 20, giving a ratio of 2. The range allows 10% either way.
                Assert.InRange(served / mine, 1.8f, 2.2f);
            }
            finally
            {
                // Always returns to solo and turns NoDamageRoll off, even after a failed
                // assertion, so later tests in the shared world are not left connected.
                Session(0);
                host.Run("NoDamageRoll", "setting NoDamageRoll false", "log NoDamageRoll");
            }
        }

        [Fact]
        public void P13_RemotePlayerPosed()
        {
            // An empty config leaves the server on its defaults.
            using var server = new Server("");
            try
            {
                Session(server.Port);
                // Waits until the remote player exists and its Controller is active.
                Until(() => RemotePlayer() is { } p && p.GetComponent<Controller>().Active);
                var remote = RemotePlayer().GetComponent<Controller>();
                // The dodge happens on the server, and status then logs its act to the server's
                // results.log.
                server.Command("press Dodge", "wait 0.2", "status");
                Until(() => remote.Sim.State == Lanvevex.Sim.StateKind.Act);
                // The remote's sim takes the record in the server's ZDO through PoseState on its next fixed step.
                var sent = new Lanvevex.Sim.Player(new(0, 0, 0));
                // Decodes the record the server stored under "eh_pose" into a scratch sim, to
                // compare with what the remote's sim takes in.
                Assert.True(PoseState.Read(remote.GetComponent<ZNetView>().GetZDO().GetByteArray("eh_pose".GetStableHashCode()), sent));
                Engine.Frame(0.02f);
                Assert.Equal("Backstep", remote.Sim.Act.Id.ToString());
                Assert.Equal(sent.Act.Id, remote.Sim.Act.Id);
                // The remote's act frame may be up to 3 ahead of the decoded record, but never
                // behind it.
                Assert.InRange(remote.Sim.Act.F - sent.Act.F, 0f, 3f);
                var hips = remote.GetComponentsInChildren<Transform>().First(t => t.name == "Hips");
                // At least one bone under Hips has a rotation away from identity (|w| below
                // 0.9999), which shows the pose reached the skeleton.
                Assert.Contains(hips.GetComponentsInChildren<Transform>(), t => Math.Abs(t.localRotation.w) < 0.9999f);
                Until(() => server.Log.Contains("status:"));
                // The server log is passed as the message so a failure shows it.
                Assert.True(server.Log.Contains("| Act Backstep"), server.Log);
            }
            finally { Session(0); }
            // Once the session has ended, no remote player remains.
            Assert.Null(RemotePlayer());
        }

        [Fact]
        public void P13_OtherDataBuildNotPosed()
        {
            // The walk speed at the head of the data is another value: a data file that loads, with another hash.
            using var server = new Server("", dir =>
            {
                string path = Path.Combine(dir, "lanvevex_data.bin");
                var bytes = File.ReadAllBytes(path);
                // BitConverter writes the float's four bytes in machine byte order, starting at
                // offset 8.
                BitConverter.GetBytes(1.7f).CopyTo(bytes, 8);
                File.WriteAllBytes(path, bytes);
            });
            // The baseline count lets the wait see only the message this session causes.
            int before = Count("has a different Lanvevex data build: shown with Valheim's animation");
            try
            {
                Session(server.Port);
                Until(() => Count("has a different Lanvevex data build: shown with Valheim's animation") > before);
                // The mismatched build leaves the remote player's Controller inactive.
                Assert.False(RemotePlayer().GetComponent<Controller>().Active);
            }
            finally { Session(0); }
        }

        [Fact]
        public void PoseStateRoundTrip()
        {
            // Starts an attack first, so the record carries a live act.
            host.Run("status:", "press LightAttack", "wait 0.2", "status");
            byte[] written = PoseState.Write(Controller.Local.Sim);
            var fresh = new Lanvevex.Sim.Player(new(0, 0, 0));
            Assert.True(PoseState.Read(written, fresh));
            Assert.Equal(Controller.Local.Sim.Act.Id, fresh.Act.Id);
            // Writing the decoded copy must give back identical bytes, so a Read followed by a
            // Write loses nothing.
            Assert.Equal(written, PoseState.Write(fresh));
            // The bytes of a sim that was never touched. Failed reads must leave a sim matching
            // them.
            byte[] untouched = PoseState.Write(new Lanvevex.Sim.Player(new(0, 0, 0)));
            // Three corrupt inputs: one byte short, one extra zero byte, and the first byte
            // replaced by 2. Each must be refused and leave the target sim unchanged.
            foreach (byte[] bad in new byte[][] { written[..^1], [.. written, 0], [2, .. written[1..]] })
            {
                var other = new Lanvevex.Sim.Player(new(0, 0, 0));
                Assert.False(PoseState.Read(bad, other));
                Assert.Equal(untouched, PoseState.Write(other));
            }
            // Waits out the attack so the next test starts in the shared world without it.
            host.Run("status:", "wait 1.5", "status");
        }
    }
}
