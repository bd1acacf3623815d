/*
 * Holds the records read from the data file for weapons, skills, swaps, hits and actions, plus the
 * small value keys used to look them up. ActionId packs a tag and three bytes into one int Key,
 * and ErData uses that Key to store and find ActionDef records. Moveset turns a weapon byte and a
 * two-hand flag into attack and air-attack lookups. ActionDef answers per-frame questions (motion
 * offset, whether and how fast turning is allowed, speed scale, chain windows) by scanning or
 * interpolating its row arrays, and BladeAt does the same for a hit's blade rows. Every lookup
 * here depends on ErData.Load having filled the tables first.
 */
using System;
using System.Runtime.CompilerServices;

namespace Lanvevex.Sim
{
    /// <summary>
    /// Filled by ErData.Load, which always gives Stance exactly two bytes.
    /// </summary>
    public class WeaponInfo
    {
        public string Name;
        public byte Category;
        public float Attack;

        public float Weight;
        public byte[] Stance;
    }

    public class SkillInfo
    {
        public string Name;
        public bool Stance;

        /// <summary>
        /// ErData.Load always reads exactly four values into Fp.
        /// </summary>
        public float[] Fp;
    }

    /// <summary>
    /// One of the six entries loaded into ErData.Swaps and looked up by the SwapKind byte.
    /// </summary>
    public class SwapDef
    {
        public string Start;
        public string End;
        public float StartLen;

        public float EndLen;
        public float Apply;
        public float FreeFrom;
        /// <summary>
        /// Computed on each read, so a change to either length shows up here at once.
        /// </summary>
        public float Total => StartLen + EndLen;
    }

    /// <summary>
    /// Blade rows hold six floats each, the two end points of the blade for one frame, and
    /// ActionDef.BladeAt interpolates them relative to From.
    /// </summary>
    public class Hit
    {
        public float From;
        public float To;
        public float Mv;

        public float GuardDamage;
        public float Stamina;
        public float Stop;
        public float Radius;
        public float[][] Blade;
        public byte Throw;
    }

    public class AirAttackDef
    {
        public float From;
        public float To;
        public float Stamina;
        public string Source;

        public float Radius;
        public float[][] Blade;
        /// <summary>
        /// Speed rows hold four floats, [start, end, value at start, value at end], and are read
        /// through ActionDef.SpeedAt.
        /// </summary>
        public float[][] Speed;
        public byte Throw;
        public float SpeedAt(float frame) => ActionDef.SpeedAt(Speed, frame);
    }

    /// <summary>
    /// Frame windows and curves for one ground action, stored in ErData under its ActionId.Key.
    /// </summary>
    public class ActionDef
    {
        public string Name;

        public string Source;
        public float Total;
        public float InputFrom;
        public float InputDodgeFrom;
        public float CancelLight;
        public float CancelHeavy;
        public float CancelDodge;
        public float CancelJump;
        public float CancelGuard;
        public float CancelMove;
        public float CancelLeft;
        public float CancelSkill;
        public float IframesFrom;
        public float IframesTo;
        public bool JumpFrames;

