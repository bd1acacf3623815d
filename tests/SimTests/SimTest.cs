/*
 * Shared harness for the sim tests. It writes the data file once per process with DataWriter and
 * loads it into the static ErData before every test. Each test gets a fresh Player at the origin
 * on a flat level. Run, Until and Settle step that player at 60 ticks a second with one fixed
 * Input; the Button presets stand for press, hold and same-tick tap.
 */
using System;
using System.IO;
using Lanvevex.Sim;
using Lanvevex.Tools;
using Xunit;

// ErData is static, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimTests
{
    /// <summary>Loads the written data, then steps one player over flat ground at 60 per second.</summary>
    public abstract class SimTest
    {
        /// <summary>
        /// Static, so the file is written once per test process. The directory name carries the
        /// process id, so concurrent test processes write separate files.
        /// </summary>
        protected static readonly string DataPath = Write();
        protected static readonly Button Press = new() { Pressed = true, Held = true };
        protected static readonly Button Hold = new() { Held = true };
        /// <summary>
        /// Pressed and released in the same tick.
        /// </summary>
        protected static readonly Button Tap = new() { Pressed = true, Released = true };
        protected ILevel L = BlockLevel.Flat();
        protected Player P;

        static string Write()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lanvevex-simtests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "lanvevex_data.bin");
            DataWriter.WriteData(path);
            return path;
        }

        protected SimTest()
        {
            // Loaded again for every test instance, so each test starts from the file's contents.
            ErData.Load(DataPath);
            P = new Player(Vec3.Zero);
        }

        protected static Input Stick(float x, float y) => new() { Mv = new Vec2(x, y) };

        protected void Run(int ticks, Input inp = default, Vec3? target = null)
        {
            // The last Step argument is always false here; tests that need it true call Step
            // directly.
            for (int i = 0; i < ticks; i++) P.Step(inp, L, target, false);
        }

        /// <summary>Steps until done holds and returns the ticks taken.</summary>
        protected int Until(Func<bool> done, Input inp = default, Vec3? target = null)
        {
            // Capped at 5000 ticks, about 83 seconds, so a condition that never holds fails the
            // test instead of hanging it.
            for (int i = 0; i < 5000; i++)
            {
                // Checked before stepping, so a condition that already holds returns 0 without a
                // tick.
                if (done()) return i;
                P.Step(inp, L, target, false);
            }
            throw new Xunit.Sdk.XunitException("condition never held");
        }

        protected void Settle() => Until(() => P.State == StateKind.Ground);

        protected ActionId Atk(AttackKind k) => ActionId.Attack(P.Moveset(), k);
    }
}
