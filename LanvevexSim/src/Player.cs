/*
 * Simulates one fighter in fixed 1/60 s steps. Step first reads buttons into a one-slot request
 * buffer, then advances hit-stop, any air attack and any weapon swap, dispatches to Ground, DoAct
 * or DoAir according to State, and finally regenerates stamina when that branch allows it. Acts
 * run on frame counters that grow by 0.5 per step at speed 1, and their definitions supply root
 * motion, cancel windows, hit windows and blade poses. Buffered requests become new acts through
 * the Pick and Next helpers, while _peak and _jumpBase tie jumps, falls and Land's fall damage
 * together.
 */
using System;
using System.Collections.Generic;

namespace Lanvevex.Sim
{
    public class Player
    {
        /// <summary>
        /// Fixed step length in seconds. Per-second rates such as speeds, stamina and turn rates
        /// are multiplied by it, while act frames advance by 0.5 per step instead.
        /// </summary>
        const float DT = 1f / 60f;
        /// <summary>
        /// DeadT grows by 0.5 per step, so reaching 90 takes 180 steps, three seconds at 60 steps
        /// per second.
        /// </summary>
        const float RESPAWN_FRAMES = 90f;

        public Vec3 Pos;
        public float Yaw; // radians
        public float Hp;
        public float Stamina;

        /// <summary>
        /// Selects which of Ground, DoAct or DoAir runs each step. While Dead, Step only counts
        /// toward respawn.
        /// </summary>
        public StateKind State;
        /// <summary>
        /// The running act with its frame F and two masks indexed by hit number: Landed marks hits
        /// that already connected, and Paid marks hits whose stamina was already charged.
        /// </summary>
        public Act Act;
        /// <summary>
        /// Airborne velocity and flags (Jumped, Thrown, Falling, Gravity) read by DoAir and Land
        /// while State is Air.
        /// </summary>
        public Air Air;
        public float DeadT;
        public float Speed;
        public Vec3 MoveDir;
        /// <summary>
        /// Extra stance walking velocity from the last DoAct step. It is zero outside a stance or
        /// without stick input.
        /// </summary>
        public Vec3 StanceWalk;
        public bool Sprinting;
        public bool Crouching;
        public bool Guarding;
        public Load Load;
        public int Weapon;
        public int Left;
        public Grip Grip;
        public bool InCombat;

        /// <summary>
        /// Single pending request. ReadButtons overwrites it, so a later press replaces an earlier
        /// one that was not yet consumed.
        /// </summary>
        public Req? Buffer;
        /// <summary>
        /// Air attack that runs alongside Air or a jump act. Step advances its F, and Land turns it
        /// into a landing attack.
        /// </summary>
        public AirAttack? AirAttackState;
        /// <summary>
        /// Pending grip or weapon change. The new loadout is copied in once F reaches the swap's
        /// Apply frame, and the state clears at Total.
        /// </summary>
        public Swap? SwapState;

        /// <summary>
        /// Seconds of frozen simulation after a hit. While it is positive, Step returns right after
        /// reading buttons.
        /// </summary>
        public float HitStop;

        /// <summary>
        /// Number of samples Sweep writes into an ActiveHit's SweepA and SweepB arrays.
        /// </summary>
        public const int SWEEP_STEPS = 5;

        public Vec3 Spawn;
        public bool Regenerating { get; private set; }
        /// <summary>
        /// Turn rates in degrees per second, converted to radians per step in Ground.
        /// </summary>
        public float TurnRun = 1080, TurnSprint = 480; // deg/s
        /// <summary>
        /// Fall distance at or above which an ordinary landing becomes LandHeavy.
        /// </summary>
        public float HeavyLandingFall = 8;
        /// <summary>
        /// An extra left and right weapon pair that Paired and SameType treat as matching.
        /// </summary>
        public int PairsLeft = -1, PairsRight = -1;
        /// <summary>
        /// Skills whose chain moves from part 1 to 2 and from 2 to 3 on heavy presses instead of
        /// skill presses.
        /// </summary>
        public readonly HashSet<int> HeavyFollowUps = new HashSet<int>();
        /// <summary>
        /// Optional gate that Start checks before any attack. When null, every attack may start.
        /// </summary>
        public Func<ActionId, bool> CanAfford;
        /// <summary>
        /// Optional gate for air attacks. When null, the check is skipped.
        /// </summary>
        public Func<Moveset, AirAttackDef, bool> CanAffordAir;
        public bool PairedCrouchAttack;
        public bool EarlyRollAttacks;
        public bool QueueCrouch;
        public bool NoAirJumpBuffer;
        public bool JumpAttackChains;
        /// <summary>
        /// Minimum time, counted in act-frame units, between a heavy release and the next heavy
        /// press. Zero or less disables the debounce.
        /// </summary>
        public float HeavyDebounce;
        /// <summary>
        /// Starts large so the very first heavy press passes the debounce.
        /// </summary>
        float _sinceHeavyUp = 999;
        public bool GuardWhileSprinting;
        public bool EmptyHandGuards;
        public bool ExternalFallDamage;
        public bool MoveAlongWish;
        public bool PairedOnLight;
        public bool PairByType;
        /// <summary>
        /// DodgeIframes replaces an act's own invincibility window for rolls and backsteps.
        /// DodgeRecovery is the number of seconds that must pass between dodges.
        /// </summary>
        public float DodgeIframes; public float DodgeRecovery;
        /// <summary>
        /// Seconds since the last dodge, capped at 1000. It starts at the cap so the first dodge is
        /// never too soon.
        /// </summary>
        float _sinceDodge = 1e3f;
        public bool NoFlinch;
        /// <summary>
        /// Below this fall distance, a landing that was not a jump returns straight to Ground.
        /// </summary>
        public float MinLandingFall;
        /// <summary>
        /// Falls that were not jumps play LandFall at or above this distance.
        /// </summary>
        public float StopLandingFall;
        /// <summary>
        /// Extra drop height that still snaps to the ground instead of starting a fall. The 0.35
        /// tolerance applies as well.
        /// </summary>
        public float StepDown;
        public bool LightLandings;
        /// <summary>
        /// Horizontal speed that air control aims for. AirAccel caps how much the velocity may
        /// change per second.
        /// </summary>
        public float AirSpeed;
        public float AirAccel;
        /// <summary>
        /// Downward speed cap used in DoAir. Zero or less leaves only the fixed cap of 40.
        /// </summary>
        public float MaxFallSpeed;
        /// <summary>
        /// Number of jump frames during which a free stick sets Yaw instantly.
        /// </summary>
        public float JumpTurnFrames;
        public bool BetterJumping;
        public bool ShortRunLandings;
        /// <summary>
        /// When positive, StartJump rescales JumpScale so the jump's peak reaches this height.
        /// </summary>
        public float JumpHeight;
        public float SprintScale = 1;
        public float JumpScale = 1;
        public float MoveScale = 1;
        /// <summary>
        /// _jumpBase is the Y that a jump curve is measured from. _peak is the highest Y since it
        /// was last reset, and Land takes fall distance as _peak minus the ground height.
        /// </summary>
        float _jumpBase, _peak;
        public float ReverseBackstepFrames;
        public float BackstepAttackTurn;
        /// <summary>
        /// A crouch toggle pressed while not on the ground, applied on the next Ground step.
        /// </summary>
        bool _crouchQueued;
        /// <summary>
        /// Equipped skill index, or -1 for none. ReadButtons and HasSkill treat negative values as
        /// no skill.
        /// </summary>
        public int Skill = -1;
        public bool InstantSprint;
        public bool NoAirAttackBuffer;
        /// <summary>
        /// Stance walking moves at 98% of walk speed scaled by stick tilt (at least half tilt) and
        /// turns at 240 degrees per second.
        /// </summary>
        public const float StanceWalkScale = 0.98f, StanceTurnRate = 240f;
        public bool LandFollowUps;
        public bool LandInPlace;
        public bool ResumeAirAttacks;
        public const float HoldFrame = 4;
        public bool FallAttacks;
        public bool AttacksOffLedges;
        public bool ActFalling;
        /// <summary>
        /// Vertical velocity of a fall that happens inside an attack act, integrated by
        /// FallsOnInAct.
        /// </summary>
        float _actFallVel;
        /// <summary>
        /// Height above ground that lets a fall that was not a jump start an air attack, when
        /// FallAttacks is set.
        /// </summary>
        public const float FALL_ATTACK_HEIGHT = 1f;
        /// <summary>
        /// A release act held back until landing when the leap apex is reached while still above
        /// ground.
        /// </summary>
        ActionId? _leapRelease;
        public float AimPitch;                // radians, positive = up
        /// <summary>
        /// Height of the pitch pivot in the blade's local frame.
        /// </summary>
        public const float AIM_PIVOT = 1f;
        /// <summary>
        /// Optional test of whether the full form of a skill can be paid. SkillAct falls back to
        /// the weak form when it returns false.
        /// </summary>
        public Func<ActionId, bool> SkillPaid;
		/// <summary>
		/// This step's stick direction (null when idle) and whether a target is locked, saved by
		/// Step for SkillStart.
		/// </summary>
		Vec3? _stepWish;
		bool _stepLocked;
        /// <summary>
        /// True while fewer than DodgeRecovery seconds have passed since StartDodge. With
        /// DodgeRecovery at zero it never blocks.
        /// </summary>
        bool DodgeTooSoon() => DodgeRecovery > 0 && _sinceDodge < DodgeRecovery;

        public Player(Vec3 spawn) { Reset(spawn); }

        /// <summary>
        /// Restores full health and stamina, the default loadout and grounded idle at spawn. The
        /// private input timers are cleared too, so no held-button state survives a respawn.
        /// </summary>
        void Reset(Vec3 spawn)
        {
            Pos = spawn;
            Yaw = 0;
            Hp = ErData.MAX_HP;
            Stamina = ErData.MAX_STAMINA;
            State = StateKind.Ground;
            Act = default;
            Air = default;
            DeadT = 0;
            Speed = 0;
            MoveDir = Vec3.UnitZ;
            Sprinting = Crouching = Guarding = false;
            Load = Load.Medium;
            Weapon = ErData.DEFAULT_WEAPON;
            Left = ErData.SHIELD;
            Grip = Grip.OneHand;
            InCombat = false;
            Buffer = null;
            AirAttackState = null;
            SwapState = null;
            HitStop = 0;
            Spawn = spawn;
            _guardT = _guardCounter = _dodgeHold = 0;
            _dodgeArmed = _sprintSpent = _crouchQueued = false;
            // Both fall references start at spawn height, so the first landing measures from
            // there.
            _jumpBase = _peak = spawn.Y;
        }

        /// <summary>
        /// OneHand uses the right weapon's one-handed set and TwoHandRight uses the right weapon
        /// two-handed. Any other grip uses the left weapon two-handed.
        /// </summary>
        public Moveset Moveset()
        {
            switch (Grip)
            {
                case Grip.OneHand: return new Moveset(Weapon);
                case Grip.TwoHandRight: return new Moveset(Weapon, true);
                default: return new Moveset(Left, true);
            }
        }