        public float Stamina;
        public Hit[] Hits;
        public bool HasCharge;
        public float ChargeFrom;
        public float ChargeTo;
        /// <summary>
        /// NoTurn rows are [from, to); Turn rows add a rate; Motion rows are [left, up, forward]
        /// for each whole frame; Speed rows are [from, to, start value, end value].
        /// </summary>
        public float[][] NoTurn;
        public float[][] Turn;
        public float[][] Motion;
        public float[][] Speed;
        public float GuardFrom;
        public float GuardTo;
        public float ChainLightFrom;
        public float ChainLightTo;
        public byte ChainLightSwing;
        public float ChainHeavyFrom;
        public float ChainHeavyTo;
        /// <summary>
        /// Gives the swing number only inside [ChainLightFrom, ChainLightTo). A ChainLightSwing of
        /// 0 means there is no light chain, so the result is 0 at every frame.
        /// </summary>
        public int LightAt(float frame) =>
            ChainLightSwing != 0 && frame >= ChainLightFrom && frame < ChainLightTo ? ChainLightSwing : 0;
        /// <summary>
        /// Has no off switch like LightAt: the window is empty only when ChainHeavyTo is not above
        /// ChainHeavyFrom.
        /// </summary>
        public bool Heavy2At(float frame) => frame >= ChainHeavyFrom && frame < ChainHeavyTo;
        /// <summary>
        /// Interpolates linearly between the Motion rows on either side of frame. Example: rows 2
        /// and 3 with forward 0.4 and 1.0, at frame 2.25, give u = 0.25 and forward = 0.4 + 0.6 *
        /// 0.25 = 0.55.
        /// </summary>
        public void MotionAt(float frame, out float left, out float up, out float forward)
        {
            // An action with no motion rows reports no displacement.
            if (Motion.Length == 0) { left = up = forward = 0; return; }
            int last = Motion.Length - 1;
            frame = F.Clamp(frame, 0, last);
            // This Math.Min and the one for q keep both indices at or below last, so the final row
            // pairs with itself and the value holds flat there.
            int i = Math.Min((int)F.Floor(frame), last);
            var p = Motion[i];
            var q = Motion[Math.Min(i + 1, last)];
            float u = frame - i;
            left = p[0] + (q[0] - p[0]) * u;
            up = p[1] + (q[1] - p[1]) * u;
            forward = p[2] + (q[2] - p[2]) * u;
        }
        public float UpAt(float frame) { MotionAt(frame, out _, out var up, out _); return up; }
        /// <summary>
        /// Null when the action has no hits, so callers must check.
        /// </summary>
        public Hit FirstHit => Hits.Length > 0 ? Hits[0] : null;
        /// <summary>
        /// Scans the half-open NoTurn windows. Any match forbids turning; no match, including an
        /// empty array, allows it.
        /// </summary>
        public bool CanTurn(float frame)
        {
            foreach (var w in NoTurn)
                if (frame >= w[0] && frame < w[1]) return false;
            return true;
        }
        /// <summary>
        /// The first matching Turn window wins, so overlapping rows are settled by their order.
        /// Outside every window the rate is 360.
        /// </summary>
        public float TurnRate(float frame)
        {
            foreach (var w in Turn)
                if (frame >= w[0] && frame < w[1]) return w[2];
            return 360f;
        }
        public float SpeedAt(float frame) => SpeedAt(Speed, frame);
        /// <summary>
        /// Ramps linearly across the first window that contains frame. Example: row [0, 10, 1, 0.5]
        /// at frame 4 gives 1 + (0.5 - 1) * 4 / 10 = 0.8. Outside every window the scale is 1. Both
        /// ActionDef and AirAttackDef use this.
        /// </summary>
        public static float SpeedAt(float[][] windows, float frame)
        {
            foreach (var w in windows)
                if (frame >= w[0] && frame < w[1]) return w[2] + (w[3] - w[2]) * (frame - w[0]) / (w[1] - w[0]);
            return 1f;
        }
        /// <summary>
        /// Frame is measured from the hit's from, not from the action's start, so row 0 is the
        /// blade at the hit's first frame. The fractional part blends neighbouring rows for both
        /// end points. With no rows it returns false and leaves a and b at zero.
        /// </summary>
        public static bool BladeAt(float[][] blade, float from, float frame, out Vec3 a, out Vec3 b)
        {
            a = b = Vec3.Zero;
            if (blade.Length == 0) return false;
            int last = blade.Length - 1;
            float t = F.Clamp(frame - F.Floor(from), 0, last);
            var p = blade[(int)t];
            var q = blade[Math.Min((int)t + 1, last)];
            float u = F.Fract(t);
            a = new Vec3(p[0] + (q[0] - p[0]) * u, p[1] + (q[1] - p[1]) * u, p[2] + (q[2] - p[2]) * u);
            b = new Vec3(p[3] + (q[3] - p[3]) * u, p[4] + (q[4] - p[4]) * u, p[5] + (q[5] - p[5]) * u);
            return true;
        }
    }

