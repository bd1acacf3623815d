/*
 * Builds a synthetic data set in memory and writes it as the two binary files the sim and the clip
 * loader read. Build turns the Weapons and Skills tables, the attack shapes of ShapeOf and
 * SkillShape, and fixed movement actions into a Model of actions, air attacks, swaps and clip
 * motions. WriteData serialises the tables in a fixed field order with length-prefixed strings and
 * row tables. WriteAnims calls Build again for its clip names, adds the chooser's own clips, and
 * bakes each motion into quantised bone rotations and positions on a procedural skeleton. Because
 * both writers rebuild from the same tables, every clip an action names has a clip written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using Lanvevex.Sim;

namespace Lanvevex.Tools
{
    /// <summary>
    /// Writes lanvevex_data.bin (EHDT 7, the layout ErData.Load reads) and lanvevex_anims_all.bin
    /// (EHAN 2, the layout Clips.Load reads) in their plainest working form: made-up but plausible
    /// values in frames at 30 per second, every action the sim starts, and a short clip for every
    /// clip name the data and the chooser use.
    /// </summary>
    public static class DataWriter
    {
        /// <summary>
        /// The optional first argument is the output directory, created if missing; without it the
        /// files go to the current directory.
        /// </summary>
        public static void Main(string[] args) => WriteAll(args.Length > 0 ? args[0] : ".");

        public static void WriteAll(string dir)
        {
            Directory.CreateDirectory(dir);
            WriteData(Path.Combine(dir, "lanvevex_data.bin"));
            WriteAnims(Path.Combine(dir, "lanvevex_anims_all.bin"));
        }

        // Name, category, attack, weight, stance bytes (one hand, two hands), size (0 light, 1
        // medium, 2 great, -1 no moveset), light chain length, blade reach in metres, class skill.
        static readonly (string Name, byte Cat, float Attack, float Weight, byte S1, byte S2, int Size, int Chain, float Reach, string Skill)[] Weapons =
        [
            ("Fist", 42, 60, 0, 0, 0, 0, 6, 0.15f, "Kick"),
            ("Longsword", 3, 120, 4, 0, 1, 1, 4, 0.9f, "Square Off"),
            ("Claymore", 5, 150, 9, 1, 1, 2, 3, 1.3f, "Stamp"),
            ("Dagger", 1, 80, 1.5f, 0, 1, 0, 6, 0.3f, null),
            ("Morning Star", 16, 125, 5, 0, 1, 1, 4, 0.7f, "Kick"),
            ("Great Hammer", 17, 170, 12, 2, 2, 2, 3, 1.1f, "Kick"),
            ("Hand Axe", 14, 115, 3.5f, 0, 1, 1, 4, 0.6f, "Wild Strikes"),
            ("Greataxe", 15, 175, 14, 2, 2, 2, 3, 1.1f, "Wild Strikes"),
            ("Halberd", 24, 140, 8, 3, 3, 2, 3, 1.8f, "Charge Forth"),
            ("Smithscript Spear", 20, 110, 5, 3, 3, 1, 4, 1.8f, "Impaling Thrust"),
            ("Claw", 53, 70, 1.5f, 0, 0, 0, 6, 0.25f, null),
            ("Curved Sword", 7, 115, 3.5f, 0, 1, 1, 5, 0.85f, "Spinning Slash"),
            ("Reaper", 25, 140, 8, 3, 3, 2, 3, 1.5f, "Spinning Slash"),
            ("Smithscript Axe", 14, 110, 4, 0, 1, 1, 4, 0.6f, "Wild Strikes"),
            ("Torch", 87, 60, 1, 0, 0, 1, 3, 0.6f, null),
            ("Shield", 65, 0, 4, 0, 0, -1, 0, 0, null),
        ];
        /// <summary>
        /// An index into Weapons; it is written first among the four header indices.
        /// </summary>
        const int DEFAULT_WEAPON = 1;

        // Name, stance, adrenaline figures and the full kinds it has; each gets its weak form
        // where AttackKind has one.
        static readonly (string Name, bool Stance, float[] Fp, AttackKind[] Kinds)[] Skills =
        [
            ("Kick", false, [0, 6, -1, -1], [AttackKind.Skill1]),
            ("Spinning Slash", false, [0, 10, -1, 5], [AttackKind.Skill1, AttackKind.Skill2]),
            ("Square Off", false, [0, 8, -1, -1], [AttackKind.Skill1, AttackKind.SkillLight, AttackKind.SkillHeavy]),
            ("Unsheathe", true, [0, 10, -1, 4], [AttackKind.SkillStance, AttackKind.SkillLoop, AttackKind.SkillStanceEnd, AttackKind.SkillLight, AttackKind.SkillHeavy]),
            ("Wild Strikes", false, [0, 8, -1, 4], [AttackKind.Skill1, AttackKind.Skill2, AttackKind.Skill3]),
            ("Stamp", false, [0, 10, 14, 6], [AttackKind.Skill1, AttackKind.SkillRelease]),
            ("Charge Forth", false, [0, 10, -1, -1], [AttackKind.Skill1]),
            ("Impaling Thrust", false, [0, 8, -1, -1], [AttackKind.Skill1, AttackKind.SkillBack, AttackKind.SkillLeft, AttackKind.SkillRight]),
            ("Ice Spear", false, [0, 12, -1, -1], [AttackKind.Skill1]),
            ("Bloody Slash", false, [0, 0, -1, -1], [AttackKind.Skill1]),
            ("Palm Blast", false, [0, 8, -1, -1], [AttackKind.Skill1]),
            ("Black Flame Tornado", false, [0, 18, -1, -1], [AttackKind.Skill1]),
            ("Flame of the Redmanes", false, [0, 15, -1, -1], [AttackKind.Skill1]),
            ("Hoarfrost Stomp", false, [0, 12, -1, -1], [AttackKind.Skill1]),
            ("Lightning Slash", false, [0, 15, -1, -1], [AttackKind.Skill1]),
            ("Chilling Mist", false, [0, 10, -1, -1], [AttackKind.Skill1]),
        ];

        /// <summary>
        /// A clip's motion in degrees: leg and arm cycle, knee bend, body pitch, spine twist, right
        /// and left arm swing, raised left arm, and the pelvis drop in metres. Cycle loops the limbs;
        /// Hold keeps the end pose instead of returning to rest.
        /// </summary>
        record struct M(float Legs = 0, float Arms = 0, float Crouch = 0, float Pitch = 0, float Twist = 0,
            float Right = 0, float Left = 0, float Guard = 0, float Drop = 0, bool Cycle = false, bool Hold = false);

        /// <summary>
        /// An attack's shape for a light weapon: total, first hit and its length (frames), hit count,
        /// motion value, poise factor, forward step (m), charge end, downward swing, hand (1
        /// right, -1 left, 0 both: left first), and throw (3: a skill's bullet).
        /// </summary>
        record struct S(float Total, float Hit, float Len, int Hits, float Mv, float Poise, float Step,
            float ChargeTo = 0, bool Down = false, int Hand = 1, byte Throw = 0);

        /// <summary>
        /// Collects everything Build produces. Clips is keyed by clip name, so a later entry under
        /// the same name replaces the earlier motion.
        /// </summary>
        sealed class Model
        {
            public readonly List<(ActionId Id, ActionDef Def)> Actions = [];
            public readonly List<(byte W, byte G, byte K, AirAttackDef Def)> Airs = [];
            public readonly List<SwapDef> Swaps = [];
            public readonly Dictionary<string, M> Clips = [];

            /// <summary>
            /// An action and the motion for its clip are always added together, so every written
            /// action has a clip.
            /// </summary>
            public void Add(ActionId id, ActionDef d, M m) { Actions.Add((id, d)); Clips[d.Source] = m; }
        }

        /// <summary>
        /// Category padded to three digits and id to six; Clip(0, 5000) gives "a000_005000".
        /// </summary>
        static string Clip(int category, int id) => $"a{category:000}_{id:000000}";

        static S ShapeOf(AttackKind k)
        {
            string n = k.ToString();
            // A weak kind reuses its full kind's shape with motion value and poise cut to 0.6.
            // Skill1Weak gets Skill1's Mv of 1.4 × 0.6 = 0.84.
            if (n.EndsWith("Weak")) { var s = ShapeOf(Enum.Parse<AttackKind>(n[..^4])); return s with { Mv = s.Mv * 0.6f, Poise = s.Poise * 0.6f }; }
            // The chain position comes from the final digit of the name, so Light3 gives 2 and a
            // motion value of 1 + 0.05 × 2 = 1.1. Only the light branch uses it.
            int chain = n[^1] - '1';
            if (n.StartsWith("Light")) return new S(28, 8, 4, 1, 1 + 0.05f * chain, 1, 0.25f);
            if (n.StartsWith("LeftLight")) return new S(28, 8, 4, 1, 0.8f, 0.8f, 0.3f, Hand: -1);
            if (n.StartsWith("PairedLight")) return new S(30, 8, 3, 2, 0.7f, 0.8f, 0.4f, Hand: 0);
            return k switch
            {
                AttackKind.Heavy1 => new S(40, 16, 5, 1, 1.6f, 2, 0.5f, Down: true),
                AttackKind.Heavy2 => new S(40, 14, 5, 1, 1.7f, 2, 0.5f, Down: true),
                AttackKind.Heavy1Charge or AttackKind.Heavy2Charge => new S(56, 28, 5, 1, 2.4f, 3, 0.5f, 22, true),
                AttackKind.Feint1 or AttackKind.Feint2 => new S(18, 0, 0, 0, 0, 0, -0.3f),
                AttackKind.RunLight => new S(32, 10, 4, 1, 1.1f, 1.2f, 1.4f),
                AttackKind.RunHeavy => new S(44, 16, 5, 1, 1.8f, 2.2f, 1.6f, Down: true),
                AttackKind.RollAttack => new S(28, 8, 4, 1, 1, 1, 0.6f),
                AttackKind.BackstepAttack => new S(28, 8, 4, 1, 1, 1, 0.8f),
                AttackKind.CrouchAttack => new S(26, 7, 4, 1, 0.9f, 0.8f, 0.2f),
                AttackKind.GuardCounter => new S(40, 12, 5, 1, 2, 2.5f, 0.4f, Down: true),
                AttackKind.JumpLightLand => new S(26, 4, 4, 1, 1.2f, 1.5f, 0.2f, Down: true),
                AttackKind.JumpLightLandShort => new S(16, 1, 3, 1, 1.2f, 1.5f, 0, Down: true),
                AttackKind.JumpHeavyLand => new S(34, 4, 5, 1, 1.8f, 2.2f, 0.2f, Down: true),
                AttackKind.JumpHeavyLandShort => new S(20, 1, 4, 1, 1.8f, 2.2f, 0, Down: true),
                AttackKind.PairedRun => new S(34, 10, 3, 2, 0.8f, 0.9f, 1.4f, Hand: 0),
                AttackKind.PairedRoll or AttackKind.PairedBackstep => new S(30, 8, 3, 2, 0.7f, 0.8f, 0.6f, Hand: 0),
                AttackKind.PairedJumpLand => new S(28, 4, 3, 2, 0.9f, 1.2f, 0.2f, Down: true, Hand: 0),
                AttackKind.PairedJumpLandShort => new S(18, 1, 3, 2, 0.9f, 1.2f, 0, Down: true, Hand: 0),
                AttackKind.Skill1 or AttackKind.Skill2 => new S(30, 10, 5, 1, 1.4f, 2.2f, 0.3f),
                AttackKind.Skill3 => new S(32, 12, 5, 1, 1.7f, 2.5f, 0.4f, Down: true),
                AttackKind.SkillLight => new S(26, 6, 4, 1, 1.5f, 2.2f, 0.5f),
                AttackKind.SkillHeavy => new S(34, 10, 5, 1, 1.9f, 2.8f, 0.6f, Down: true),
                AttackKind.SkillRelease => new S(28, 6, 5, 1, 2, 3, 0, Down: true),
                AttackKind.SkillBack => new S(30, 10, 5, 1, 1.4f, 2.2f, -0.8f),
                AttackKind.SkillLeft or AttackKind.SkillRight => new S(30, 10, 5, 1, 1.4f, 2.2f, 0.2f),
                AttackKind.SkillStanceEnd => new S(12, 0, 0, 0, 0, 0, 0),
                _ => new S(20, 0, 0, 0, 0, 0, 0), // SkillStance, SkillLoop
            };
        }

        /// <summary>Skill-specific changes to the plain shape.</summary>
        static S SkillShape(string skill, AttackKind k)
        {
            var s = ShapeOf(k);
            // Weak Skill1 counts as first too, so the weak cast keeps the skill's extra hits and
            // timing.
            bool first = k is AttackKind.Skill1 or AttackKind.Skill1Weak;
            if (skill == "Spinning Slash" && first) return s with { Hits = 2, Len = 4 };
            if (skill == "Charge Forth" && first) return s with { Total = 40, Hit = 14, Len = 6, Step = 3 };
            if (skill == "Stamp" && first) return s with { Total = 46, Hit = 26, ChargeTo = 20, Down = true };
            // Applies to every kind of this skill, so the back thrust's -0.8 step becomes -0.4.
            if (skill == "Impaling Thrust") return s with { Step = s.Step + 0.4f };
            // The plug-in makes these skills' effects at their bullet; a weak cast only swings.
            if (skill is "Ice Spear" or "Palm Blast" or "Black Flame Tornado" or "Flame of the Redmanes" or "Hoarfrost Stomp"
                or "Lightning Slash" or "Chilling Mist" && !k.ToString().EndsWith("Weak")) return s with { Throw = 3 };
            return s;
        }

        /// <summary>
        /// Rows of hilt and tip (x left, y up, z forward), one per frame from floor(from): a downward
        /// swing comes from overhead to the front, a flat one sweeps across from the swinging hand's
        /// side.
        /// </summary>
        static float[][] Blade(float from, float to, float reach, bool down, int hand)
        {
            // One row per whole frame from floor(from) to ceil(to). Hit frames 8.4 to 12.6 give 13
            // - 8 + 1 = 6 rows.
            int n = (int)MathF.Ceiling(to) - (int)MathF.Floor(from) + 1;
            var rows = new float[n][];
            // The pivot sits 0.2 m toward the swinging hand's side at chest height.
            var pivot = new Vector3(hand < 0 ? 0.2f : -0.2f, 1.3f, 0.1f);
            for (int i = 0; i < n; i++)
            {
                // t runs from 0 to 1 across the rows; a single row takes the end pose.
                float t = n > 1 ? i / (n - 1f) : 1;
                // A downward swing turns from 10° to 120°. A flat one sweeps 140°, toward the
                // other side from the swinging hand's.
                float a = (down ? 10 + 110 * t : (hand < 0 ? 70 - 140 * t : -70 + 140 * t)) * MathF.PI / 180;
                var dir = down ? new Vector3(0, MathF.Cos(a), MathF.Sin(a)) : new Vector3(MathF.Sin(a), -0.1f, MathF.Cos(a));
                // The hilt sits 0.45 m out along the blade direction, and the tip sits reach
                // metres beyond it.
                var hilt = pivot + dir * 0.45f;
                var tip = pivot + dir * (0.45f + reach);
                rows[i] = [hilt.X, hilt.Y, hilt.Z, tip.X, tip.Y, tip.Z];
            }
            return rows;
        }

        /// <summary>
        /// One motion row (left, up, forward) per frame: the step eases in over the first part of
        /// the action and then holds, as MotionAt clamps to the last row.
        /// </summary>
        static float[][] Motion(float until, float forward, float left = 0)
        {
            // At least two rows. Motion up to 12.6 frames gives 14 rows.
            int n = Math.Max((int)MathF.Ceiling(until), 1) + 1;
            var rows = new float[n][];
            for (int i = 0; i < n; i++)
            {
                // A smoothstep ease from 0 to 1, so the last row holds the full step and the
                // ease-in is gentle at both ends.
                float t = i / (n - 1f), e = t * t * (3 - 2 * t);
                rows[i] = [left * e, 0, forward * e];
            }
            return rows;
        }

        /// <summary>An action whose follow-ups all open at free; the callers narrow the windows.</summary>
        static ActionDef Def(string name, string source, float total, float free, float forward = 0, float left = 0) => new ActionDef
        {
            Name = name, Source = source, Total = total, InputFrom = MathF.Min(6, free), InputDodgeFrom = MathF.Min(6, free),
            CancelLight = free, CancelHeavy = free, CancelDodge = free, CancelJump = free, CancelGuard = free,
            CancelMove = free, CancelLeft = free, CancelSkill = free, Hits = [], NoTurn = [], Turn = [],
            Motion = Motion(total * 0.6f, forward, left), Speed = [],
        };

        /// <summary>
        /// Turns a light-weapon shape into an action for one weapon. Frames scale with size and
        /// grip; poise damage and stamina grow with size and the shape's poise factor. The cancel
        /// windows then follow the end of the last hit.
        /// </summary>
        static ActionDef Attack(string name, string source, S s, (string Name, float Attack, int Size, float Reach) w, bool twoHand)
        {
            // Time scale k: 1, 1.2 or 1.4 by size, ×1.05 two-handed. A great weapon's two-handed
            // light lasts 28 × 1.4 × 1.05 ≈ 41.2 frames.
            float k = (1 + 0.2f * w.Size) * (twoHand ? 1.05f : 1), total = s.Total * k;
            // A medium one-handed Light1 deals (12 + 6) × 1 = 18 poise damage and costs (6 + 4) ×
            // 1 = 10 stamina.
            float poise = (12 + 6 * w.Size) * s.Poise * (twoHand ? 1.1f : 1), stamina = (6 + 4 * w.Size) * (0.5f + 0.5f * s.Poise);
            var d = Def(name, source, total, total * 0.5f, s.Step);
            var hits = new Hit[s.Hits];
            float end = 0;
            for (int h = 0; h < s.Hits; h++)
            {
                // Hits are one scaled frame apart. A size-0 paired light hits at 8–11 and 12–15.
                float from = (s.Hit + h * (s.Len + 1)) * k, to = from + s.Len * k;
                // A both-hands shape swings the left hand on its first hit and the right on the
                // rest.
                int hand = s.Hand != 0 ? s.Hand : h == 0 ? -1 : 1;
                hits[h] = new Hit
                {
                    From = from, To = to, Mv = s.Mv * (twoHand ? 1.1f : 1), GuardDamage = poise / s.Hits, Stamina = stamina / s.Hits,
                    Stop = s.Down ? 0.1f : 0.06f, Radius = 0.12f, Blade = Blade(from, to, w.Reach, s.Down, hand), Throw = s.Throw,
                };
                end = to;
            }
            d.Hits = hits;
            d.Stamina = stamina;
            // Shapes without hits, such as feints and stances, keep Def's windows, all open at
            // half the total.
            if (s.Hits > 0)
            {
                // A press is accepted from half the first hit's start frame.
                d.InputFrom = hits[0].From * 0.5f;
                // Chaining opens two scaled frames after the last hit ends, dodging one, jumping
                // and guarding four. Movement opens at the later of six scaled frames or three
                // quarters of the action.
                d.CancelLight = d.CancelHeavy = d.CancelLeft = d.CancelSkill = end + 2 * k;
                d.CancelDodge = end + k;
                d.CancelJump = d.CancelGuard = end + 4 * k;
                d.CancelMove = MathF.Max(end + 6 * k, total * 0.75f);
                // Turning is allowed only until two frames before the first hit and barred from
                // there to the end.
                d.NoTurn = [[hits[0].From - 2, total]];
                d.Turn = [[0, hits[0].From - 2, 540]];
            }
            // The charge window opens at 6 scaled frames. A medium one-handed charged heavy opens
            // at 7.2 and ends at 22 × 1.2 = 26.4.
            if (s.ChargeTo > 0) { d.HasCharge = true; d.ChargeFrom = 6 * k; d.ChargeTo = s.ChargeTo * k; }
            return d;
        }

        /// <summary>
        /// The arm for each hand the shape swings with is raised, higher for a downward swing.
        /// Hitless shapes crouch deeper.
        /// </summary>
        static M ClipOf(S s) => new M(Pitch: 6 + 4 * s.Step, Twist: s.Down ? 10 : 35, Right: s.Hand >= 0 && s.Hits > 0 ? (s.Down ? 140 : 90) : 0,
            Left: s.Hand <= 0 && s.Hits > 0 ? (s.Down ? 140 : 90) : 0, Crouch: s.Hits == 0 ? 15 : 8);

        static Model Build()
        {
            var m = new Model();
            var dirs = Enum.GetValues<Dir>();
            // Travel per direction: front moves forward, back backward, left along +left.
            static (float F, float L) Along(Dir d, float dist) => d switch
            {
                Dir.Back => (-dist, 0), Dir.Left => (0, dist), Dir.Right => (0, -dist), _ => (dist, 0),
            };
            // Roll time grows by 3 frames per load step, and distance falls by 0.3 m from 3.2 (2.4
            // crouched). A load of value 1 gives a 24-frame roll covering 2.9 m with iframes 4 to
            // 16.
            foreach (var load in Enum.GetValues<Load>())
                foreach (var d in dirs)
                    foreach (bool crouch in new[] { false, true })
                    {
                        int l = (int)load;
                        float total = 21 + 3 * l;
                        var (f, s) = Along(d, (crouch ? 2.4f : 3.2f) - 0.3f * l);
                        var def = Def($"{(crouch ? "CrouchRoll" : "Roll")} {load} {d}", Clip(0, (crouch ? 5100 : 5000) + (int)d), total, total - 8, f, s);
                        // Follow-ups wait until frame 6, and dodges until frame 8. The roll cannot
                        // turn at any point.
                        def.InputFrom = 6; def.InputDodgeFrom = 8;
                        def.CancelDodge = total - 6; def.CancelMove = def.CancelJump = def.CancelGuard = total - 4;
                        def.IframesFrom = 4; def.IframesTo = 18 - 2 * l; def.Stamina = 12;
                        def.NoTurn = [[0, total]];
                        m.Add(crouch ? ActionId.CrouchRoll(load, d) : ActionId.Roll(load, d), def,
                            new M(Crouch: 50, Drop: 0.25f, Pitch: d == Dir.Back ? -40 : d == Dir.Front ? 60 : 0, Twist: d == Dir.Left ? 40 : d == Dir.Right ? -40 : 0));
                    }
            // An 18-frame backstep 1.6 m back, invincible from frame 2 to 10, costing 8 stamina.
            var back = Def("Backstep", Clip(0, 5200), 18, 10, -1.6f);
            back.CancelDodge = 12; back.CancelMove = back.CancelJump = back.CancelGuard = 14;
            back.IframesFrom = 2; back.IframesTo = 10; back.Stamina = 8; back.NoTurn = [[0, 18]];
            m.Add(ActionId.Backstep, back, new M(Crouch: 20, Pitch: -20));
            var stop = Def("SprintStop", Clip(0, 22200), 16, 4, 1.2f);
            stop.CancelLight = stop.CancelHeavy = stop.CancelLeft = 2; stop.CancelMove = 8;
            m.Add(ActionId.SprintStop, stop, new M(Crouch: 20, Pitch: -15));

            foreach (var k in Enum.GetValues<JumpKind>())
            {
                // Ground speed per kind (m/s) along forward and left; the curve lifts off at frame 3,
                // peaks at 12 and ends falling, so the air phase takes over.
                string n = k.ToString();
                // Ground speed comes from the name's prefix and direction from its suffix. A Back
                // kind moves backwards, and Left and Right only sideways.
                float speed = n.StartsWith("Walk") ? 1.5f : n.StartsWith("Run") ? 4 : k == JumpKind.Sprint ? 6 : 0;
                float fw = n.EndsWith("Back") ? -speed : n.EndsWith("Left") || n.EndsWith("Right") ? 0 : speed;
                float lf = n.EndsWith("Left") ? speed : n.EndsWith("Right") ? -speed : 0;
                float peak = k == JumpKind.Sprint ? 1.1f : 1;
                var jump = Def($"Jump {k}", Clip(0, 6000 + 10 * (int)k), 20, 5);
                jump.JumpFrames = true; jump.Stamina = 10; jump.NoTurn = [[3, 20]];
                jump.CancelDodge = jump.CancelJump = jump.CancelGuard = jump.CancelMove = 20;
                // Rows are frames 0 to 20. Height stays 0 to frame 3 and peaks at frame 12. At
                // frame 20 it is 1 - (8/9)² ≈ 0.21 of the peak and falling. Each row's travel is
                // speed × i / 30, so RunFront covers about 2.7 m by frame 20.
                jump.Motion = new float[21][];
                for (int i = 0; i <= 20; i++)
                {
                    float u = (i - 12) / 9f;
                    jump.Motion[i] = [lf * i / 30, i <= 3 ? 0 : peak * (1 - u * u), fw * i / 30];
                }
                m.Add(ActionId.Jump(k), jump, new M(Crouch: 35, Arms: 20, Legs: 15));
            }
            (ActionId Id, string Name, float Total, float Free, float Step, float Crouch)[] lands =
            [
                (ActionId.LandLight, "LandLight", 8, 3, 0, 25), (ActionId.LandRun, "LandRun", 10, 4, 0.4f, 30),
                (ActionId.LandSprint, "LandSprint", 14, 6, 1, 30), (ActionId.LandHeavy, "LandHeavy", 30, 22, 0, 60),
                (ActionId.LandFall, "LandFall", 20, 14, 0, 50),
            ];
            for (int i = 0; i < lands.Length; i++)
            {
                var a = lands[i];
                var def = Def(a.Name, Clip(0, 6200 + 10 * i), a.Total, a.Free, a.Step);
                // Movement may resume one frame after the landing frees up.
                def.CancelMove = a.Free + 1;
                m.Add(a.Id, def, new M(Crouch: a.Crouch));
            }
            foreach (var d in dirs)
                foreach (bool walk in new[] { true, false })
                {
                    // Strafe landings shift 0.2 m when walking and 0.4 m otherwise, toward the
                    // direction.
                    var (f, s) = Along(d, walk ? 0.2f : 0.4f);
                    var def = Def($"{(walk ? "LandStrafeWalk" : "LandStrafe")} {d}", Clip(0, (walk ? 6300 : 6310) + (int)d), walk ? 8 : 10, 3, f, s);
                    m.Add(walk ? ActionId.LandStrafeWalk(d) : ActionId.LandStrafe(d), def, new M(Crouch: 25, Twist: s * 40));
                }

            // Guard reactions; their clip ids sit where the chooser's shield styles remap them.
            var guardHit = Def("GuardHit", Clip(0, 19200), 14, 6, -0.15f);
            // The guard holds through the whole reaction. Input is taken from frame 0 and heavy
            // may cancel at frame 2.
            guardHit.InputFrom = 0; guardHit.CancelHeavy = 2; guardHit.CancelGuard = 4; guardHit.CancelMove = 10; guardHit.GuardTo = 14;
            m.Add(ActionId.GuardHit, guardHit, new M(Guard: 80, Pitch: -8));
            m.Add(ActionId.GuardBreak, Def("GuardBreak", Clip(0, 19210), 45, 40, -0.4f), new M(Guard: 40, Pitch: -25, Crouch: 20));
            m.Add(ActionId.GuardBlow, Def("GuardBlow", Clip(0, 19220), 22, 16, -0.25f), new M(Guard: 60, Pitch: -15));
            // Clips only, with no actions: one per style for each of the three reactions. Style 1
            // shifts ids by 100, so 19200 becomes 19300.
            foreach (var style in new[] { 1, 2 })
                for (int i = 0; i < 3; i++)
                    m.Clips[Clip(0, 19200 + 10 * i + 100 * style)] = new M(Guard: 70 + 10 * style, Pitch: -10 - 5 * i);

            float[] hurtTotal = [12, 20, 28, 36, 70], hurtDist = [0.2f, 0.4f, 0.7f, 1, 1.6f];
            foreach (var level in Enum.GetValues<HurtLevel>())
                foreach (var d in dirs)
                {
                    int l = (int)level;
                    // Levels past the fifth reuse the last entry of the time and distance tables.
                    float total = hurtTotal[Math.Min(l, 4)];
                    // Pushed away from the side the blow came from.
                    var (f, s) = Along(d, -hurtDist[Math.Min(l, 4)]);
                    var def = Def($"Hurt {level} {d}", Clip(0, 10000 + 100 * l + (int)d), total, total * 0.85f, f, s);
                    def.CancelDodge = total * 0.7f; def.NoTurn = [[0, total]];
                    // A knockdown is invincible from frame 20 to 60 of its 70.
                    if (level == HurtLevel.Knockdown) { def.IframesFrom = 20; def.IframesTo = 60; }
                    m.Add(ActionId.Hurt(level, d), def, new M(Pitch: f * 40, Twist: s * 40, Crouch: 10 + 5 * l,
                        Drop: level == HurtLevel.Knockdown ? 0.7f : 0));
                }

            for (int wi = 0; wi < Weapons.Length; wi++)
            {
                var w = Weapons[wi];
                // A negative size marks a weapon without a moveset, which gets no actions at all.
                if (w.Size < 0) continue;
                var info = (w.Name, w.Attack, w.Size, w.Reach);
                // Light and medium weapons pair, except the torch.
                bool pairs = w.Size <= 1 && w.Name != "Torch";
                foreach (bool two in new[] { false, true })
                {
                    var ms = new Moveset(wi, two);
                    foreach (var k in Enum.GetValues<AttackKind>())
                    {
                        string n = k.ToString();
                        if (n.StartsWith("Skill")) continue;
                        // Chain kinds past the weapon's chain length are skipped; a chain of 4
                        // drops Light5 and Light6.
                        if ((n.StartsWith("Light") || n.StartsWith("LeftLight") || n.StartsWith("PairedLight")) && n[^1] - '0' > w.Chain) continue;
                        // Two-handed movesets get no left-hand or paired attacks.
                        if ((n.StartsWith("Left") || n.StartsWith("Paired")) && two) continue;
                        if (n.StartsWith("Paired") && !pairs) continue;
                        var s = ShapeOf(k);
                        m.Add(ActionId.Attack(ms, k), Attack($"{w.Name}{(two ? " 2H" : "")} {k}", Clip(100 + (two ? 1 : 0), 30000 + 100 * (int)k), s, info, two), ClipOf(s));
                    }
                    // Air kinds 0 and 1 always; kind 2, a left-hand swing, only for one-handed
                    // pairing weapons. Stamina is 14, 22 or 16 by kind plus 3 per size step.
                    for (byte kind = 0; kind < (two || !pairs ? 2 : 3); kind++)
                    {
                        float k = 1 + 0.2f * w.Size;
                        var air = new AirAttackDef
                        {
                            From = 6 * k, To = 12 * k, Stamina = (kind == 1 ? 22 : kind == 2 ? 16 : 14) + 3 * w.Size,
                            Source = Clip(100 + (two ? 1 : 0), 40000 + 100 * kind), Radius = 0.12f,
                            Blade = Blade(6 * k, 12 * k, w.Reach, true, kind == 2 ? -1 : 1), Speed = [],
                        };
                        m.Airs.Add(((byte)wi, (byte)(two ? 1 : 0), kind, air));
                        m.Clips[air.Source] = new M(Crouch: 30, Right: kind == 2 ? 0 : 140, Left: kind == 2 ? 140 : 0, Pitch: 20);
                    }
                }
                // Every weapon with a moveset gets every skill's actions, not only the skill
                // listed against it in Weapons.
                for (int si = 0; si < Skills.Length; si++)
                {
                    var sk = Skills[si];
                    foreach (var full in sk.Kinds)
                        foreach (var k in Enum.TryParse<AttackKind>(full + "Weak", out var weak) ? new[] { full, weak } : [full])
                        {
                            var s = SkillShape(sk.Name, k);
                            var def = Attack($"{w.Name} {sk.Name} {k}", Clip(400 + si, 60000 + 100 * (int)full), s, info, false);
                            if (s.Hits == 0)
                            {
                                // The stance takes the skill's light and heavy at once.
                                def.CancelLight = def.CancelHeavy = 2; def.InputFrom = 0;
                                if (k == AttackKind.SkillStance) def.CancelSkill = 0;
                            }
                            // This runs before the next line, so the narrowed light window also
                            // becomes the skill cancel.
                            if (sk.Name == "Square Off" && full == AttackKind.Skill1) def.CancelLight = def.CancelHeavy = 6;
                            // Hitting kinds cancel into a skill when they cancel into a light.
                            // Hitless kinds keep the windows set just above.
                            def.CancelSkill = s.Hits > 0 ? def.CancelLight : def.CancelSkill;
                            var clip = ClipOf(s);
                            m.Add(ActionId.SkillAction(wi, si, k), def, s.Hits == 0 ? clip with { Crouch = 25, Right = 40, Twist = 20, Hold = true } : clip);
                        }
                }
            }

            // The six swaps in SwapKind order: grip changes are quick, weapon changes slower.
            foreach (var kind in Enum.GetValues<SwapKind>())
            {
                // Apply equals StartLen, so the grip changes as the start clip ends. Requests wait
                // for FreeFrom, a quarter of the length: frame 2 of a grip change.
                float len = kind is SwapKind.NextWeapon or SwapKind.NextLeft ? 10 : 8;
                var sw = new SwapDef
                {
                    Start = Clip(0, 70000 + 10 * (int)kind), End = Clip(0, 70001 + 10 * (int)kind),
                    StartLen = len, EndLen = len, Apply = len, FreeFrom = len / 4,
                };
                // Swaps are written without a count, one per SwapKind in enum order.
                m.Swaps.Add(sw);
                bool left = kind is SwapKind.ToTwoHandLeft or SwapKind.ToOneHandFromLeft or SwapKind.NextLeft;
                m.Clips[sw.Start] = new M(Right: left ? 0 : 70, Left: left ? 70 : 0, Twist: 15);
                m.Clips[sw.End] = new M(Right: left ? 0 : 40, Left: left ? 40 : 0);
            }
            return m;
        }

        public static void WriteData(string path)
        {
            var m = Build();
            using var w = new BinaryWriter(File.Create(path));
            // The header tag, then format version 7.
            w.Write(Encoding.ASCII.GetBytes("EHDT"));
            w.Write(7u);
            // Walk, run, run back, run side, sprint, crouch walk, crouch run; max HP and stamina.
            foreach (float v in new[] { 1.6f, 4.2f, 3.2f, 3.6f, 6.2f, 1.1f, 2.5f, 1000f, 100f }) w.Write(v);
            int Index(string name) => Array.FindIndex(Weapons, x => x.Name == name);
            // Four weapon indices in this order: the default weapon, then shield, fist and torch.
            foreach (int v in new[] { DEFAULT_WEAPON, Index("Shield"), Index("Fist"), Index("Torch") }) w.Write((uint)v);
            w.Write((uint)Weapons.Length);
            foreach (var x in Weapons)
            {
                Str(w, x.Name); w.Write(x.Cat); w.Write(x.Attack); w.Write(x.Weight); w.Write(x.S1); w.Write(x.S2);
            }
            w.Write((uint)m.Actions.Count);
            foreach (var (id, d) in m.Actions)
            {
                w.Write((byte)id.Tag); w.Write(id.A); w.Write(id.B); w.Write(id.C);
                Str(w, d.Name); Str(w, d.Source);
                // Thirteen timing floats in this fixed order; the reader takes them positionally.
                foreach (float v in new[] { d.Total, d.InputFrom, d.InputDodgeFrom, d.CancelLight, d.CancelHeavy, d.CancelDodge, d.CancelJump,
                                            d.CancelGuard, d.CancelMove, d.CancelLeft, d.CancelSkill, d.IframesFrom, d.IframesTo }) w.Write(v);
                w.Write((byte)(d.JumpFrames ? 1 : 0)); w.Write(d.Stamina);
                w.Write((uint)d.Hits.Length);
                foreach (var h in d.Hits)
                {
                    foreach (float v in new[] { h.From, h.To, h.Mv, h.GuardDamage, h.Stamina, h.Stop, h.Radius }) w.Write(v);
                    Rows(w, h.Blade); w.Write(h.Throw);
                }
                w.Write((byte)(d.HasCharge ? 1 : 0));
                // The charge frames are written only when the flag byte is 1.
                if (d.HasCharge) { w.Write(d.ChargeFrom); w.Write(d.ChargeTo); }
                Rows(w, d.NoTurn); Rows(w, d.Turn); Rows(w, d.Motion); Rows(w, d.Speed);
                foreach (float v in new[] { d.GuardFrom, d.GuardTo, d.ChainLightFrom, d.ChainLightTo }) w.Write(v);
                w.Write(d.ChainLightSwing); w.Write(d.ChainHeavyFrom); w.Write(d.ChainHeavyTo);
            }
            w.Write((uint)m.Airs.Count);
            foreach (var (wi, g, k, a) in m.Airs)
            {
                w.Write(wi); w.Write(g); w.Write(k);
                w.Write(a.From); w.Write(a.To); w.Write(a.Stamina); Str(w, a.Source); w.Write(a.Radius);
                Rows(w, a.Blade); Rows(w, a.Speed); w.Write(a.Throw);
            }
            foreach (var s in m.Swaps)
            {
                Str(w, s.Start); Str(w, s.End);
                foreach (float v in new[] { s.StartLen, s.EndLen, s.Apply, s.FreeFrom }) w.Write(v);
            }
            // Skills are written in table order, so skill indices in action ids match their
            // positions here.
            w.Write((uint)Skills.Length);
            foreach (var s in Skills)
            {
                Str(w, s.Name); w.Write((byte)(s.Stance ? 1 : 0));
                foreach (float v in s.Fp) w.Write(v);
            }
            w.Write((uint)Weapons.Length);
            // One byte per weapon naming its skill index, with 255 for no skill.
            foreach (var x in Weapons)
                w.Write((byte)(x.Skill == null ? 255 : Array.FindIndex(Skills, s => s.Name == x.Skill)));
        }

        static void Str(BinaryWriter w, string s)
        {
            // A UTF-8 string prefixed by its byte count, not its character count.
            var b = Encoding.UTF8.GetBytes(s);
            w.Write((uint)b.Length); w.Write(b);
        }

        static void Rows(BinaryWriter w, float[][] rows)
        {
            // Only the row count is written and then every value flat. Each row in a table must
            // therefore have the width the reader expects: six for blades, three for motion.
            w.Write((uint)rows.Length);
            foreach (var r in rows) foreach (float v in r) w.Write(v);
        }

        /// <summary>
        /// The bones the plug-in names, parents first, with rest positions in the body's space (x
        /// right, y up, z forward, metres). Rest rotations are identity.
        /// </summary>
        static (string Name, string Parent, Vector3 Pos)[] Skeleton()
        {
            // Parents are listed before children, which Pose relies on when it reads a parent's
            // result already computed in the same pass.
            var b = new List<(string, string, Vector3)>
            {
                ("RootPos", null, Vector3.Zero), ("Pelvis", "RootPos", new(0, 0.98f, 0)), ("Spine", "Pelvis", new(0, 1.08f, 0)),
                ("Spine1", "Spine", new(0, 1.22f, 0)), ("Spine2", "Spine1", new(0, 1.36f, 0)), ("Neck", "Spine2", new(0, 1.52f, 0)),
                ("Head", "Neck", new(0, 1.62f, 0)),
            };
            foreach (var (p, s) in new[] { ("L_", -1f), ("R_", 1f) })
            {
                b.Add((p + "Clavicle", "Spine2", new(0.04f * s, 1.48f, 0)));
                b.Add((p + "UpperArm", p + "Clavicle", new(0.19f * s, 1.46f, 0)));
                b.Add((p + "Forearm", p + "UpperArm", new(0.22f * s, 1.17f, 0)));
                b.Add((p + "Hand", p + "Forearm", new(0.24f * s, 0.92f, 0.02f)));
                b.Add((p + "Weapon", p + "Hand", new(0.24f * s, 0.85f, 0.06f)));
                // Each finger is a chain of three bones: Finger{f} hangs off the hand, Finger{f}1
                // off Finger{f}, and Finger{f}2 off Finger{f}1.
                for (int f = 0; f < 5; f++)
                    for (int j = 0; j < 3; j++)
                        b.Add(($"{p}Finger{f}{(j == 0 ? "" : j.ToString())}", j == 0 ? p + "Hand" : $"{p}Finger{f}{(j == 1 ? "" : "1")}",
                            new((0.22f + 0.012f * f) * s, 0.87f - 0.025f * j, f == 0 ? 0.05f : 0.03f)));
            }
            foreach (var (p, s) in new[] { ("L_", -1f), ("R_", 1f) })
            {
                b.Add((p + "Thigh", "Pelvis", new(0.1f * s, 0.93f, 0)));
                b.Add((p + "Calf", p + "Thigh", new(0.1f * s, 0.5f, 0.01f)));
                b.Add((p + "Foot", p + "Calf", new(0.1f * s, 0.09f, -0.02f)));
                b.Add((p + "Toe0", p + "Foot", new(0.1f * s, 0.02f, 0.12f)));
            }
            return b.ToArray();
        }

        /// <summary>
        /// Degrees in, radians out: x is pitch, y is yaw and z is roll.
        /// </summary>
        static Quaternion Euler(float x, float y = 0, float z = 0) =>
            Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180);

        /// <summary>
        /// Local rotations from the motion at t in [0, 1], then model-space rotations and positions
        /// down the chain.
        /// </summary>
        static void Pose(M m, float t, (string Name, string Parent, Vector3 Pos)[] sk, int[] parent, Quaternion[] rot, Vector3[] pos)
        {
            // c makes one full sine cycle over a looping clip. The envelope e holds a loop at 1,
            // ramps a Hold clip to 1 by mid-clip, and otherwise rises and falls back so the
            // one-shot returns to rest.
            float c = m.Cycle ? MathF.Sin(2 * MathF.PI * t) : 0;
            float e = m.Cycle ? 1 : m.Hold ? MathF.Min(1, 2 * t) : MathF.Sin(MathF.PI * t);
            // An arm swing: raised over the first third, then down to the front.
            float Swing(float a) => m.Cycle || a == 0 ? 0 : t < 0.35f ? -a * t / 0.35f : -a + (a - 20) * MathF.Min(1, (t - 0.35f) / 0.4f);
            float crouch = m.Crouch * e;
            for (int b = 0; b < sk.Length; b++)
            {
                string n = sk[b].Name;
                float side = n.StartsWith("L_") ? -1 : 1;
                Quaternion q = n switch
                {
                    "Pelvis" => Euler(m.Pitch * e),
                    "Spine1" => Euler(0, m.Twist * (m.Cycle ? c : e)),
                    "Head" => Euler(-m.Pitch * e * 0.3f),
                    "L_Thigh" or "R_Thigh" => Euler(side * m.Legs * c - crouch),
                    "L_Calf" or "R_Calf" => Euler(2 * crouch + m.Legs * 0.5f * MathF.Max(0, side * c)),
                    "L_Foot" or "R_Foot" => Euler(-crouch),
                    "R_UpperArm" => Euler(-side * m.Arms * c + Swing(m.Right)),
                    "L_UpperArm" => Euler(-side * m.Arms * c + Swing(m.Left) - m.Guard * e),
                    "R_Forearm" => Euler(m.Right != 0 ? -30 * e : -10),
                    "L_Forearm" => Euler(m.Left != 0 || m.Guard != 0 ? -30 * e - m.Guard * 0.6f * e : -10),
                    _ => n.Contains("Finger") ? Euler(40) : Quaternion.Identity,
                };
                int p = parent[b];
                // Model rotation is the parent's times the local one. Position is the parent's
                // plus the rest offset rotated by the parent; the root keeps its rest pose.
                rot[b] = p < 0 ? q : rot[p] * q;
                pos[b] = p < 0 ? sk[b].Pos : pos[p] + Vector3.Transform(sk[b].Pos - sk[p].Pos, rot[p]);
                // Bent knees shorten the legs (thigh 0.43 m and calf 0.41 m), so the pelvis drops with them.
                if (n == "Pelvis") pos[b].Y -= m.Drop * e + 0.84f * (1 - MathF.Cos(crouch * MathF.PI / 180));
            }
        }

        public static void WriteAnims(string path)
        {
            // Only the clip motions of Build are used; the actions are built again and dropped.
            var clips = Build().Clips;
            // The chooser's own clips: per stance category 0..3 an idle and a guard; walk, run,
            // sprint and stops fall back to category 0; then crouch, air, fall, death, pickup.
            for (int cat = 0; cat < 4; cat++)
            {
                clips[Clip(cat, 0)] = new M(Arms: 3, Twist: 2, Cycle: true);
                clips[Clip(cat, 100)] = new M(Guard: 80, Arms: 2, Cycle: true);
            }
            clips[Clip(0, 110)] = new M(Guard: 70, Cycle: true);
            clips[Clip(0, 120)] = new M(Guard: 60, Cycle: true);
            for (int d = 0; d < 4; d++)
            {
                clips[Clip(0, 20000 + d)] = new M(Legs: 20, Arms: 12, Twist: 4, Cycle: true);
                clips[Clip(0, 20100 + d)] = new M(Legs: 35, Arms: 25, Twist: 6, Pitch: 8, Cycle: true);
                clips[Clip(0, 22100 + d)] = new M(Pitch: -12, Crouch: 15);
                clips[Clip(0, 320000 + d)] = new M(Legs: 15, Crouch: 45, Arms: 8, Cycle: true);
                clips[Clip(0, 320100 + d)] = new M(Legs: 25, Crouch: 40, Arms: 15, Cycle: true);
            }
            clips[Clip(0, 20200)] = new M(Legs: 50, Arms: 40, Twist: 8, Pitch: 15, Cycle: true);
            clips[Clip(0, 22100)] = new M(Pitch: -12, Crouch: 15);
            clips[Clip(0, 300000)] = new M(Crouch: 50, Arms: 2, Cycle: true);
            clips[Clip(0, 322100)] = new M(Crouch: 45, Pitch: -8);
            clips[Clip(0, 390000)] = new M(Crouch: 50, Hold: true);
            clips[Clip(0, 390001)] = new M(Crouch: 30);
            clips[Clip(0, 202040)] = new M(Crouch: 20, Legs: 10, Arms: 15, Cycle: true);
            clips[Clip(0, 4000)] = new M(Crouch: 15, Arms: 30, Hold: true);
            clips[Clip(0, 4060)] = new M(Pitch: -40, Arms: 40, Hold: true);
            clips[Clip(0, 4010)] = new M(Pitch: -40, Legs: 15, Arms: 30, Cycle: true);
            clips[Clip(0, 17002)] = new M(Pitch: -85, Drop: 0.85f, Hold: true);
            clips[Clip(0, 60090)] = new M(Crouch: 40, Pitch: 30, Right: 40);

            var sk = Skeleton();
            int n = sk.Length;
            // The root's parent index is -1 since no bone has a null name.
            var parent = Array.ConvertAll(sk, b => Array.FindIndex(sk, x => x.Name == b.Parent));
            // Every bone but the fingers carries its position.
            var positioned = new List<int>();
            for (int b = 0; b < n; b++) if (!sk[b].Name.Contains("Finger")) positioned.Add(b);
            var rot = new Quaternion[n];
            var pos = new Vector3[n];

            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("EHAN"));
            // Version 2, then bone and clip counts.
            w.Write(2u); w.Write((uint)n); w.Write((uint)clips.Count);
            foreach (var b in sk) { w.Write((byte)b.Name.Length); w.Write(Encoding.ASCII.GetBytes(b.Name)); }
            foreach (var b in sk)
            {
                w.Write(b.Pos.X); w.Write(b.Pos.Y); w.Write(b.Pos.Z);
                // Rest rotation is the identity quaternion (0, 0, 0, 1).
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
            }
            w.Write((uint)positioned.Count);
            foreach (int b in positioned) w.Write((ushort)b);
            foreach (var (name, m) in clips)
            {
                // Loops have 8 frames to a cycle; one-shots a few frames that play their motion
                // once at 30 per second.
                int frames = m.Cycle ? 9 : 13;
                w.Write((byte)name.Length); w.Write(Encoding.ASCII.GetBytes(name));
                w.Write(m.Cycle ? 0.2f : 0.1f); w.Write((uint)frames);
                for (int f = 0; f < frames; f++)
                {
                    // t reaches exactly 0 and 1, so a loop's first and last frames match.
                    Pose(m, f / (frames - 1f), sk, parent, rot, pos);
                    foreach (var q in rot)
                        foreach (float v in new[] { q.X, q.Y, q.Z, q.W }) w.Write((short)MathF.Round(v * 32767));
                    foreach (int b in positioned) { w.Write(pos[b].X); w.Write(pos[b].Y); w.Write(pos[b].Z); }
                }
            }
        }
    }
}