        /// <summary>
        /// Dual wielding counts only in one-hand grip and only when the moveset has PairedLight1.
        /// The hands must then hold the same weapon, the configured pair, or (with PairByType)
        /// weapons of the same category.
        /// </summary>
        public bool Paired() => Grip == Grip.OneHand && (Left == Weapon ||
            (Left == PairsLeft && Weapon == PairsRight) || (PairByType && SameType())) && Moveset().Has(AttackKind.PairedLight1);

        /// <summary>
        /// Compares weapon categories by index into ErData.Weapons. An index outside the table, or
        /// a shield or fist in the left hand, gives false.
        /// </summary>
        bool SameType()
        {
            var w = ErData.Weapons;
            if (w == null || Weapon < 0 || Left < 0 || Weapon >= w.Length || Left >= w.Length) return false;
            if (Left == ErData.SHIELD || Left == ErData.FIST) return false;
            int c = w[Weapon].Category;
            // The configured pair also matches when its right member shares the right weapon's
            // category.
            return w[Left].Category == c || (Left == PairsLeft && PairsRight >= 0 && PairsRight < w.Length
                && w[PairsRight].Category == c);
        }

        /// <summary>
        /// The left button guards in two-handed grips, with a shield, or when the right weapon does
        /// the guarding. Otherwise it attacks with the left weapon.
        /// </summary>
        public LeftButton LeftButtonDoes()
        {
            if (Grip != Grip.OneHand || Left == ErData.SHIELD || GuardsWithRight()) return LeftButton.Guard;
            return LeftButton.Attack;
        }

        /// <summary>
        /// With EmptyHandGuards, an empty left hand lets the right weapon guard. With
        /// PairedOnLight, identical weapons guard this way, since their paired attacks come from
        /// the light button.
        /// </summary>
        public bool GuardsWithRight() => Grip == Grip.OneHand && Weapon != ErData.FIST &&
            ((EmptyHandGuards && Left == ErData.FIST) || (PairedOnLight && Left == Weapon));

        /// <summary>
        /// Paired attacks come from the main moveset, and single left attacks from the left
        /// weapon's own one-handed moveset. Each list is tried in order and the first kind present
        /// wins; the result is null when none is present.
        /// </summary>
        ActionId? PickLeft(AttackKind[] paired, AttackKind[] single)
        {
            if (Paired()) return Pick(paired);
            var m = new Moveset(Left);
            foreach (var k in single) if (m.Has(k)) return ActionId.Attack(m, k);
            return null;
        }

        /// <summary>
        /// Tries each kind in order against the current moveset, so callers list the preferred
        /// attack first and a fallback after it.
        /// </summary>
        ActionId? Pick(params AttackKind[] kinds)
        {
            var m = Moveset();
            foreach (var k in kinds) if (m.Has(k)) return ActionId.Attack(m, k);
            return null;
        }

        public Vec3 Facing() => SimMath.DirOf(Yaw);
        /// <summary>
        /// Turns the facing a quarter turn in the horizontal plane. Sweep and root motion use this
        /// as the local X axis.
        /// </summary>
        Vec3 LeftDir() { var f = Facing(); return new Vec3(f.Z, 0, -f.X); }

        public bool IsDead => State == StateKind.Dead;

        /// <summary>
        /// A jump act counts as airborne only while its rise curve is above zero. The frames before
        /// liftoff and after touchdown do not count.
        /// </summary>
        public bool Airborne()
        {
            switch (State)
            {
                case StateKind.Air: return true;
                case StateKind.Act:
                    return ActFalling || (Act.Id.Tag == ActionTag.Jump && Act.Id.Def().UpAt(Act.F) > 0);
                default: return false;
            }
        }

        /// <summary>
        /// Rolls and backsteps use DodgeIframes from their start when it is set, and other acts use
        /// their definition's window. A partial Blinkbolt skill act gets no invincibility, and Dead
        /// is always invincible.
        /// </summary>
        public bool Invincible()
        {
            switch (State)
            {
                case StateKind.Act:
                    if (DodgeIframes > 0 && Act.Id.Tag is ActionTag.Roll or ActionTag.CrouchRoll or ActionTag.Backstep)
                        return Act.F < DodgeIframes;
                    var def = Act.Id.Def();
                    if (IsSkill(Act.Id) && !FullSkill(Act.Id) && Act.Id.Skill < ErData.Skills.Length
                        && ErData.Skills[Act.Id.Skill].Name.StartsWith("Blinkbolt"))
                        return false;
                    return Act.F >= def.IframesFrom && Act.F < def.IframesTo;
                case StateKind.Dead:
                    return true;
                default:
                    return false;
            }
        }

        float _dodgeHold;
        bool _dodgeArmed;
        bool _sprintSpent;
        float _guardT;
        float _guardCounter;

        /// <summary>
        /// Puts the hold counter at the sprint threshold and disarms the pending dodge, so the next
        /// release does not buffer a dodge.
        /// </summary>
        public void SprintOn()
        {
            _dodgeHold = 10f;
            _dodgeArmed = false;
            Sprinting = true;
        }

        public bool GuardUp() => Guarding && _guardT >= 0;

        /// <summary>
        /// True inside an attack's guard frames. These block without the GuardHit reaction.
        /// </summary>
        public bool AttackGuard()
        {
            if (State != StateKind.Act) return false;
            var def = Act.Id.Def();
            return Act.F >= def.GuardFrom && Act.F < def.GuardTo;
        }

        /// <summary>
        /// A blocked hit sets the counter to 20 and Step lowers it by 0.5 per step, so the window
        /// lasts 40 steps.
        /// </summary>
        public bool GuardCounterReady() => _guardCounter > 0;

        public float GuardT => _guardT;
        public float DodgeHold => _dodgeHold;

        /// <summary>
        /// An air attack takes priority. Its damage values come from the first hit of the landing
        /// attack it will become, with the air definition's window and radius, and HitDone stops it
        /// after one connect unless LandFollowUps is set. Otherwise the first live hit of the
        /// current attack act that has not yet landed is used.
        /// </summary>
        public ActiveHit ActiveHitNow()
        {
            if (AirAttackState is AirAttack air)
            {
                var def = air.Def;
                bool live = (LandFollowUps || !air.HitDone) && air.F >= def.From && air.F < def.To;
                var first = air.Moveset.Attack(LandingOf(air))?.FirstHit;
                if (first == null) return null;
                var airHit = new ActiveHit { Attack = air.Moveset.Info.Attack, Mv = first.Mv, GuardDamage = first.GuardDamage, Stop = first.Stop, Radius = def.Radius };
                // If BladeAt fails for any sample frame, no hit is reported.
                if (!Sweep(def.Blade, def.From, air.F, 0.5f * def.SpeedAt(air.F), airHit)) return null;
                return live ? airHit : null;
            }
            if (State != StateKind.Act || !Act.Id.IsAttack) return null;
            if (LiveHit(Act, out var h) < 0) return null;
            var active = new ActiveHit { Attack = Act.Id.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage, Stop = h.Stop, Radius = h.Radius };
            // Half the speed is the frame advance of one step, so the sweep covers the blade's
            // path since the previous step.
            if (!Sweep(h.Blade, h.From, Act.F, 0.5f * Act.Id.Def().SpeedAt(Act.F), active)) return null;
            return active;
        }

        /// <summary>
        /// Returns hit i of the current attack when its window overlaps the last step, whether or
        /// not it already landed. For example, with From 10, To 12, F 12.5 and a step of 1, the
        /// previous frame 11.5 is inside the window, so the hit qualifies and its sweep ends at 12.
        /// </summary>
        public ActiveHit WindowHit(int i)
        {
            if (State != StateKind.Act || !Act.Id.IsAttack) return null;
            var hits = Act.Id.Def().Hits;
            float step = 0.5f * Act.Id.Def().SpeedAt(Act.F);
            if (i < 0 || i >= hits.Length || Act.F < hits[i].From || Act.F - step >= hits[i].To) return null;
            var h = hits[i];
            var active = new ActiveHit { Attack = Act.Id.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage, Stop = h.Stop, Radius = h.Radius };
            if (!Sweep(h.Blade, h.From, F.Min(Act.F, h.To), step, active)) return null;
            return active;
        }

        /// <summary>
        /// Samples the blade at SWEEP_STEPS evenly spaced frames, from the previous step's frame
        /// (never before the hit's From) up to frame, and turns the local hilt and tip into world
        /// points. With from 8, frame 10 and step 1, the samples are 9, 9.25, 9.5, 9.75 and 10.
        /// </summary>
        bool Sweep(float[][] blade, float from, float frame, float step, ActiveHit into)
        {
            var fwd = Facing();
            var left = LeftDir();
            float start = F.Max(frame - step, from);
            for (int s = 0; s < SWEEP_STEPS; s++)
            {
                float t = start + (frame - start) * s / (SWEEP_STEPS - 1f);
                if (!ActionDef.BladeAt(blade, from, t, out var hilt, out var tip)) return false;
                if (AimPitch != 0) { hilt = Pitched(hilt); tip = Pitched(tip); }
                // Local X maps to the left direction, Y to world up and Z to the facing.
                into.SweepA[s] = Pos + left * hilt.X + Vec3.UnitY * hilt.Y + fwd * hilt.Z;
                into.SweepB[s] = Pos + left * tip.X + Vec3.UnitY * tip.Y + fwd * tip.Z;
            }
            return true;
        }

        /// <summary>
        /// Rotates a local point about the horizontal axis at height AIM_PIVOT, and positive pitch
        /// lifts forward points. At 90 degrees, a point one unit forward at pivot height ends up
        /// one unit above the pivot.
        /// </summary>
        Vec3 Pitched(Vec3 v)
        {
            float cos = F.Cos(AimPitch);
            float sin = F.Sin(AimPitch);
            float up = v.Y - AIM_PIVOT;
            return new Vec3(v.X, AIM_PIVOT + up * cos + v.Z * sin, v.Z * cos - up * sin);
        }

        /// <summary>
        /// Returns the index of the first hit whose window holds the act frame and whose Landed bit
        /// is clear. Otherwise it returns -1 with hit set to null.
        /// </summary>
        public static int LiveHit(Act a, out Hit hit)
        {
            var hits = a.Id.Def().Hits;
            for (int h = 0; h < hits.Length; h++)
                if (a.F >= hits[h].From && a.F < hits[h].To && (a.Landed & (1u << h)) == 0) { hit = hits[h]; return h; }
            hit = null;
            return -1;
        }

        /// <summary>
        /// Builds a mask of every hit that starts before the first hit ends, which are the blows of
        /// the opening swing. Only the first 32 hits fit in the mask.
        /// </summary>
        public static uint SwingHits(ActionDef landing)
        {
            var first = landing.FirstHit;
            uint bits = 0;
            for (int h = 0; h < landing.Hits.Length && h < 32; h++)
                if (first != null && landing.Hits[h].From < first.To) bits |= 1u << h;
            return bits;
        }

