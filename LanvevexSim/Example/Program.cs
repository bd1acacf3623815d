// The sim example: a Player against an aggressive Dummy in BlockLevel.Arena(), driven by a script.
//
//   dotnet run --project LanvevexSim/Example -- [script] [data folder]
//
// The script defaults to script.txt beside the program. Without a data folder the data is written
// to a temporary folder first (tools/DataWriter).
//
// Script: one step group per line, "<steps> <words...>", at 60 steps per second; '#' starts a
// comment. A group's inputs last for its steps only:
//   stick X Y   the stick, X right and Y forward (the camera looks along +Z)
//   Dodge Jump Light Heavy Guard Skill   pressed on the first step, held, released on the last
//               ("1 Dodge" is a tap, "40 Heavy" a hold of 40 steps)
//   Crouch TwoHandRight TwoHandLeft NextWeapon NextLeft   on the first step only
//   Walk Lock   walk, lock on to the dummy
using System;
using System.Globalization;
using System.IO;
using Lanvevex.Sim;
using Lanvevex.Tools;

namespace Lanvevex.Sim.Example
{
    public static class Program
    {
        static float _t;

        static void Say(string text) => Console.WriteLine($"{_t,6:0.00}s  {text}");

        static string V(Vec3 v) => $"({v.X:0.00}, {v.Y:0.00}, {v.Z:0.00})";

        static string StateOf(Player p) => p.State switch
        {
            StateKind.Act => $"Act {p.Act.Id}",
            StateKind.Ground => "Ground" + (p.Sprinting ? " sprinting" : "") + (p.Crouching ? " crouching" : "") + (p.Guarding ? " guarding" : ""),
            _ => p.State.ToString(),
        };

        /// <summary>The blade's sampled segments against the dummy's upright capsule.</summary>
        static bool Touches(ActiveHit hit, Dummy d)
        {
            var top = d.Pos + new Vec3(0, Dummy.HEIGHT, 0);
            for (int s = 0; s < Player.SWEEP_STEPS; s++)
                if (SimMath.SegmentDistance(hit.SweepA[s], hit.SweepB[s], d.Pos, top) <= hit.Radius + Dummy.RADIUS) return true;
            return false;
        }

        public static void Main(string[] args)
        {
            string script = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "script.txt");
            string data = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "lanvevex_example");
            if (args.Length < 2) DataWriter.WriteData(Path.Combine(Directory.CreateDirectory(data).FullName, "lanvevex_data.bin"));
            ErData.Load(Path.Combine(data, "lanvevex_data.bin"));

            var level = BlockLevel.Arena();
            var player = new Player(new Vec3(0, 0, 0));
            var dummy = new Dummy(new Vec3(0, 0, 6)) { Aggressive = true };
            Say($"player at {V(player.Pos)} with {ErData.Weapons[player.Weapon].Name} and {ErData.Weapons[player.Left].Name}, dummy at {V(dummy.Pos)}");
            string lastState = StateOf(player), lastAir = "";
            var lastDummy = dummy.State;

            foreach (string raw in File.ReadAllLines(script))
            {
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                int steps = int.Parse(w[0]);
                Console.WriteLine($"{_t,6:0.00}s  > {line}");
                for (int i = 0; i < steps; i++)
                {
                    var inp = new Input();
                    bool first = i == 0, last = i == steps - 1, lockOn = false;
                    Button Press() => new Button { Pressed = first, Held = !last, Released = last };
                    for (int k = 1; k < w.Length; k++)
                        switch (w[k])
                        {
                            case "stick":
                                inp.Mv = new Vec2(float.Parse(w[k + 1], CultureInfo.InvariantCulture), float.Parse(w[k + 2], CultureInfo.InvariantCulture));
                                k += 2;
                                break;
                            case "Dodge": inp.Dodge = Press(); break;
                            case "Jump": inp.Jump = Press(); break;
                            case "Light": inp.Light = Press(); break;
                            case "Heavy": inp.Heavy = Press(); break;
                            case "Guard": inp.Guard = Press(); break;
                            case "Skill": inp.Skill = Press(); break;
                            case "Crouch": inp.Crouch = first; break;
                            case "TwoHandRight": inp.TwoHandRight = first; break;
                            case "TwoHandLeft": inp.TwoHandLeft = first; break;
                            case "NextWeapon": inp.NextWeapon = first; break;
                            case "NextLeft": inp.NextLeft = first; break;
                            case "Walk": inp.Walk = true; break;
                            case "Lock": lockOn = true; break;
                            default: throw new FormatException($"unknown word '{w[k]}' in: {line}");
                        }

                    // The class skill of the weapon in hand, as the plug-in gives it from the data.
                    int held = player.Grip == Grip.TwoHandLeft ? player.Left : player.Weapon;
                    player.Skill = held < ErData.DefaultSkills.Length ? ErData.DefaultSkills[held] : -1;
                    var toDummy = new Vec3(dummy.Pos.X - player.Pos.X, 0, dummy.Pos.Z - player.Pos.Z);
                    player.Step(inp, level, lockOn && dummy.Alive ? dummy.Pos : null, dummy.Hostile && toDummy.Length() < 15);
                    _t += 1f / 60;

                    // The player's live blow against the dummy; a connected hit is marked so it lands once.
                    var hit = player.ActiveHitNow();
                    if (hit != null && dummy.Alive && Touches(hit, dummy))
                    {
                        float damage = hit.Attack * hit.Mv;
                        string tail = dummy.TakeHit(damage, hit.GuardDamage);
                        player.MarkHit();
                        player.HitStop = dummy.HitStop = hit.Stop;
                        Say($"player hits the dummy: {damage:0} damage, {hit.GuardDamage:0} poise, dummy hp {dummy.Hp:0}{tail}");
                    }

                    // The dummy's blow against the player; Connected ends it once it lands.
                    var blow = dummy.Step(player.Pos, player.IsDead);
                    if (blow != null)
                    {
                        var result = player.ReceiveHit(blow, level);
                        if (result is HitResult.Dodged or HitResult.Jumped)
                        {
                            if (!dummy.EvadeLogged) Say($"dummy {(blow.Low ? "low " : "")}{blow.Level} blow: {result}");
                            dummy.EvadeLogged = true;
                        }
                        else if (result != HitResult.Ignored)
                        {
                            dummy.Connected = true;
                            Say($"dummy {(blow.Low ? "low " : "")}{blow.Level} blow: {result}, player hp {player.Hp:0} stamina {player.Stamina:0}");
                        }
                    }

                    string state = StateOf(player);
                    if (state != lastState)
                        Say($"player {state} at {V(player.Pos)} stamina {player.Stamina:0}{(player.Invincible() ? " (invincible)" : "")}");
                    string air = player.AirAttackState is AirAttack a ? $"{(a.Paired ? "paired" : a.Heavy ? "heavy" : "light")} jump attack" : "";
                    if (air != lastAir && air != "") Say($"player starts a {air} stamina {player.Stamina:0}");
                    if (dummy.State != lastDummy)
                        Say($"dummy {dummy.State}{(dummy.State == DState.Windup ? $" ({(dummy.Low ? "low " : "")}{dummy.Level})" : "")} hp {dummy.Hp:0} poise {dummy.Poise:0}");
                    (lastState, lastAir, lastDummy) = (state, air, dummy.State);
                }
                Console.WriteLine($"        = player {V(player.Pos)} hp {player.Hp:0} stamina {player.Stamina:0} grip {player.Grip} {ErData.Weapons[player.Weapon].Name}, dummy {dummy.State} hp {dummy.Hp:0}");
            }
        }
    }
}