    /// <summary>
    /// Equality and hashing use only Weapon and TwoHand. The hash Weapon * 2 + flag is different
    /// for every pair.
    /// </summary>
    public struct Moveset : IEquatable<Moveset>
    {
        public byte Weapon;
        public bool TwoHand;
        /// <summary>
        /// Weapon must fit in a byte, because the cast keeps only the low eight bits.
        /// </summary>
        public Moveset(int weapon, bool twoHand = false) { Weapon = (byte)weapon; TwoHand = twoHand; }
        public ActionDef Attack(AttackKind kind) => ErData.Attack(Weapon, TwoHand, kind);
        public bool Has(AttackKind kind) => Attack(kind) != null;
        public AirAttackDef Air(bool heavy) => ErData.Air(Weapon, TwoHand, heavy ? 1 : 0);
        /// <summary>
        /// The paired air attack always uses kind 2 with the two-hand flag forced off, whatever
        /// TwoHand holds.
        /// </summary>
        public AirAttackDef AirPaired() => ErData.Air(Weapon, false, 2);
        /// <summary>
        /// Needs ErData.Load to have run and Weapon to be inside the loaded table.
        /// </summary>
        public WeaponInfo Info => ErData.Weapons[Weapon];
        public bool Equals(Moveset o) => Weapon == o.Weapon && TwoHand == o.TwoHand;
        public override bool Equals(object obj) => obj is Moveset o && Equals(o);
        public override int GetHashCode() => Weapon * 2 + (TwoHand ? 1 : 0);
        public static bool operator ==(Moveset a, Moveset b) => a.Equals(b);
        public static bool operator !=(Moveset a, Moveset b) => !a.Equals(b);
    }

    /// <summary>
    /// What A, B and C mean depends on Tag. Roll and CrouchRoll store load and direction, Jump
    /// stores its kind, strafe landings store a direction, and Attack stores the weapon, a
    /// hand-or-skill byte and the AttackKind.
    /// </summary>
    public struct ActionId : IEquatable<ActionId>
    {
        public ActionTag Tag;
        public byte A;
        public byte B;
        public byte C;
        public ActionId(ActionTag tag, byte a = 0, byte b = 0, byte c = 0) { Tag = tag; A = a; B = b; C = c; }
        public static ActionId Roll(Load l, Dir d) => new ActionId(ActionTag.Roll, (byte)l, (byte)d);
        public static ActionId CrouchRoll(Load l, Dir d) => new ActionId(ActionTag.CrouchRoll, (byte)l, (byte)d);
        public static ActionId Jump(JumpKind k) => new ActionId(ActionTag.Jump, (byte)k);
        public static ActionId LandStrafeWalk(Dir d) => new ActionId(ActionTag.LandStrafeWalk, (byte)d);
        public static ActionId LandStrafe(Dir d) => new ActionId(ActionTag.LandStrafe, (byte)d);
        public static readonly ActionId Backstep = new ActionId(ActionTag.Backstep);
        public static readonly ActionId SprintStop = new ActionId(ActionTag.SprintStop);
        public static readonly ActionId LandLight = new ActionId(ActionTag.LandLight);
        public static readonly ActionId LandRun = new ActionId(ActionTag.LandRun);
        public static readonly ActionId LandSprint = new ActionId(ActionTag.LandSprint);
        public static readonly ActionId LandHeavy = new ActionId(ActionTag.LandHeavy);
        public static readonly ActionId LandFall = new ActionId(ActionTag.LandFall);
        /// <summary>
        /// B is 0 for one hand and 1 for two hands. SkillAction uses 2 and above, so skill attacks
        /// never collide with plain ones.
        /// </summary>
        public static ActionId Attack(Moveset m, AttackKind k) => new ActionId(ActionTag.Attack, m.Weapon, (byte)(m.TwoHand ? 1 : 0), (byte)k);
        public static readonly ActionId GuardHit = new ActionId(ActionTag.GuardHit);
        public static readonly ActionId GuardBreak = new ActionId(ActionTag.GuardBreak);
        public static readonly ActionId GuardBlow = new ActionId(ActionTag.GuardBlow);
        public static ActionId Hurt(HurtLevel l, Dir d) => new ActionId(ActionTag.Hurt, (byte)l, (byte)d);
        public bool IsAttack => Tag == ActionTag.Attack;
        /// <summary>
        /// For skill attacks B is 2 or more, so TwoHand reads false here.
        /// </summary>
        public Moveset Moveset => new Moveset(A, B == 1);
        /// <summary>
        /// Example: SkillAction with skill 3 stores B = 5, and this reads back 3. A non-attack tag,
        /// or B below 2, gives -1.
        /// </summary>
        public int Skill => Tag == ActionTag.Attack && B >= 2 ? B - 2 : -1;
        public static ActionId SkillAction(int weapon, int skill, AttackKind k) => new ActionId(ActionTag.Attack, (byte)weapon, (byte)(2 + skill), (byte)k);
        public AttackKind Kind => (AttackKind)C;
        public bool IsRollLike => Tag == ActionTag.Roll || Tag == ActionTag.CrouchRoll;