        /// <summary>
        /// Finds the first hit of the full landing attack that starts at or after the air
        /// definition's end, minus half a frame. Returns -1 when there is none or when either
        /// definition is missing.
        /// </summary>
        public static int LaterBlow(AirAttack at, out ActionDef full)
        {
            full = at.Moveset.Attack(LandingOf(at));
            if (full == null || at.Def == null) return -1;
            for (int h = 0; h < full.Hits.Length; h++)
                if (full.Hits[h].From >= at.Def.To - 0.5f) return h;
            return -1;
        }

        /// <summary>
        /// Returns later blow i of an air attack's landing attack. It uses the same one-step
        /// overlap test as WindowHit, measured against the air attack's frame.
        /// </summary>
        public ActiveHit AirBlowHit(int i)
        {
            if (AirAttackState is not AirAttack air) return null;
            int later = LaterBlow(air, out var full);
            if (later < 0 || i < later || i >= full.Hits.Length) return null;
            var h = full.Hits[i];
            float step = 0.5f * air.Def.SpeedAt(air.F);
            if (air.F < h.From || air.F - step >= h.To) return null;
            var blow = new ActiveHit { Attack = air.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage, Stop = h.Stop, Radius = h.Radius };
            if (!Sweep(h.Blade, h.From, F.Min(air.F, h.To), step, blow)) return null;
            return blow;
        }

        /// <summary>
        /// True for all six jump-attack landing kinds, both full and short.
        /// </summary>
        public static bool IsJumpLanding(AttackKind k) => k == AttackKind.JumpLightLand || k == AttackKind.JumpLightLandShort
            || k == AttackKind.JumpHeavyLand || k == AttackKind.JumpHeavyLandShort
            || k == AttackKind.PairedJumpLand || k == AttackKind.PairedJumpLandShort;

        public static AttackKind LandingOf(AirAttack attack) => attack.Paired ? AttackKind.PairedJumpLand
            : attack.Heavy ? AttackKind.JumpHeavyLand : AttackKind.JumpLightLand;

        /// <summary>
        /// Records a connect so the same hit is not reported again. An air attack sets HitDone, and
        /// an act sets the Landed bit of its current live hit.
        /// </summary>
        public void MarkHit()
        {
            if (AirAttackState is AirAttack air)
            {
                air.HitDone = true;
                AirAttackState = air;
                return;
            }
            if (State == StateKind.Act)
            {
                int h = LiveHit(Act, out _);
                if (h >= 0) Act.Landed |= 1u << h;
            }
        }

        /// <summary>
        /// Advances the player by one 1/60 s step. target is the lock-on point and is null when
        /// nothing is locked.
        /// </summary>
        public void Step(Input inp, ILevel level, Vec3? target, bool inCombat)
        {
            InCombat = inCombat;
            _stepWish = inp.Wish(out var wishDir) ? wishDir : (Vec3?)null;
            _stepLocked = target.HasValue;
            _sinceDodge = F.Min(_sinceDodge + DT, 1e3f);

            // A dead player only counts toward respawn. Reset restores all defaults, but the
            // carried load is kept.
            if (State == StateKind.Dead)
            {
                DeadT += 0.5f;
                if (DeadT >= RESPAWN_FRAMES)
                {
                    var load = Load;
                    Reset(Spawn);
                    Load = load;
                }
                return;
            }

            // Buttons are read before hit-stop, so presses made during a freeze are still
            // buffered.
            ReadButtons(inp);
            if (HitStop > 0) { HitStop -= DT; return; }
            _guardCounter = F.Max(_guardCounter - 0.5f, 0);

            if (AirAttackState is AirAttack air)
            {
                // The air attack's frame advances even while in Air, by half the definition's
                // speed each step, just like acts.
                air.F += 0.5f * air.Def.SpeedAt(air.F);
                AirAttackState = air;
            }
            if (SwapState is Swap swap)
            {
                var sd = ErData.Swap(swap.Kind);
                swap.F += 0.5f;
                if (!swap.Applied && swap.F >= sd.Apply)
                {
                    Grip = swap.Grip;
                    Weapon = swap.Weapon;
                    Left = swap.Left;
                    swap.Applied = true;
                }
                // The swap state stays until its frame reaches Total. The loadout change already
                // happened at Apply.
                SwapState = swap.F < sd.Total ? swap : (Swap?)null;
            }

            bool regen;
            switch (State)
            {
                case StateKind.Ground: regen = Ground(inp, level, target); break;
                case StateKind.Act: regen = DoAct(Act, inp, level, target); break;
                case StateKind.Air: DoAir(Air, inp, level, target.HasValue); regen = false; break;
                default: regen = false; break;
            }
            // Each branch reports whether stamina may regenerate this step. Air never does.
            Regenerating = regen;
            if (regen)
            {
                // Stamina regenerates at 45 per second, halved while guarding. For example, one
                // step adds 0.75, or 0.375 when guarding.
                float rate = Guarding ? 0.5f : 1f;
                Stamina = F.Min(Stamina + 45 * rate * DT, ErData.MAX_STAMINA);
            }
        }

        /// <summary>
        /// _dodgeHold grows by 0.5 per held step, so the sprint threshold of 10 is reached after 20
        /// steps.
        /// </summary>
        bool SprintHeld(Input inp) => inp.Dodge.Held && _dodgeHold >= 10f;

        /// <summary>
        /// Turns this step's presses into Buffer and keeps the hold timers up to date. During an
        /// act, requests are accepted only from InputFrom and dodges only from InputDodgeFrom.
        /// EarlyRollAttacks lifts the first limit for rolls and backsteps, and jump acts accept at
        /// any frame.
        /// </summary>
        void ReadButtons(Input inp)
        {
            bool accept = true, acceptDodge = true;
            if (State == StateKind.Act && Act.Id.Tag != ActionTag.Jump)
            {
                var def = Act.Id.Def();
                bool early = EarlyRollAttacks && (Act.Id.IsRollLike || Act.Id.Tag == ActionTag.Backstep);
                accept = Act.F >= def.InputFrom | early;
                acceptDodge = Act.F >= def.InputDodgeFrom;
            }

            // The queued crouch toggles, so two presses in the air cancel each other out.
            if (QueueCrouch && inp.Crouch && State != StateKind.Ground) _crouchQueued = !_crouchQueued;

            bool inJump = State == StateKind.Air || (State == StateKind.Act && Act.Id.Tag == ActionTag.Jump);
            // Counts act-frame units since the heavy button was last released.
            _sinceHeavyUp = inp.Heavy.Released ? 0 : _sinceHeavyUp + 0.5f;
            bool heavyFull = inp.Heavy.Pressed && (HeavyDebounce <= 0 || _sinceHeavyUp > HeavyDebounce);
            // A press arms a dodge and restarts the hold count. InstantSprint starts the count at
            // the threshold unless the button is also released in the same step.
            if (inp.Dodge.Pressed) { _dodgeHold = InstantSprint && !inp.Dodge.Released ? 10f : 0f; _dodgeArmed = true; }
            if (inp.Dodge.Held) _dodgeHold += 0.5f;
            if (inp.Dodge.Released)
            {
                // A release before the sprint threshold becomes a dodge request, but only when the
                // dodge is armed and the act accepts dodges.
                if (_dodgeArmed && _dodgeHold < 10f && acceptDodge) Buffer = Req.Dodge;
                _dodgeArmed = false;
                _dodgeHold = 0;
                _sprintSpent = false;
            }

            // With NoAirAttackBuffer, attack presses are ignored while an air attack is running.
            bool canBuf = !NoAirAttackBuffer || AirAttackState == null;
            // Later assignments overwrite earlier ones, so within one step skill wins over light,
            // then left, heavy and jump, with dodge lowest.
            if (accept)
            {
                if (inp.Jump.Pressed && !(NoAirJumpBuffer && inJump)) Buffer = Req.Jump;
                if (heavyFull && canBuf) Buffer = Req.Heavy;
                if (inp.Guard.Pressed && LeftButtonDoes() == LeftButton.Attack && canBuf) Buffer = Req.Left;
                // With PairedOnLight and paired weapons, light presses request the paired left
                // attack, unless the current skill act takes a light follow-up.
                if (inp.Light.Pressed && canBuf) Buffer = PairedOnLight && Paired() && !SkillTakesLight() ? Req.Left : Req.Light;
                // During a Lightning Ram act, a held skill button also counts, not only a fresh
                // press.
                if ((inp.Skill.Pressed || (inp.Skill.Held && Rolling())) && !inJump && Skill >= 0) Buffer = Req.Skill;
            }
        }

        /// <summary>
        /// True until the swap reaches StartLen plus FreeFrom. During that time Ground does not
        /// consume buffered requests.
        /// </summary>
        public bool SwapBusy()
        {
            if (SwapState is not Swap s) return false;
            var sd = ErData.Swap(s.Kind);
            return s.F < sd.StartLen + sd.FreeFrom;
        }

