/*
 * Holds the simulation's global tuning values and tables, all filled by Load from one binary file
 * and read through static lookups. The file is read strictly in order: tag and version, movement
 * speeds and limits, special weapon indices, weapons, ground actions stored by ActionId.Key, air
 * attacks, six swap entries, skills, then default skills. The program that writes the file must
 * match it field for field. Action, Attack and Air return null for ids the file lacks, while Swap
 * and the Weapons table index arrays directly. Loaded turns true only after every section has been
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lanvevex.Sim
{
    public static class ErData
    {
        public static float WALK_SPEED;
        public static float RUN_SPEED;
        public static float RUN_BACK_SPEED;
        public static float RUN_SIDE_SPEED;
        public static float SPRINT_SPEED;
        public static float CROUCH_WALK_SPEED;
        public static float CROUCH_RUN_SPEED;
        public static float MAX_HP;
        public static float MAX_STAMINA;
        public static int DEFAULT_WEAPON;
        public static int SHIELD;
        public static int FIST;
        public static int TORCH;
        public static WeaponInfo[] Weapons;
        public static SwapDef[] Swaps;
        public static bool Loaded;
        /// <summary>
        /// Skills and DefaultSkills start empty rather than null, so SkillIndex gives -1 before
        /// Load.
        /// </summary>
        public static SkillInfo[] Skills = [];

        /// <summary>
        /// Actions is keyed by ActionId.Key; Airs by weapon &lt;&lt; 16 | two-hand &lt;&lt; 8 |
        /// kind.
        /// </summary>
        static readonly Dictionary<int, ActionDef> Actions = new Dictionary<int, ActionDef>();
        static readonly Dictionary<int, AirAttackDef> Airs = new Dictionary<int, AirAttackDef>();
        public static int[] DefaultSkills = [];

        /// <summary>Index of the skill with this name, -1 for unknown.</summary>
        public static int SkillIndex(string name) => Array.FindIndex(Skills, s => s.Name == name);
        public static IEnumerable<KeyValuePair<int, ActionDef>> AllActions => Actions;
        public static ActionDef Action(ActionId id) => Actions.TryGetValue(id.Key, out var a) ? a : null;
        public static ActionDef Attack(int weapon, bool twoHand, AttackKind kind) =>
            Action(new ActionId(ActionTag.Attack, (byte)weapon, (byte)(twoHand ? 1 : 0), (byte)kind));
        public static AirAttackDef Air(int weapon, bool twoHand, int kind) =>
            Airs.TryGetValue((weapon << 16) | ((twoHand ? 1 : 0) << 8) | kind, out var a) ? a : null;
        /// <summary>
        /// Indexes the six loaded entries by the SwapKind byte; a kind of 6 or more throws.
        /// </summary>
        public static SwapDef Swap(SwapKind kind) => Swaps[(byte)kind];

        public static void Load(string path)
        {
            // Every read below takes bytes in file order, so moving any statement misreads all
            // later fields.
            using var r = new BinaryReader(File.OpenRead(path));
            // Checks the four-byte tag and version 7 before reading anything else.
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "EHDT" || r.ReadUInt32() != 7)
                throw new IOException("not an lanvevex_data.bin of version 7: make the data again (LanvevexSetup, or the README's steps)");
            WALK_SPEED = r.ReadSingle(); RUN_SPEED = r.ReadSingle(); RUN_BACK_SPEED = r.ReadSingle();
            RUN_SIDE_SPEED = r.ReadSingle(); SPRINT_SPEED = r.ReadSingle(); CROUCH_WALK_SPEED = r.ReadSingle(); CROUCH_RUN_SPEED = r.ReadSingle();
            MAX_HP = r.ReadSingle(); MAX_STAMINA = r.ReadSingle();
            DEFAULT_WEAPON = (int)r.ReadUInt32(); SHIELD = (int)r.ReadUInt32(); FIST = (int)r.ReadUInt32(); TORCH = (int)r.ReadUInt32();
            Weapons = new WeaponInfo[r.ReadUInt32()];
            for (int i = 0; i < Weapons.Length; i++)
                Weapons[i] = new WeaponInfo
                             {
                                 Name = Str(r), Category = r.ReadByte(), Attack = r.ReadSingle(), Weight = r.ReadSingle(),
                                 Stance = [r.ReadByte(), r.ReadByte()],
                             };
            Actions.Clear();
            // A later entry with the same four id bytes replaces an earlier one.
            for (uint n = r.ReadUInt32(), i = 0; i < n; i++)
            {
                var id = new ActionId((ActionTag)r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                Actions[id.Key] = ReadAction(r);
            }
            Airs.Clear();
            for (uint n = r.ReadUInt32(), i = 0; i < n; i++)
            {
                // Reads weapon, hand and kind, shifted into the same key that Air builds.
                int key = (r.ReadByte() << 16) | (r.ReadByte() << 8) | r.ReadByte();
                Airs[key] = new AirAttackDef
                            {
                                From = r.ReadSingle(), To = r.ReadSingle(), Stamina = r.ReadSingle(), Source = Str(r),
                                Radius = r.ReadSingle(), Blade = Rows(r, 6), Speed = Rows(r, 4), Throw = r.ReadByte(),
                            };
            }
            // The swap count is fixed at six and is not read from the file.
            Swaps = new SwapDef[6];
            for (int i = 0; i < 6; i++)
                Swaps[i] = new SwapDef
                           {
                               Start = Str(r), End = Str(r), StartLen = r.ReadSingle(), EndLen = r.ReadSingle(),
                               Apply = r.ReadSingle(), FreeFrom = r.ReadSingle(),
                           };
            Skills = new SkillInfo[r.ReadUInt32()];
            for (int i = 0; i < Skills.Length; i++)
                Skills[i] = new SkillInfo
                            {
                                Name = Str(r), Stance = r.ReadByte() != 0,
                                Fp = [r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()],
                            };
            DefaultSkills = new int[r.ReadUInt32()];
            // A byte of 255 marks no skill and becomes -1, the same value SkillIndex uses for
            // unknown.
            for (int i = 0; i < DefaultSkills.Length; i++) { byte v = r.ReadByte(); DefaultSkills[i] = v == 255 ? -1 : v; }
            Loaded = true;
        }

        /// <summary>
        /// Reads one action. The charge window is present only when its flag byte is nonzero, so
        /// everything after Hits is read at a position that depends on that flag.
        /// </summary>
        static ActionDef ReadAction(BinaryReader r)
        {
            var d = new ActionDef
                    {
                        Name = Str(r), Source = Str(r), Total = r.ReadSingle(),
                        InputFrom = r.ReadSingle(), InputDodgeFrom = r.ReadSingle(), CancelLight = r.ReadSingle(),
                        CancelHeavy = r.ReadSingle(), CancelDodge = r.ReadSingle(), CancelJump = r.ReadSingle(),
                        CancelGuard = r.ReadSingle(), CancelMove = r.ReadSingle(), CancelLeft = r.ReadSingle(),
                        CancelSkill = r.ReadSingle(), IframesFrom = r.ReadSingle(), IframesTo = r.ReadSingle(),
                        JumpFrames = r.ReadByte() != 0, Stamina = r.ReadSingle(),
                    };
            d.Hits = new Hit[r.ReadUInt32()];
            for (int i = 0; i < d.Hits.Length; i++)
                d.Hits[i] = new Hit
                            {
                                From = r.ReadSingle(), To = r.ReadSingle(), Mv = r.ReadSingle(), GuardDamage = r.ReadSingle(),
                                Stamina = r.ReadSingle(), Stop = r.ReadSingle(), Radius = r.ReadSingle(), Blade = Rows(r, 6),
                                Throw = r.ReadByte(),
                            };
            d.HasCharge = r.ReadByte() != 0;
            // Without a charge, ChargeFrom and ChargeTo stay 0.
            if (d.HasCharge) { d.ChargeFrom = r.ReadSingle(); d.ChargeTo = r.ReadSingle(); }
            d.NoTurn = Rows(r, 2);
            d.Turn = Rows(r, 3);
            d.Motion = Rows(r, 3);
            d.Speed = Rows(r, 4);
            d.GuardFrom = r.ReadSingle(); d.GuardTo = r.ReadSingle();
            d.ChainLightFrom = r.ReadSingle(); d.ChainLightTo = r.ReadSingle(); d.ChainLightSwing = r.ReadByte();
            d.ChainHeavyFrom = r.ReadSingle(); d.ChainHeavyTo = r.ReadSingle();
            return d;
        }

        /// <summary>
        /// Reads a count, then that many rows of width floats. A count of 0 gives an empty array,
        /// which the ActionDef lookups treat as having no windows.
        /// </summary>
        static float[][] Rows(BinaryReader r, int width)
        {
            var a = new float[r.ReadUInt32()][];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = new float[width];
                for (int k = 0; k < width; k++) a[i][k] = r.ReadSingle();
            }
            return a;
        }

        /// <summary>
        /// A string is a 32-bit byte length followed by that many UTF-8 bytes.
        /// </summary>
        static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()));
    }
}