        /// <summary>
        /// Throws instead of returning null. Call ErData.Action directly when an action may be
        /// missing.
        /// </summary>
        public ActionDef Def()
        {
            return ErData.Action(this)
                   ?? throw new InvalidOperationException($"no extracted data for {this}");
        }
        /// <summary>
        /// A fixed cost for each tag; every tag not listed costs 0.
        /// </summary>
        public float StartCost() => Tag switch
        {
            ActionTag.Roll or ActionTag.CrouchRoll => 12f,
            ActionTag.Backstep => 8f,
            ActionTag.Jump => 10f,
            _ => 0,
        };
        /// <summary>
        /// Speed carried out of the action, taken from the loaded movement speeds. The first arm
        /// that matches wins, so the empty-load roll (0.4 of run speed) must stay above the plain
        /// Roll arm.
        /// </summary>
        public float ExitSpeed() => Tag switch
        {
            ActionTag.Roll when A == (byte)Load.Empty => ErData.RUN_SPEED * 0.4f,
            ActionTag.Roll or ActionTag.LandRun => ErData.RUN_SPEED,
            ActionTag.CrouchRoll => ErData.CROUCH_RUN_SPEED,
            ActionTag.LandSprint => ErData.SPRINT_SPEED,
            ActionTag.LandStrafeWalk => ErData.WALK_SPEED,
            ActionTag.LandStrafe => A switch
            {
                (byte)Dir.Front => ErData.RUN_SPEED,
                (byte)Dir.Back => ErData.RUN_BACK_SPEED,
                _ => ErData.RUN_SIDE_SPEED,
            },
            _ => 0,
        };
        /// <summary>
        /// Tag goes in the top byte, then A, B and C. ErData.Load builds this key from four bytes
        /// in the same order, so the two must stay in step.
        /// </summary>
        public int Key => ((byte)Tag << 24) | (A << 16) | (B << 8) | C;
        public bool Equals(ActionId o) => Tag == o.Tag && A == o.A && B == o.B && C == o.C;
        public override bool Equals(object obj) => obj is ActionId o && Equals(o);
        public override int GetHashCode() => Key;
        public static bool operator ==(ActionId a, ActionId b) => a.Equals(b);
        public static bool operator !=(ActionId a, ActionId b) => !a.Equals(b);
        /// <summary>
        /// For attacks, when an index lies outside the loaded tables, the raw weapon byte is
        /// printed instead of a name and the skill name is left out.
        /// </summary>
        public override string ToString() => Tag switch
        {
            ActionTag.Roll or ActionTag.CrouchRoll => $"{Tag}({(Load)A}, {(Dir)B})",
            ActionTag.Jump => $"Jump({(JumpKind)A})",
            ActionTag.LandStrafeWalk or ActionTag.LandStrafe => $"{Tag}({(Dir)A})",
            ActionTag.Attack => $"Attack({(A < ErData.Weapons.Length ? ErData.Weapons[A].Name : A.ToString())}{(B == 1 ? " 2H" : B >= 2 && B - 2 < ErData.Skills.Length ? " " + ErData.Skills[B - 2].Name : "")}, {(AttackKind)C})",
            ActionTag.Hurt => $"Hurt({(HurtLevel)A}, {(Dir)B})",
            _ => Tag.ToString(),
        };
    }
}