        /// <summary>
        /// Runs one grounded step: it consumes the buffer into an act, starts swaps, and handles
        /// crouch, sprint, guard and movement before keeping the feet on the ground. Returns true
        /// when stamina may regenerate.
        /// </summary>
        bool Ground(Input inp, ILevel level, Vec3? target)
        {
            var wish = inp.Wish(out var stick);

            if (_crouchQueued) { _crouchQueued = false; Crouching = !Crouching; }

            if (!SwapBusy())
            if (Buffer is Req request)
            {
                // The request is dropped here even if no act starts. A dodge still in recovery is
                // the exception and is buffered again.
                Buffer = null;
                if (Stamina > 0)
                {
                    // With zero stamina nothing starts. A sprinting light press tries RunLight, a
                    // crouching one tries CrouchAttack and then RollAttack, and heavy presses
                    // prefer the run, counter or charged versions.
                    ActionId? next = null;
                    if (request == Req.Dodge)
                    {
                        if (DodgeTooSoon()) { Buffer = Req.Dodge; next = null; }
                        else { StartDodge(wish ? stick : (Vec3?)null, target); return false; }
                    }
                    else if (request == Req.Jump) { StartJump(inp, target); return false; }
                    else if (request == Req.Left)
                        next = Sprinting
                            ? PickLeft(new[] { AttackKind.PairedRun, AttackKind.PairedLight1 },
                                       new[] { AttackKind.LeftLight1 })
                            : Crouching && PairedCrouchAttack
                            ? PickLeft(new[] { AttackKind.PairedRoll, AttackKind.PairedLight1 },
                                       new[] { AttackKind.LeftLight1 })
                            : PickLeft(new[] { AttackKind.PairedLight1 },
                                       new[] { AttackKind.LeftLight1 });
                    else if (request == Req.Light)
                        next = Sprinting
                            ? Pick(AttackKind.RunLight, AttackKind.Light1)
                            : Crouching
                            ? Pick(AttackKind.CrouchAttack, AttackKind.RollAttack, AttackKind.Light1)
                            : Pick(AttackKind.Light1);
                    else if (request == Req.Skill) next = SkillStart();
                    else
                        next = Sprinting ? Pick(AttackKind.RunHeavy, AttackKind.Heavy1Charge)
                             : GuardCounterReady() ? Pick(AttackKind.GuardCounter, AttackKind.Heavy1Charge)
                             : Pick(AttackKind.Heavy1Charge, AttackKind.Heavy1);
                    if (next != null) { Start(next.Value); return false; }
                }
            }

            if (SwapState == null)
            {
                // Leaving a two-handed grip uses the return swap that matches the side that was
                // two-handed.
                var next = Grip == Grip.TwoHandLeft ? SwapKind.ToOneHandFromLeft : SwapKind.ToOneHandFromRight;
                bool go = true;
                var kind = SwapKind.ToTwoHandRight;
                var toGrip = Grip; var toWeapon = Weapon; var toLeft = Left;
                // Pressing the two-hand button of the current grip returns to one hand; otherwise
                // it switches to that two-handed grip. Right weapons cycle through the indices
                // below ErData.SHIELD and wrap to 0.
                if (inp.TwoHandRight) { if (Grip == Grip.TwoHandRight) { kind = next; toGrip = Grip.OneHand; } else { kind = SwapKind.ToTwoHandRight; toGrip = Grip.TwoHandRight; } }
                else if (inp.TwoHandLeft) { if (Grip == Grip.TwoHandLeft) { kind = next; toGrip = Grip.OneHand; } else { kind = SwapKind.ToTwoHandLeft; toGrip = Grip.TwoHandLeft; } }
                else if (inp.NextWeapon) { kind = SwapKind.NextWeapon; toWeapon = (Weapon + 1) % ErData.SHIELD; }
                else if (inp.NextLeft && Grip == Grip.OneHand) { kind = SwapKind.NextLeft; toLeft = NextLeftHand(Left); }
                else go = false;
                if (go) SwapState = new Swap { Kind = kind, F = 0, Grip = toGrip, Weapon = toWeapon, Left = toLeft, Applied = false };
            }
            if (inp.Crouch) Crouching = !Crouching;

            var wasSprint = Sprinting;
            // Sprinting needs the hold threshold, stick input, stamina, and no exhaustion since
            // the dodge button was last released.
            Sprinting = SprintHeld(inp) && wish && !_sprintSpent && Stamina > 0;
            if (Sprinting)
            {
                Crouching = false;
                if (InCombat)
                {
                    // Sprinting costs 11 stamina per second, but only in combat. Reaching zero
                    // ends the sprint until the dodge button is released.
                    Stamina -= 11f * DT;
                    if (Stamina <= 0) { Stamina = 0; Sprinting = false; _sprintSpent = true; }
                }
            }

            // Releasing the stick while faster than run speed plays SprintStop. The exception is
            // when guarding while sprinting is allowed and the guard is held.
            if (wasSprint && !wish && Speed > ErData.RUN_SPEED + 0.5f)
            {
                if (!GuardWhileSprinting || !inp.Guard.Held) { Start(ActionId.SprintStop); return true; }
            }

            // While guarding, the guard time grows by 0.5 per step. In any other case the guard
            // drops and the timer resets.
            if (inp.Guard.Held && (!Sprinting || GuardWhileSprinting) && LeftButtonDoes() == LeftButton.Guard) { Guarding = true; _guardT += 0.5f; }
            else { Guarding = false; _guardT = 0; }

            bool locked = target.HasValue && !Sprinting;
            // A stick tilt under 0.55 walks.
            bool walk = inp.Walk || inp.Tilt() < 0.55f;
            // Locked-on running depends on the stick direction relative to facing. Within 45
            // degrees of forward is run speed, within 45 degrees of straight back is back speed,
            // and anything between is side speed.
            float target_speed = !wish ? 0
                : Sprinting ? ErData.SPRINT_SPEED * SprintScale
                : Crouching && walk ? ErData.CROUCH_WALK_SPEED
                : Crouching ? ErData.CROUCH_RUN_SPEED
                : walk ? ErData.WALK_SPEED
                : locked
                ? (stick.Dot(Facing()) is var cos && cos > F.Cos(F.ToRadians(45)) ? ErData.RUN_SPEED
                   : cos < -F.Cos(F.ToRadians(45)) ? ErData.RUN_BACK_SPEED : ErData.RUN_SIDE_SPEED)
                : ErData.RUN_SPEED;
            // MoveScale applies to every speed except sprint, which uses SprintScale instead.
            if (!Sprinting) target_speed *= MoveScale;
            // Speed rises at 26 and falls at 32 units per second, per second.
            float rate = target_speed > Speed ? 26 : 32;
            Speed = SimMath.Approach(Speed, target_speed, rate * DT);

            // When locked on, the body turns toward the target at 720 degrees per second while
            // movement follows the stick, so strafing keeps the facing.
            if (target.HasValue && locked)
            {
                if (YawTo(target.Value) is float goal)
                    Yaw = SimMath.TurnToward(Yaw, goal, F.ToRadians(720) * DT);
                if (wish) MoveDir = stick;
            }
            else if (wish)
            {
                float turnRate = Sprinting ? TurnSprint : TurnRun;
                // Sprint-guarding snaps the facing to the stick. Otherwise the facing turns toward
                // the stick at the run or sprint rate.
                Yaw = (Sprinting && Guarding)
                        ? SimMath.YawOf(stick)
                        : SimMath.TurnToward(Yaw, SimMath.YawOf(stick), F.ToRadians(turnRate) * DT);
                // Without MoveAlongWish, movement follows the facing, so turning curves the path.
                MoveDir = MoveAlongWish ? stick : Facing();
            }
            level.Slide(ref Pos, MoveDir * Speed * DT);
            // Walking off an edge switches to Air inside FollowGround.
            if (!FollowGround(level, MoveDir * Speed)) return false;

            return !Sprinting;
        }

        /// <summary>
        /// Runs one step of the current act. It first cancels into feints, skill releases or heavy
        /// releases, then advances the frame, charges stamina per hit, and applies root motion and
        /// turning. It then handles jumps and ledge falls, takes buffered requests inside their
        /// cancel windows, and finally either returns to Ground or keeps the act. Returns whether
        /// stamina may regenerate.
        /// </summary>
        bool DoAct(Act a, Input inp, ILevel level, Vec3? target)
        {
            var def = a.Id.Def();
            var wish = inp.Wish(out var stick);
            float oldF = a.F;

            // Pressing dodge in the charge window of a charged heavy turns it into the matching
            // feint. It also disarms the dodge, so the release does not buffer a roll.
            if (def.HasCharge && a.F >= def.ChargeFrom && a.F < def.ChargeTo && inp.Dodge.Pressed
                && a.Id.IsAttack
                && (a.Id.Kind is AttackKind.Heavy1Charge or AttackKind.Heavy2Charge))
                { var f = a.Id.Kind == AttackKind.Heavy2Charge ? AttackKind.Feint2 : AttackKind.Feint1; var m = a.Id.Moveset; if (m.Has(f)) { Start(ActionId.Attack(a.Id.Moveset, f)); _dodgeArmed = false; return false; } }

            // Releasing the skill button during a charging skill fires its release. Charges other
            // than Skill1 use the weak release when one exists.
            if (IsSkill(a.Id) && def.HasCharge && a.F >= def.ChargeFrom && a.F < def.ChargeTo
                && !inp.Skill.Held && HasSkill(AttackKind.SkillRelease))
            {
                bool weak = a.Id.Kind != AttackKind.Skill1 && HasSkill(AttackKind.SkillReleaseWeak);
                Start(SkillId(weak ? AttackKind.SkillReleaseWeak : AttackKind.SkillRelease)); return false;
            }

            // Holding the skill button on the step after a Skill1 frame passes 4 switches to
            // SkillHeavy at the same frame. This applies only to skills without light or stance
            // follow-ups.
            if (IsSkill(a.Id) && a.Id.Kind is AttackKind.Skill1 or AttackKind.Skill1Weak && inp.Skill.Held
                && a.F >= 4 && a.F - 0.5f * def.SpeedAt(a.F) < 4 && HasSkill(AttackKind.SkillHeavy)
                && !HasSkill(AttackKind.SkillLight) && !HasSkill(AttackKind.SkillStance))
            {
                bool weak = a.Id.Kind == AttackKind.Skill1Weak && HasSkill(AttackKind.SkillHeavyWeak);
                var into = SkillId(weak ? AttackKind.SkillHeavyWeak : AttackKind.SkillHeavy);
                float paidTo = a.F;
                Start(into); if (State == StateKind.Act && Act.Id == into) Act.F = paidTo;
                return false;
            }

            if (IsSkill(a.Id) && !def.HasCharge
                && a.Id.Kind is AttackKind.Skill1 or AttackKind.Skill1Weak && HasSkill(AttackKind.SkillRelease))
            {
                // Detects the apex of a Skill1 leap: the rise is positive now and not positive one
                // step later.
                def.MotionAt(a.F, out _, out var y0, out _);
                def.MotionAt(a.F + 0.5f * def.SpeedAt(a.F), out _, out var y1, out _);
                if ((y0 > 0 && y1 <= 0) || _leapRelease != null)
                {
                    bool weak = a.Id.Kind == AttackKind.Skill1Weak && HasSkill(AttackKind.SkillReleaseWeak);
                    var rel = SkillId(weak ? AttackKind.SkillReleaseWeak : AttackKind.SkillRelease);
                    // While still more than 0.35 above ground, the release waits in _leapRelease
                    // and Land starts it. Otherwise it starts now.
                    if (Pos.Y - level.Height(Pos.X, Pos.Z) > 0.35f) _leapRelease = rel;
                    else { Start(rel); return false; }
                }
            }

            // Releasing heavy during the charge window plays the uncharged heavy of the same
            // stage.
            if (def.HasCharge && a.F >= def.ChargeFrom && a.F < def.ChargeTo
                && !inp.Heavy.Held && a.Id.IsAttack && !IsSkill(a.Id))
            {
                var k = a.Id.Kind == AttackKind.Heavy2Charge ? AttackKind.Heavy2 : AttackKind.Heavy1;
                var m = a.Id.Moveset;
                if (m.Has(k)) { Start(ActionId.Attack(a.Id.Moveset, k)); return false; }
            }

            // Advances the frame by 0.5 per step at speed 1.
            a.F += 0.5f * def.SpeedAt(a.F);

            // Each hit's stamina is charged once, when its From is reached, and Paid bit h records
            // it.
            for (int h = 0; h < def.Hits.Length; h++)
                if ((a.Paid & (1 << h)) == 0 && a.F >= def.Hits[h].From) { Spend(def.Hits[h].Stamina); a.Paid |= (uint)(1 << h); }

            // In a stance with no light or heavy request pending, releasing the skill button ends
            // the stance, and running out of stamina ends it when a hitting loop exists. Holding
            // the button once ready enters the loop. A typed stance with a hitting loop becomes
            // ready at CancelSkill; other stances become ready at Total.
            if (InStance(a.Id) && Buffer is not (Req.Light or Req.Heavy))
            {
                bool typed = a.Id.Kind == AttackKind.SkillStance && def.CancelSkill > 0 && def.CancelSkill < def.Total
                    && ErData.Action(SkillId(AttackKind.SkillLoop)) is ActionDef loopDef && loopDef.Hits.Length > 0;
                bool ready = a.F >= (typed ? def.CancelSkill : def.Total);
                if (!inp.Skill.Held && (a.Id.Kind != AttackKind.SkillStance || ready)
                    && HasSkill(AttackKind.SkillStanceEnd)) { Start(SkillId(AttackKind.SkillStanceEnd)); return false; }
                if (inp.Skill.Held && ready && Stamina <= 0 && HasSkill(AttackKind.SkillStanceEnd))
                { var loop = ErData.Action(SkillId(AttackKind.SkillLoop)); if (loop != null && loop.Hits.Length > 0) { Start(SkillId(AttackKind.SkillStanceEnd)); return false; } }
                if (inp.Skill.Held && ready && SkillAct(AttackKind.SkillLoop, AttackKind.SkillLoopWeak) is ActionId loopId) { Start(loopId); return false; }
            }

            // Rolls and backsteps do not steer while locked on.
            bool dodge = target.HasValue && (a.Id.IsRollLike || a.Id.Tag == ActionTag.Backstep);
            if (a.Id.Tag == ActionTag.Jump && a.F <= JumpTurnFrames && wish && target == null) Yaw = SimMath.YawOf(stick);
            if (def.CanTurn(a.F) && !dodge)
            {
                float? goal = target != null ? YawTo(target.Value)
                            : wish ? SimMath.YawOf(stick) : (float?)null;
                if (goal != null) Yaw = SimMath.TurnToward(Yaw, goal.Value, F.ToRadians(def.TurnRate(a.F)) * DT);
            }
            if (a.Id.Tag == ActionTag.Backstep && a.F <= ReverseBackstepFrames && wish && target == null) Yaw = SimMath.YawOf(stick);
            if (BackstepAttackTurn > 0 && a.Id.IsAttack && a.Id.Kind == AttackKind.BackstepAttack
                && wish && target == null && a.F < (def.FirstHit?.From ?? 0))
                Yaw = SimMath.TurnToward(Yaw, SimMath.YawOf(stick), F.ToRadians(BackstepAttackTurn) * DT);
            // Root motion is the difference in the motion curve between the old and new frame,
            // applied along the facing and left directions.
            def.MotionAt(oldF, out var rs, out _, out var fs);
            def.MotionAt(a.F, out var re, out _, out var fe);
            var v = Facing() * (fe - fs) + LeftDir() * (re - rs);
            StanceWalk = Vec3.Zero;
            if (InStance(a.Id) && wish)
            {
                StanceWalk = stick * (ErData.WALK_SPEED * StanceWalkScale * F.Max(inp.Tilt(), 0.5f));
                v += StanceWalk * DT;
                if (target == null) Yaw = SimMath.TurnToward(Yaw, SimMath.YawOf(stick), F.ToRadians(StanceTurnRate) * DT);
            }
            level.Slide(ref Pos, v);

            // Jumps handle their height in DoJump and never reach the exit code below. Air control
            // applies only while rising.
            if (a.Id.Tag == ActionTag.Jump)
            {
                if (AirSpeed > 0 && wish && def.UpAt(a.F) > 0)
                    level.Slide(ref Pos, stick * F.Min(AirSpeed, AirAccel * 0.5f) * DT);
                DoJump(a, def, v, inp, level, target != null);
                return false;
            }

            // Root motion turned into a velocity, capped at sprint speed, is carried into any
            // fall.
            var vel = (v / DT).ClampLengthMax(ErData.SPRINT_SPEED);
            // Only attacks may continue a fall inside the act.
            ActFalling &= a.Id.IsAttack;
            // During an in-act fall, a buffered attack breaks out into a normal fall once its
            // cancel window opens. Outside such a fall, losing the ground ends the act, and a jump
            // landing attack may resume as an air attack.
            if (FallsOnInAct(a, level))
            {
                if (ActFalling && (Buffer is Req.Light or Req.Heavy or Req.Left)
                    && a.F >= (Buffer == Req.Light ? def.CancelLight : Buffer == Req.Heavy ? def.CancelHeavy : def.CancelLeft))
                { FallFromAct(vel); return false; }
            }
            else if (!FollowGround(level, vel)) { ResumeAirAttack(a); return false; }

            if (!ActFalling && Buffer is Req request)
            {
                // Each request waits for its own cancel window. A light press after a first skill
                // part that has a SkillLight follow-up waits for the heavy window, and heavy
                // follow-ups wait for FollowUpOpens.
                float window = request == Req.Light ? (ChainPart(a.Id) == 1 && HasSkill(AttackKind.SkillLight) ? def.CancelHeavy : def.CancelLight)
                    : request == Req.Heavy ? (HeavyFollows(a.Id) ? FollowUpOpens(def) : def.CancelHeavy)
                    : request == Req.Left ? def.CancelLeft
                    : request == Req.Dodge ? def.CancelDodge
                    : request == Req.Skill ? def.CancelSkill
                    : def.CancelJump;
                if (a.F >= window)
                {
                    Buffer = null;
                    // A request that reaches its window is consumed even when stamina is empty.
                    if (Stamina > 0)
                    {
                        ActionId? next = null;
                        if (request == Req.Dodge && DodgeTooSoon()) Buffer = Req.Dodge;
                        else if (request == Req.Dodge) { StartDodge(wish ? stick : (Vec3?)null, target); return false; }
                        else if (request == Req.Jump) { StartJump(inp, target); return false; }
                        else if (request == Req.Light)
                            next = NextLight(a.Id, a.F);
                        else if (request == Req.Heavy)
                            next = NextHeavy(a.Id, a.F);
                        else if (request == Req.Skill)
                            next = NextSkill(a.Id);
                        else
                            next = NextLeft(a.Id, a.F);
                        if (next.HasValue) { Start(next.Value); return false; }
                    }
                }
            }

            // From CancelMove on, stamina may regenerate.
            bool moving = a.F >= def.CancelMove;
            // An in-act fall becomes an Air fall when the stick moves after CancelMove or when the
            // act ends.
            if (ActFalling && ((wish && a.F >= def.CancelMove) || a.F >= def.Total))
            {
                FallFromAct(vel);
                return moving;
            }

            // Guard ends the act at CancelGuard, and Ground raises the guard on its next step.
            if (inp.Guard.Held && a.F >= def.CancelGuard && LeftButtonDoes() == LeftButton.Guard)
            {
                State = StateKind.Ground; Speed = 0;
            }
            else if (wish && a.F >= def.CancelMove)
            {
                // Moving out keeps the act's exit speed. The exception is a sprint landing with
                // sprint released, which exits at run speed.
                State = StateKind.Ground; MoveDir = stick; Speed
                    = a.Id == ActionId.LandSprint && !SprintHeld(inp) ? ErData.RUN_SPEED : a.Id.ExitSpeed();
            }
            else if (a.F >= def.Total || (ShortRunLandings && !wish && a.F >= def.CancelMove && (a.Id == ActionId.LandSprint || a.Id == ActionId.LandRun)))
                { State = StateKind.Ground; Speed = 0; }
            else { State = StateKind.Act; Act = a; }
            return moving;
        }

        /// <summary>
        /// Places the player on the jump's height curve, scaled by JumpScale above _jumpBase.
        /// Before liftoff it snaps to nearby ground and moves the base along with it. A descent
        /// that meets the ground lands, and once the act ends the player switches to Air with the
        /// curve's last vertical speed.
        /// </summary>
        void DoJump(Act a, ActionDef def, Vec3 step, Input inp, ILevel level, bool locked)
        {
            float up = def.UpAt(a.F);
            float ground = level.Height(Pos.X, Pos.Z);
            // Air attacks may start only from the jump's light cancel frame.
            TryAirAttack(a.F >= def.CancelLight);

            if (up <= 0)
            {
                if (Pos.Y - ground <= 0.35f) Pos.Y = ground;
                _jumpBase = Pos.Y; _peak = Pos.Y;
                State = StateKind.Act; Act = a;
                return;
            }

            float newY = _jumpBase + up * JumpScale;
            _peak = F.Max(_peak, newY);
            if (newY <= ground && newY <= Pos.Y)
            {
                Air.Vel = step / DT;
                Land(ground, inp, jumped: true, locked);
                return;
            }

            Pos.Y = newY;
            if (a.F < def.Total) { State = StateKind.Act; Act = a; return; }

            int n = def.Motion.Length;
            // The last per-frame rise times 30 frames per second gives units per second. With
            // gravity fixed, a height scaled by JumpScale needs speed scaled by its square root to
            // keep the same arc.
            float vert = (def.Motion[n - 1][1] - def.Motion[n - 2][1]) * 30 * F.Sqrt(JumpScale);
            var horiz = step / DT;
            State = StateKind.Air;
            Air = new Air { Vel = new Vec3(horiz.X, vert, horiz.Z), Jumped = true, F = 0 };
        }

        /// <summary>
        /// Integrates one airborne step with gravity 18 (times Gravity when positive) and a
        /// terminal speed of 40, and applies air control toward the stick. The player lands once
        /// not rising and at or below the ground.
        /// </summary>
        void DoAir(Air a, Input inp, ILevel level, bool locked)
        {
            a.F += 0.5f;
            a.Vel.Y = F.Max(a.Vel.Y - 18 * (a.Gravity > 0 ? a.Gravity : 1) * DT, -40);
            // Capping the fall moves _peak down, so fall damage counts only from the last capped
            // step.
            if (MaxFallSpeed > 0 && a.Vel.Y < -MaxFallSpeed) { a.Vel.Y = -MaxFallSpeed; _peak = Pos.Y; }

            if (AirAccel > 0 && inp.Wish(out var stick))
            {
                var cur = new Vec3(a.Vel.X, 0, a.Vel.Z);
                // Air control aims along the stick at the larger of AirSpeed and the current speed
                // (up to sprint speed). It changes the velocity by at most AirAccel per second.
                var goal = (stick * F.Max(AirSpeed, F.Min(cur.Length(), ErData.SPRINT_SPEED)) - cur).ClampLengthMax(AirAccel * DT);
                a.Vel.X += goal.X; a.Vel.Z += goal.Z;
                float faceYaw = SimMath.YawOf(stick);
                Yaw = SimMath.TurnToward(Yaw, faceYaw, F.ToRadians(1080) * DT);
            }

            level.Slide(ref Pos, new Vec3(a.Vel.X, 0, a.Vel.Z) * DT);
            Pos.Y += a.Vel.Y * DT;
            _peak = F.Max(_peak, Pos.Y);

            float ground = level.Height(Pos.X, Pos.Z);
            // Jumps always allow air attacks. Plain falls allow them only with FallAttacks, when
            // not thrown and more than FALL_ATTACK_HEIGHT above ground.
            TryAirAttack(a.Jumped || (FallAttacks && !a.Thrown && Pos.Y - ground > FALL_ATTACK_HEIGHT));

            if (a.Vel.Y > 0 || Pos.Y > ground) { State = StateKind.Air; Air = a; return; }

            Air = a;
            Land(ground, inp, a.Jumped && !a.Falling, locked, a.Thrown);
        }

        /// <summary>
        /// Keeps an attack going while its owner drops off a ledge, and returns true when the act
        /// handles its own height. Returns false when normal ground following applies, which
        /// includes jump landing attacks.
        /// </summary>
        bool FallsOnInAct(Act a, ILevel level)
        {
            var k = a.Id.IsAttack ? a.Id.Kind : AttackKind.JumpLightLand;
            if (!AttacksOffLedges || !a.Id.IsAttack || k == AttackKind.JumpLightLand || k == AttackKind.JumpHeavyLand || k == AttackKind.PairedJumpLand) return false;
            float ground = level.Height(Pos.X, Pos.Z);
            if (!ActFalling)
            {
                // Within the step tolerance the player snaps down and stays grounded. Larger drops
                // start a fall inside the act.
                if (Pos.Y - ground <= 0.35f || Pos.Y - ground <= StepDown) { Pos.Y = ground; return true; }
                ActFalling = true; _actFallVel = 0; Sprinting = false; Guarding = false; Crouching = false; _peak = Pos.Y;
            }
            // Uses the same gravity and cap as DoAir, and reaching the ground stops the fall.
            _actFallVel = F.Max(_actFallVel - 18 * DT, -40);
            Pos.Y += _actFallVel * DT;
            if (Pos.Y <= ground) { Pos.Y = ground; ActFalling = false; }
            return true;
        }

        /// <summary>
        /// Leaves the act for Air, carrying the act's horizontal velocity and the in-act fall
        /// speed.
        /// </summary>
        void FallFromAct(Vec3 carry)
        {
            ActFalling = false;
            State = StateKind.Air;
            Air = new Air { Vel = new Vec3(carry.X, _actFallVel, carry.Z), Jumped = false, F = 0 };
        }

        /// <summary>
        /// When a jump landing attack loses the ground and ResumeAirAttacks is set, it resumes as
        /// an air attack at the same frame. Any hit that already landed counts as done.
        /// </summary>
        void ResumeAirAttack(Act a)
        {
            var k = a.Id.IsAttack ? a.Id.Kind : AttackKind.Light1;
            bool heavy = k == AttackKind.JumpHeavyLand;
            bool paired = k == AttackKind.PairedJumpLand;
            if (!ResumeAirAttacks || (!heavy && !paired && k != AttackKind.JumpLightLand)) return;
            var m = a.Id.Moveset;
            var def = paired ? m.AirPaired() : m.Air(heavy);
            if (def != null)
                AirAttackState = new AirAttack { Heavy = heavy, Paired = paired, Moveset = m, Def = def, F = a.F, HitDone = a.Landed != 0, Resumed = true };
        }

        /// <summary>
        /// Turns a buffered light, heavy or paired left request into an air attack once allowed.
        /// The request is consumed even if the moveset lacks that attack or CanAffordAir refuses.
        /// </summary>
        void TryAirAttack(bool allowed)
        {
            if (!allowed || AirAttackState != null || Stamina <= 0) return;
            bool heavy, paired;
            if (Buffer is Req.Light) { heavy = false; paired = false; }
            else if (Buffer is Req.Heavy) { heavy = true; paired = false; }
            else if (Buffer is Req.Left && Paired()) { heavy = false; paired = true; }
            else return;

            Buffer = null;
            var m = Moveset();
            var def = paired ? m.AirPaired() : m.Air(heavy);
            if (def == null || (CanAffordAir != null && !CanAffordAir(m, def))) return;
            Spend(def.Stamina);
            AirAttackState = new AirAttack { Heavy = heavy, Paired = paired, Moveset = m, Def = def, F = 0, HitDone = false };
        }

        /// <summary>
        /// Resolves a landing at ground height. Fall damage and death come first, then a held-back
        /// leap release, then a landing attack from any air attack; otherwise a landing act is
        /// chosen from fall distance, input and lock-on.
        /// </summary>
        void Land(float ground, Input inp, bool jumped, bool locked, bool thrown = false)
        {
            Pos.Y = ground;
            float fallDist = _peak - ground;
            var airAttack = AirAttackState;
            AirAttackState = null;

            // Falls of 20 or more kill. From 16 up they cost 30% of max HP plus 60% per 4 units,
            // so a fall of 18 costs 60%.
            if (fallDist >= 20 && !ExternalFallDamage) { Die(); return; }
            if (fallDist >= 16 && !ExternalFallDamage)
            {
                float t = (fallDist - 16) / 4f;
                Hp -= ErData.MAX_HP * (0.30f + 0.60f * t);
                if (Hp <= 0) { Die(); return; }
            }

            if (_leapRelease is ActionId release) { Start(release); return; }
            if (airAttack is AirAttack finale)
            {
                var def = finale.Def;
                var m = finale.Moveset;
                var kind = finale.Paired ? AttackKind.PairedJumpLand
                              : finale.Heavy ? AttackKind.JumpHeavyLand : AttackKind.JumpLightLand;
                var shortKind = finale.Paired ? AttackKind.PairedJumpLandShort : finale.Heavy ? AttackKind.JumpHeavyLandShort : AttackKind.JumpLightLandShort;
                var attack = m.Attack(kind);
                // An air attack that ran past its window lands with the short landing when one
                // exists. Otherwise the full landing picks up from the air frame.
                bool full = finale.F >= def.To;
                int later = LandInPlace ? LaterBlow(finale, out _) : -1;
                if (later >= 0) full &= finale.F >= attack.Hits[attack.Hits.Length - 1].To;
                var landKind = full && m.Has(shortKind) ? shortKind : kind;
                var landing = m.Attack(landKind);
                if (landing == null) { Start(ActionId.LandLight); return; }
                Start(ActionId.Attack(m, landKind));
                if (State == StateKind.Act)
                {
                    // Full landings start at frame 0 and LandInPlace keeps the air frame.
                    // Otherwise the frame is capped at the first hit's start, so that strike still
                    // plays.
                    Act.F = full ? 0
                          : LandInPlace ? finale.F
                          : F.Min(finale.F, landing.FirstHit?.From ?? 0);
                    // Paid is set to all ones so the landing does not charge stamina that the air
                    // attack already paid. Landed marks every hit after a full air attack, and
                    // after a connect it marks the opening swing (with LandFollowUps) or every
                    // hit; otherwise it marks none.
                    Act.Paid = 0xFFFFFFFF; Act.Landed = (uint)(full ? -1 : finale.HitDone
                        ? (LandFollowUps ? (int)SwingHits(landing) : -1) : 0);
                    var fh = landing.FirstHit;
                    // Later blows whose windows already ended in the air are marked landed.
                    // Otherwise, with LandInPlace and an air window more than 2 frames past the
                    // first hit's end, a landing at or after that hit's start replays it as a new
                    // strike with nothing landed.
                    if (later >= 0 && !full)
                    {
                        for (int h = later; h < landing.Hits.Length && h < 32; h++)
                            if (landing.Hits[h].To <= finale.F) Act.Landed |= (uint)(1 << h);
                    }
                    else if (LandInPlace && !full && fh != null && def.To > fh.To + 2 && finale.F >= fh.From)
                    { Act.F = finale.F < fh.To ? finale.F : fh.From; Act.Landed = 0; Act.NewStrike = true; return; }
                }
            }
            else
            {
                // Heavy landings come from long falls, or from thrown falls of at least
                // MinLandingFall.
                if (fallDist >= HeavyLandingFall || (thrown && fallDist >= MinLandingFall)) { Start(ActionId.LandHeavy); return; }
                if (!jumped && fallDist < MinLandingFall) { State = StateKind.Ground; return; }
                if (!jumped && fallDist >= StopLandingFall) { Start(ActionId.LandFall); return; }
                // BetterJumping lands straight into movement, carrying over the air speed capped
                // at the scaled sprint speed.
                if (BetterJumping && !thrown && inp.Wish(out var keyAir))
                {
                    MoveDir = keyAir; Sprinting = SprintHeld(inp);
                    Speed = F.Min(new Vec3(Air.Vel.X, 0, Air.Vel.Z).Length(), ErData.SPRINT_SPEED * SprintScale);
                    State = StateKind.Ground; return;
                }
                if (inp.Wish(out var stickAir))
                {
                    // Locked-on landings without sprint strafe toward the stick's side. Other
                    // landings face the stick and then run, sprint, or land lightly.
                    if (locked && !SprintHeld(inp))
                    {
                        var sf = SquareUp(SimMath.YawOf(stickAir), lockedOn: true);
                        bool walk = inp.Walk || inp.Tilt() < 0.55f;
                        Start(walk ? ActionId.LandStrafeWalk(sf) : ActionId.LandStrafe(sf));
                    }
                    else { Yaw = SimMath.YawOf(stickAir); Start(SprintHeld(inp) ? ActionId.LandSprint : LightLandings ? ActionId.LandLight : ActionId.LandRun); }
                }
                else Start(ActionId.LandLight);
            }
        }

        /// False = the act dies and the fall begins.
        bool FollowGround(ILevel level, Vec3 carry)
        {
            // More than 0.35 and more than StepDown above the ground starts a fall carrying the
            // given velocity. Otherwise the player snaps to the ground.
            float ground = level.Height(Pos.X, Pos.Z);
            if (Pos.Y - ground > 0.35f && Pos.Y - ground > StepDown)
            {
                Sprinting = false; Guarding = false; Crouching = false; _peak = Pos.Y;
                // Falls out of hurt, guard blow or guard break acts are marked thrown. This blocks
                // fall attacks and makes a long enough landing heavy.
                bool thrown = State == StateKind.Act && (Act.Id.Tag == ActionTag.Hurt || Act.Id.Tag == ActionTag.GuardBlow || Act.Id.Tag == ActionTag.GuardBreak);
                State = StateKind.Air;
                Air = new Air { Vel = new Vec3(carry.X, 0, carry.Z), Jumped = false, F = 0, Thrown = thrown };
                return false;
            }
            Pos.Y = ground;
            return true;
        }

        /// <summary>
        /// Returns the horizontal yaw toward a point, or null when the point is within 0.01 squared
        /// units, where the yaw would be undefined.
        /// </summary>
        float? YawTo(Vec3 point)
        {
            var d = new Vec3(point.X - Pos.X, 0, point.Z - Pos.Z);
            return d.LengthSquared() > 1e-4f ? SimMath.YawOf(d) : (float?)null;
        }

        void Spend(float cost) => Stamina = F.Max(Stamina - cost, 0);

        /// <summary>
        /// Starts an act at frame 0 after paying its start cost and drops any held-back leap
        /// release. If CanAfford refuses an attack, the buffer is cleared and the current state is
        /// kept.
        /// </summary>
        void Start(ActionId id)
        {
            _leapRelease = null;
            if (id.IsAttack && CanAfford != null && !CanAfford(id)) { Buffer = null; return; }
            Spend(id.StartCost());
            ActFalling = false;
            State = StateKind.Act;
            Act = new Act { Id = id, F = 0, Landed = 0, Paid = 0 };
            Speed = 0;
            Sprinting = false;
            // Crouch carries over only into a crouch roll.
            Crouching &= id.Tag == ActionTag.CrouchRoll;
            Guarding = false;
            // GuardHit keeps the guard timer, and every other act resets it.
            if (id != ActionId.GuardHit) _guardT = 0;
        }

        /// <summary>
        /// Without stick input the dodge is a backstep. Otherwise it is a roll, or a crouch roll
        /// when crouching, for the current load in the squared-up direction.
        /// </summary>
        void StartDodge(Vec3? wish, Vec3? target)
        {
            _sinceDodge = 0;
            if (wish is not Vec3 stick) { Start(ActionId.Backstep); return; }
            var f = SquareUp(SimMath.YawOf(stick), target != null);
            Start(Crouching ? ActionId.CrouchRoll(Load, f) : ActionId.Roll(Load, f));
        }

        /// <summary>Unlocked, every direction is Front; locked: ±45° front, ±45°..±135° side,
        /// ±135° back.</summary>
        Dir SquareUp(float goal, bool lockedOn)
        {
            float rel = SimMath.AngleDiff(Yaw, goal);
            var f = !lockedOn || F.Abs(rel) <= F.ToRadians(45) ? Dir.Front
                  : F.Abs(rel) >= F.ToRadians(135) ? Dir.Back
                  : rel > 0 ? Dir.Left : Dir.Right;
            // The facing is set so the chosen directional animation moves toward goal. Back faces
            // away from it, and the side directions face a quarter turn off.
            switch (f)
            {
                case Dir.Front: Yaw = goal; break;
                case Dir.Back: Yaw = goal + F.PI; break;
                case Dir.Left: Yaw = goal - F.PI / 2; break;
                default: Yaw = goal + F.PI / 2; break;
            }
            return f;
        }

        /// <summary>
        /// Picks the jump kind from stick, sprint and lock-on: a walk or run in one of four
        /// squared-up directions. It then resets the jump references and any air attack before
        /// starting the jump.
        /// </summary>
        void StartJump(Input inp, Vec3? target)
        {
            JumpKind kind;
            if (!inp.Wish(out var stick)) kind = JumpKind.Stand;
            else if (Sprinting) { Yaw = SimMath.YawOf(stick); kind = JumpKind.Sprint; }
            else
            {
                var f = SquareUp(SimMath.YawOf(stick), target != null);
                bool walk = inp.Walk || inp.Tilt() < 0.55f;
                kind = f == Dir.Front ? (walk ? JumpKind.Walk : JumpKind.Run)
                     : f == Dir.Back ? (walk ? JumpKind.WalkBack : JumpKind.RunBack)
                     : f == Dir.Left ? (walk ? JumpKind.WalkLeft : JumpKind.RunLeft)
                                     : (walk ? JumpKind.WalkRight : JumpKind.RunRight);
            }

            _jumpBase = Pos.Y;
            _peak = Pos.Y;
            AirAttackState = null;
            // Scales the jump so its peak (at least 0.1) reaches JumpHeight. For example, a peak
            // of 2 with a JumpHeight of 3 gives a scale of 1.5.
            if (JumpHeight > 0) JumpScale = JumpHeight / F.Max(JumpPeak(ActionId.Jump(kind).Def()), 0.1f);
            Start(ActionId.Jump(kind));
            if (BetterJumping && State == StateKind.Act)
            {
                // BetterJumping skips ahead to the last frame before the curve starts rising.
                var jd = Act.Id.Def(); float jt = 0;
                for (; jt < jd.Total && jd.UpAt(jt + 1) <= 0; jt++) { }
                Act.F = jt;
            }
        }

        /// <summary>
        /// Gives the highest point of a jump: the largest curve height sampled every half frame. If
        /// the curve is still rising at its end, it adds the ballistic rise v²/36 under gravity 18,
        /// where v is the final speed in units per second; a v of 6 adds 1.
        /// </summary>
        public static float JumpPeak(ActionDef def)
        {
            float peak = 0;
            for (float f = 0; f <= def.Total; f += 0.5f) peak = F.Max(peak, def.UpAt(f));
            int n = def.Motion.Length;
            float fall = n >= 2 ? (def.Motion[n - 1][1] - def.Motion[n - 2][1]) * 30 : 0;
            return fall > 0 ? F.Max(peak, def.UpAt(def.Total) + fall * fall / 36) : peak;
        }

        /// <summary>
        /// Skill acts in a stance or in their first chain part send light presses to their light
        /// follow-up when one exists.
        /// </summary>
        bool SkillTakesLight()
        {
            if (State == StateKind.Act && IsSkill(Act.Id) && (InStance(Act.Id) || ChainPart(Act.Id) == 1))
                return HasSkill(AttackKind.SkillLight) || HasSkill(AttackKind.SkillLightWeak);
            return false;
        }

        /// <summary>
        /// Chooses the light attack that follows from. A Blinkbolt first part leads to RollAttack,
        /// a stance or first skill part to the skill's light, and a light index in the definition
        /// at f to that light. Listed attacks go to Light2, feints to BackstepAttack, other attacks
        /// to the next light in the chain, and rolls, backsteps and sprint stops to their own
        /// attacks.
        /// </summary>
        ActionId? NextLight(ActionId from, float f)
        {
            if (from.Skill >= 0 && ChainPart(from) == 1 && from.Skill < ErData.Skills.Length && ErData.Skills[from.Skill].Name.StartsWith("Blinkbolt")) return Pick(AttackKind.RollAttack, AttackKind.Light1);
            if (InStance(from) || ChainPart(from) == 1)
            {
                var paid = SkillAct(AttackKind.SkillLight, AttackKind.SkillLightWeak);
                if (paid != null) return paid;
            }
            int swing = from.Def().LightAt(f);
            if (swing != 0) return Pick(AttackKind.Light1 + (swing - 1), AttackKind.Light1);
            if (from.IsAttack)
            {
                switch (from.Kind)
                {
                    case AttackKind.RunLight:
                    case AttackKind.RollAttack:
                    case AttackKind.BackstepAttack:
                    case AttackKind.CrouchAttack:
                    case AttackKind.RunHeavy:
                    case AttackKind.Heavy1:
                    case AttackKind.Heavy1Charge:
                    case AttackKind.GuardCounter:
                        return Pick(AttackKind.Light2, AttackKind.Light1);
                    case AttackKind.Feint1:
                    case AttackKind.Feint2:
                        return Pick(AttackKind.BackstepAttack, AttackKind.Light1);
                }
                if (JumpAttackChains)
                {
                    if (from.Kind is AttackKind.JumpLightLand or AttackKind.JumpLightLandShort)
                        return Pick(AttackKind.Light2, AttackKind.Light1);
                }
                // Light1 through Light5 step to the next light, while Light6 and any other kind
                // restart at Light1.
                var nextKind = NextInChain(from.Kind, AttackKind.Light1, AttackKind.Light6) ?? AttackKind.Light1;
                return Pick(nextKind, AttackKind.Light1);
            }
            switch (from.Tag)
            {
                case ActionTag.Roll:
                case ActionTag.CrouchRoll: return Pick(AttackKind.RollAttack, AttackKind.Light1);
                case ActionTag.Backstep: return Pick(AttackKind.BackstepAttack, AttackKind.Light1);
                case ActionTag.SprintStop: return Pick(AttackKind.RunLight, AttackKind.Light1);
            }
            return Pick(AttackKind.Light1);
        }

        /// <summary>
        /// Relies on the chain kinds being consecutive enum values. The last kind returns null, so
        /// callers wrap to the first.
        /// </summary>
        static AttackKind? NextInChain(AttackKind k, AttackKind first, AttackKind last)
        {
            if (k < first || k >= last) return null;
            return k + 1;
        }

        /// <summary>
        /// Uses the same scheme as NextLight for the left button. It builds a preferred paired kind
        /// and a single left kind, each falling back to its first light.
        /// </summary>
        ActionId? NextLeft(ActionId from, float f)
        {
            AttackKind paired, single;
            int swing = from.Def().LightAt(f);
            if (swing != 0)
                { paired = AttackKind.PairedLight1 + (swing - 1); single = AttackKind.LeftLight1; }
            else if (from.IsAttack && JumpAttackChains
                && (from.Kind == AttackKind.PairedJumpLand || from.Kind == AttackKind.PairedJumpLandShort))
                { paired = AttackKind.PairedLight2; single = AttackKind.LeftLight1; }
            else if (from.IsAttack)
            {
                paired = NextInChain(from.Kind, AttackKind.PairedLight1, AttackKind.PairedLight6) ?? AttackKind.PairedLight1;
                single = NextInChain(from.Kind, AttackKind.LeftLight1, AttackKind.LeftLight6) ?? AttackKind.LeftLight1;
            }
            else
            {
                switch (from.Tag)
                {
                    case ActionTag.Roll:
                    case ActionTag.CrouchRoll: paired = AttackKind.PairedRoll; break;
                    case ActionTag.Backstep: paired = AttackKind.PairedBackstep; break;
                    case ActionTag.SprintStop: paired = AttackKind.PairedRun; break;
                    default: paired = AttackKind.PairedLight1; break;
                }
                single = AttackKind.LeftLight1;
            }
            return PickLeft(new[] { paired, AttackKind.PairedLight1 }, new[] { single, AttackKind.LeftLight1 });
        }

        public static bool IsSkill(ActionId id) => id.Skill >= 0;
        public static bool FullSkill(ActionId id) => id.Skill >= 0 && (id.Kind == AttackKind.Skill1 || id.Kind == AttackKind.Skill2 || id.Kind == AttackKind.Skill3 || id.Kind == AttackKind.SkillLight || id.Kind == AttackKind.SkillHeavy || id.Kind == AttackKind.SkillLoop || id.Kind == AttackKind.SkillRelease || id.Kind == AttackKind.SkillBack || id.Kind == AttackKind.SkillLeft || id.Kind == AttackKind.SkillRight);
        /// <summary>
        /// Maps the directional skill openers to Skill1 or Skill1Weak, so they count as the first
        /// chain part.
        /// </summary>
        public static AttackKind AsFirst(AttackKind k) => k is AttackKind.SkillBack or AttackKind.SkillLeft or AttackKind.SkillRight ? AttackKind.Skill1
            : k is AttackKind.SkillBackWeak or AttackKind.SkillLeftWeak or AttackKind.SkillRightWeak ? AttackKind.Skill1Weak : k;
        /// <summary>
        /// Returns 1, 2 or 3 for skill chain parts, and 0 for anything else.
        /// </summary>
        public static int ChainPart(ActionId id) => id.Skill < 0 ? 0 : AsFirst(id.Kind) is AttackKind.Skill1 or AttackKind.Skill1Weak ? 1
            : id.Kind is AttackKind.Skill2 or AttackKind.Skill2Weak ? 2 : id.Kind is AttackKind.Skill3 or AttackKind.Skill3Weak ? 3 : 0;
        public static bool InStance(ActionId id) => id.Skill >= 0 && (id.Kind == AttackKind.SkillStance || id.Kind == AttackKind.SkillLoop || id.Kind == AttackKind.SkillLoopWeak);
        bool Stance => Skill >= 0 && Skill < ErData.Skills.Length && ErData.Skills[Skill].Stance;
        /// <summary>
        /// Skill actions are looked up for the current moveset's weapon and the equipped skill.
        /// </summary>
        ActionId SkillId(AttackKind k) => ActionId.SkillAction(Moveset().Weapon, Skill, k);
        bool HasSkill(AttackKind k) => Skill >= 0 && ErData.Action(SkillId(k)) != null;
        /// <summary>The full skill, or its weak form when the full one can't be paid.</summary>
        ActionId? SkillAct(AttackKind full, AttackKind weak)
        {
            if (!HasSkill(full)) return null;
            var id = SkillId(full);
            return weak != full && SkillPaid != null && HasSkill(weak) && !SkillPaid(id) ? SkillId(weak) : id;
        }
        /// <summary>
        /// Stance skills start their stance. When locked on with the stick mostly backward or
        /// mostly sideways, skills with directional openers use them; otherwise Skill1 starts.
        /// </summary>
        ActionId? SkillStart()
        {
            if (Stance) return SkillAct(AttackKind.SkillStance, AttackKind.SkillStance);
            if (_stepWish is Vec3 stick && _stepLocked && HasSkill(AttackKind.SkillBack))
            {
                // right is positive toward LeftDir, so a positive value picks SkillLeft.
                float fwd = stick.Dot(Facing()), right = stick.Dot(LeftDir());
                if (-fwd > F.Abs(right)) return SkillAct(AttackKind.SkillBack, AttackKind.SkillBackWeak);
                if (F.Abs(right) > F.Abs(fwd)) return SkillAct(right > 0 ? AttackKind.SkillLeft : AttackKind.SkillRight, right > 0 ? AttackKind.SkillLeftWeak : AttackKind.SkillRightWeak);
            }
            return SkillAct(AttackKind.Skill1, AttackKind.Skill1Weak);
        }
        /// <summary>
        /// Continues a skill chain: part 1 goes to 2 (unless heavy follow-ups own that step or the
        /// skill is Raptor of the Mists), and 2 goes to 3. Some named skills repeat part 2, and
        /// anything else restarts with SkillStart; stances take no skill follow-up.
        /// </summary>
        ActionId? NextSkill(ActionId from)
        {
            if (InStance(from)) return null;
            var part = from.Skill == Skill ? ChainPart(from) : 0;
            if (part == 1 && HasSkill(AttackKind.Skill2) && !HeavyFollows(from) && ErData.Skills[Skill].Name != "Raptor of the Mists") return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (part == 2 && HasSkill(AttackKind.Skill3)) return SkillAct(AttackKind.Skill3, AttackKind.Skill3Weak);
            if (part == 3 && HasSkill(AttackKind.Skill2) && ErData.Skills[Skill].Name == "Storm Blade") return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (part == 2 && ErData.Skills[Skill].Name == "Thunderbolt") return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (part == 2 && ErData.Skills[Skill].Name == "Lightning Ram") return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (part == 3 && HasSkill(AttackKind.Skill2) && ErData.Skills[Skill].Name == "Weed Cutter") return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            return SkillStart();
        }

        /// <summary>
        /// True during an act of the equipped Lightning Ram skill, which lets a held skill button
        /// buffer.
        /// </summary>
        bool Rolling() => State == StateKind.Act && Act.Id.Skill == Skill && Skill >= 0
            && ErData.Skills[Skill].Name == "Lightning Ram";

        /// <summary>
        /// Starts the equipped skill's part 2, or its weak form, and reports whether it is now
        /// running.
        /// </summary>
        public bool Escape()
        {
            var id = SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (id == null) return false;
            Start(id.Value);
            return State == StateKind.Act && Act.Id == id.Value;
        }

        /// <summary>
        /// Lifts the player and enters Air flagged as a jump, so air attacks are allowed. _peak
        /// moves to the new height, so fall distance counts from there.
        /// </summary>
        public void TakeToAir(float height, float upSpeed = 0, float gravity = 1)
        {
            Pos.Y += height; _peak = Pos.Y;
            State = StateKind.Air;
            Air = new Air { Vel = new Vec3(0, upSpeed, 0), Jumped = true, F = 0, Gravity = gravity };
        }

        /// <summary>
        /// With heavy follow-ups enabled for this skill, a heavy press after part 1 leads to part
        /// 2.
        /// </summary>
        bool HeavyFollows(ActionId from) => from.Skill == Skill && HeavyFollowUps.Contains(Skill)
            && ChainPart(from) == 1 && HasSkill(AttackKind.Skill2);

        /// <summary>
        /// Heavy follow-ups open at whichever comes first, the last hit's end or CancelSkill. With
        /// no hits they open at CancelSkill.
        /// </summary>
        static float FollowUpOpens(ActionDef def)
        {
            float open = -1;
            foreach (var h in def.Hits) open = F.Max(open, h.To);
            return open >= 0 ? F.Min(open, def.CancelSkill) : def.CancelSkill;
        }

        /// <summary>
        /// Heavy presses are tried in this order: skill heavy follow-ups, then the skill heavy in a
        /// stance or first part, then the guard counter. After that come a second charged heavy
        /// after a first heavy, a run heavy after a sprint stop, and finally a charged or plain
        /// Heavy1.
        /// </summary>
        ActionId? NextHeavy(ActionId from, float f)
        {
            if (HeavyFollows(from))
                return SkillAct(AttackKind.Skill2, AttackKind.Skill2Weak);
            if (from.Skill == Skill && HeavyFollowUps.Contains(Skill) && ChainPart(from) == 2 && HasSkill(AttackKind.Skill3))
                return SkillAct(AttackKind.Skill3, AttackKind.Skill3Weak);
            if (InStance(from) || ChainPart(from) == 1)
            {
                var paid = SkillAct(AttackKind.SkillHeavy, AttackKind.SkillHeavyWeak);
                if (paid != null) return paid;
            }
            if (GuardCounterReady())
                return Pick(AttackKind.GuardCounter, AttackKind.Heavy1Charge);
            if (from.Def().Heavy2At(f) || (from.IsAttack && (from.Kind == AttackKind.Heavy1 || from.Kind == AttackKind.Heavy1Charge)))
                return Pick(AttackKind.Heavy2Charge, AttackKind.Heavy1Charge);
            if (from == ActionId.SprintStop)
                return Pick(AttackKind.RunHeavy, AttackKind.Heavy1Charge);
            return Pick(AttackKind.Heavy1Charge, AttackKind.Heavy1);
        }

        /// <summary>
        /// Resolves a blow in order. A dead player ignores it, invincibility dodges it, and low
        /// blows miss players more than 0.35 above ground. Frontal attack guard frames and raised
        /// guards block it for 55% of its stamina cost, and anything else deals damage.
        /// </summary>
        public HitResult ReceiveHit(Incoming hit, ILevel level)
        {
            if (IsDead) return HitResult.Ignored;
            if (Invincible()) return HitResult.Dodged;

            bool air = Airborne();
            if (hit.Low && air && Pos.Y - level.Height(Pos.X, Pos.Z) > 0.35f) return HitResult.Jumped;

            var toward = new Vec3(hit.From.X - Pos.X, 0, hit.From.Z - Pos.Z);
            // A blow counts as frontal when the attacker lies within 80 degrees of the facing.
            bool facingIt = toward.NormalizeOrZero().Dot(Facing()) >= F.Cos(F.ToRadians(80));

            if (AttackGuard() && facingIt)
            {
                Stamina -= hit.Stamina * 0.55f;
                if (Stamina <= 0) { Stamina = 0; Start(ActionId.GuardBreak); return HitResult.GuardBroken; }
                return HitResult.Blocked;
            }
            if (GuardUp() && facingIt)
            {
                Stamina -= hit.Stamina * 0.55f;
                if (Stamina <= 0) { Stamina = 0; Start(ActionId.GuardBreak); return HitResult.GuardBroken; }
                Start(ActionId.GuardHit);
                // A block with a raised guard opens the guard counter window.
                _guardCounter = 20;
                return HitResult.Blocked;
            }

            // A flinching hit cancels any swap in progress.
            if (!NoFlinch) SwapState = null;
            Hp -= hit.Damage;
            if (Hp <= 0) { Die(); return HitResult.Killed; }
            // Airborne players take damage but get no hurt reaction.
            if (!air && !NoFlinch) Start(ActionId.Hurt(hit.Level, SideOf(toward)));
            return HitResult.Hit;
        }

        /// <summary>
        /// Gives the direction a blow comes from relative to the facing, using the same 45 and 135
        /// degree bands as SquareUp. A zero vector counts as front.
        /// </summary>
        Dir SideOf(Vec3 toward)
        {
            float rel = SimMath.AngleDiff(Yaw, SimMath.YawOf(toward));
            if (toward.LengthSquared() < 1e-6f || F.Abs(rel) <= F.ToRadians(45)) return Dir.Front;
            if (F.Abs(rel) >= F.ToRadians(135)) return Dir.Back;
            return rel > 0 ? Dir.Left : Dir.Right;
        }

        public void Knockdown(Vec3 from)
            => React(ActionId.Hurt(HurtLevel.Knockdown, SideOf(new Vec3(from.X - Pos.X, 0, from.Z - Pos.Z))));

        /// <summary>
        /// Reactions apply only to a living player on the ground.
        /// </summary>
        public void React(ActionId id)
        {
            if (!IsDead && !Airborne() && State != StateKind.Air) Start(id);
        }

        /// <summary>
        /// Clears the movement flags and pending states and starts the respawn timer at zero.
        /// </summary>
        void Die()
        {
            Hp = 0;
            Sprinting = Guarding = Crouching = false;
            Buffer = null; AirAttackState = null; SwapState = null;
            State = StateKind.Dead; DeadT = 0;
        }

        /// <summary>
        /// Order: shield, fist, torch, then the other weapons in slot order.
        /// </summary>
        public static int NextLeftHand(int left)
        {
            // A value not in the list (IndexOf returns -1) starts from the shield, so the next
            // hand is the fist. The last entry wraps back to the shield.
            var order = new List<int> { ErData.SHIELD, ErData.FIST, ErData.TORCH };
            for (int i = 0; i < ErData.SHIELD; i++)
                if (i != ErData.FIST && i != ErData.TORCH) order.Add(i);
            int at = Math.Max(order.IndexOf(left), 0);
            return order[(at + 1) % order.Count];
        }
    }
}
