/*
 * Chooses, each tick, which animation clip and frame a player shows, and layers extra motion onto
 * the displayed pose. Playing settles on a clip name, a frame and a loop flag in priority order:
 * air attack, the rest sequence, pickup, a one-shot transition (crouch enter/exit or run stop),
 * and then the simulation state, with speed and movement direction deciding on the ground. Helper
 * passes then edit Shown in place. Arm and leg clips are sampled into the scratch _layer pose and
 * slerped in, and upper-body bones are tilted for unlean, aim pitch and head look. Bone indices
 * are found by name, some only on first use, and -1 means the bone is absent.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Lanvevex.Anim
{
    using Lanvevex.Sim;

    public partial class Chooser
    {
        private const int POLE_STANCE = 3;
        /// <summary>
        /// Clip ids are turned into names by ClipName together with a stance category; Playing adds
        /// a direction 0..3 to the walk, run and crouch ids.
        /// </summary>
        internal const uint IDLE = 0, GUARD = 100, WALK = 20000, RUN = 20100, SPRINT = 20200;
        private const uint CROUCH_IDLE = 300000, CROUCH_WALK = 320000, CROUCH_RUN = 320100, RUN_STOP = 22100, CROUCH_RUN_STOP = 322100, CROUCH_ENTER = 390000, CROUCH_EXIT = 390001;
        /// <summary>
        /// Seconds. A run-stop clip starts only if the player halts within this long after last
        /// moving above the walk/run midpoint, as measured by _ran.
        /// </summary>
        private const float STOP_WITHIN = 0.3f;
        private const string AIR_LOOP = "a000_202040", FALL_START = "a000_004000";
        /// <summary>
        /// Counted in p.Air.F. An unjumped fall shows FALL_START until this frame and AIR_LOOP
        /// after it.
        /// </summary>
        private const float FALL_START_FRAMES = 24f;
        private const string THROWN_START = "a000_004060", THROWN_LOOP = "a000_004010";
        private const float THROWN_START_FRAMES = 55f;
        private const string DEATH = "a000_017002";
        private const string REST_START = "a000_080920", REST_LOOP = "a000_080921", REST_END = "a000_080922";
        private const float LAYER_BLEND = 0.12f;
        private readonly Clips _clips;
        private readonly int[] _leftArm, _rightArm, _leftFingers, _rightFingers;
        private readonly int _chest, _lWeapon, _rWeapon, _lHand;
        /// <summary>
        /// Output pose that the overlay, carry, lean, aim and head helpers edit in place.
        /// </summary>
        public readonly ErPose Shown;
        private readonly ErPose _from, _target, _layer, _base, _blended;
        private bool _hasShown;
        private float _fade, _fadeLen;
        /// <summary>
        /// Direction compared against Vector3.forward; a near-zero vector disables head turning.
        /// </summary>
        public Vector3 HeadLook;
        public bool HeadLookOff;
        private float _headW;
        private const float HEAD_WEIGHT = 0.5f, HEAD_CLAMP = 90f;
        private float _aim, _aimRate;
        private const float AIM_EASE = 0.15f;
        public float AimShown { get { return _aim; } }
        public bool SnapNext;
        private const string PICKUP = "a000_060090";
        private float _pickupArms, _pickupLast;
        /// <summary>
        /// Normalized 0..1 position in the locomotion cycle. It is kept across clip changes, so
        /// switching direction or between walk and run keeps the stride phase.
        /// </summary>
        private float _phase;
        private float _guard, _carry, _swap;
        private string _transition;
        private float _transitionFrame;
        /// <summary>
        /// Seconds since the player was last on the ground faster than the walk/run midpoint.
        /// </summary>
        private float _ran;
        /// <summary>
        /// Previous tick's crouch flag, used to detect a crouch toggle.
        /// </summary>
        private bool _crouched;
        /// <summary>
        /// 0 leaves guard clips unchanged; other values select a shield variant through ShieldClip.
        /// </summary>
        public int ShieldStyle;
        public string GuardClip;
        public float GuardAlong;
        public float GuardWeight;
        private float _jumpHold;
        private int _rClavicle;
        private bool[] _upper;
        private float _swingW;
        private float _brace;
        private int[] _legs;
        /// <summary>
        /// Carry scales the right upper arm's angular deviation, in degrees, by CARRY_SWING and
        /// clamps it to ±CARRY_SWING_MAX; the POLE_ values are used instead when carrying on the
        /// chest.
        /// </summary>
        private const float CARRY_SWING = 0.6f, CARRY_SWING_MAX = 20f;
        private float _stanceLegs, _stancePhase;
        private float _looseLeft;
        private uint _stanceDir;
        private const float POLE_SWING = 0.15f, POLE_SWING_MAX = 6f, CarryBlend = 0.3f;
        private const float LooseLeft = 0.55f;
        private float _sprintW;
        private int _head;
        /// <summary>
        /// Parent bone index per bone, -1 where none is found; filled by Parents.
        /// </summary>
        private readonly int[] _parent;
        public string Clip { get; private set; }
        public float Frame { get; private set; }
        public bool Looped { get; private set; }
        /// <summary>
        /// Needs both the start and loop clips; the end clip is optional because RestClip skips it
        /// when missing.
        /// </summary>
        public bool HasRest { get { return _clips.Get(REST_START) != null && _clips.Get(REST_LOOP) != null; } }
        public float PickupFrames
        {
            get
            {
                Clip clip = _clips.Get(PICKUP);
                // Last frame index of the pickup clip, or 0 when the clip is not loaded.
                return clip == null ? 0f : clip.Frames - 1;
            }
        }
        /// <summary>
        /// Finger bone suffixes, prefixed with L_ or R_ when looked up.
        /// </summary>
        private static readonly string[] Fingers = { "Finger0", "Finger01", "Finger02", "Finger1", "Finger11", "Finger12", "Finger2", "Finger21", "Finger22", "Finger3", "Finger31", "Finger32", "Finger4", "Finger41", "Finger42" };
        /// <summary>
        /// -1 marks the rest start/loop timer and the rest end timer as inactive.
        /// </summary>
        private float _lastFrame = -1f, _restT = -1f, _restEnd = -1f;
        /// <summary>
        /// A negative value disables the pickup clip; otherwise it is the frame shown while the
        /// player stands still on the ground.
        /// </summary>
        public float PickupAt = -1f;
        /// <summary>
        /// Starts true so the first tick cannot be read as "just stopped" and trigger a run stop.
        /// </summary>
        private bool _still = true;
        /// <summary>
        /// -2 means not looked up yet, which is distinct from -1 for an absent bone.
        /// </summary>
        private int _rUpper = -2;
        private Quaternion _seat = Quaternion.identity;

        /// <summary>
        /// Allocates every working pose at the bank's bone count. Each arm list holds clavicle
        /// through weapon, then the fingers, and contains only bones present in the bank, so later
        /// loops touch only valid indices.
        /// </summary>
        public Chooser(Clips clips)
        {
            _clips = clips;
            int n = clips.Bones.Length;
            _parent = Parents(clips);
            Shown = new ErPose(n);
            _from = new ErPose(n);
            _target = new ErPose(n);
            _layer = new ErPose(n);
            _base = new ErPose(n);
            _blended = new ErPose(n);
            _chest = clips.Bone("Spine2");
            _lWeapon = clips.Bone("L_Weapon");
            _rWeapon = clips.Bone("R_Weapon");
            _lHand = clips.Bone("L_Hand");
            _leftFingers = Indices(clips, "L_", Fingers);
            _rightFingers = Indices(clips, "R_", Fingers);
            _leftArm = Concat(Indices(clips, "", new[] { "L_Clavicle", "L_UpperArm", "L_Forearm", "L_Hand", "L_Weapon" }), _leftFingers);
            _rightArm = Concat(Indices(clips, "", new[] { "R_Clavicle", "R_UpperArm", "R_Forearm", "R_Hand", "R_Weapon" }), _rightFingers);
        }

        /// <summary>
        /// Names that are not found are dropped, so the result can be shorter than names.
        /// </summary>
        private static int[] Indices(Clips c, string prefix, string[] names)
        {
            List<int> list = new List<int>();
            foreach (string n in names) { int i = c.Bone(prefix + n); if (i >= 0) list.Add(i); }
            return list.ToArray();
        }

        private static int[] Concat(int[] a, int[] b)
        {
            int[] r = new int[a.Length + b.Length];
            a.CopyTo(r, 0); b.CopyTo(r, a.Length);
            return r;
        }

        public static string ClipName(int category, uint id)
        {
            // Pads the category to 3 digits and the id to 6, e.g. (3, 20100) gives "a003_020100".
            return string.Format("a{0:000}_{1:000000}", category, id);
        }

        /// <summary>
        /// Maps a clip to its shield variant. Ids 19200..19229 add 100*style, e.g. 19210 with style
        /// 2 gives 19410. Id 19500 and GUARD add 10*style, e.g. GUARD with style 1 gives 110. Any
        /// other name, a style of 0, or a suffix that does not parse is returned unchanged.
        /// </summary>
        public static string ShieldClip(string name, int style)
        {
            uint id;
            if (style == 0 || !name.StartsWith("a000_") || !uint.TryParse(name.Substring(5), out id)) return name;
            if (id >= 19200u && id < 19230u) return ClipName(0, id + (uint)(100 * style));
            if (id != 19500u && id != GUARD) return name;
            return ClipName(0, id + (uint)(10 * style));
        }

        private bool ShieldGuards(Player p)
        {
            return p.Grip == Grip.OneHand && p.Left == ErData.SHIELD && !p.GuardsWithRight();
        }

        internal static bool GuardsTwoHanded(Player p)
        {
            // && binds tighter than ||, so the last test reads: guarding, or in the GuardHit
            // action.
            return p.GuardsWithRight() && p.Left != p.Weapon && (p.Guarding || p.State == StateKind.Act && p.Act.Id == ActionId.GuardHit);
        }

        public bool Resting;

        /// <summary>
        /// Runs the rest sequence at 30 frames per second. While Resting, the start clip plays to
        /// its last frame and then the loop clip repeats. Once Resting clears, the end clip plays
        /// until it finishes or the player leaves the ground or moves at 0.05 or faster. Returns
        /// false when none of these applies, leaving the outputs null, 0 and false for Playing to
        /// use.
        /// </summary>
        private bool RestClip(Player p, float dt, out string name, out float frame, out bool looped)
        {
            name = null; frame = 0f; looped = false;
            if (Resting)
            {
                _restEnd = -1f;
                // Max with 0 turns the inactive -1 into a fresh start; at dt = 1/60 each tick adds
                // 0.5 frames.
                _restT = Mathf.Max(_restT, 0f) + 30f * dt;
                // Relies on REST_START being loaded, which is what HasRest checks.
                float start = _clips.Get(REST_START).Frames - 1;
                if (_restT < start)
                {
                    name = REST_START;
                    frame = _restT;
                }
                else
                {
                    name = REST_LOOP;
                    // E.g. with a 60-frame start clip, start is 59, so _restT 65 shows loop frame
                    // 6.
                    frame = _restT - start;
                    looped = true;
                }
                return true;
            }
            // A running rest timer with Resting now false means the rest just ended, so the end
            // clip starts at frame 0.
            if (_restT >= 0f)
            {
                _restT = -1f;
                _restEnd = 0f;
            }
            if (_restEnd < 0f) return false;
            _restEnd += 30f * dt;
            Clip end = _clips.Get(REST_END);
            if (end == null || _restEnd >= end.Frames - 1 || p.State != StateKind.Ground || p.Speed >= 0.05f)
            {
                _restEnd = -1f;
                return false;
            }
            name = REST_END;
            frame = _restEnd;
            return true;
        }

        /// <summary>
        /// ahead is added to the frames of actions and air attacks, scaled by the definition's
        /// speed at the current frame. Each branch returns at once, so the order of the checks sets
        /// the priority.
        /// </summary>
        private void Playing(Player p, float time, float dt, float ahead, out string name, out float frame, out bool looped)
        {
            if (p.AirAttackState.HasValue)
            {
                AirAttack aa = p.AirAttackState.Value;
                name = aa.Def.Source;
                frame = aa.F + ahead * aa.Def.SpeedAt(aa.F);
                looped = false;
                return;
            }
            if (RestClip(p, dt, out name, out frame, out looped)) return;
            if (PickupAt >= 0f && p.State == StateKind.Ground && p.Speed < 0.05f)
            {
                name = PICKUP;
                frame = PickupAt;
                looped = false;
                return;
            }
            int stance = Stance(p);
            bool onGround = p.State == StateKind.Ground;
            bool still = onGround && p.Speed < 0.05f;
            // Midpoint between walk and run speed, using the crouch speeds while crouching.
            float walkRunMid = (p.Crouching ? ErData.CROUCH_WALK_SPEED + ErData.CROUCH_RUN_SPEED : ErData.WALK_SPEED + ErData.RUN_SPEED) / 2f;
            _ran = onGround && p.Speed > walkRunMid ? 0f : _ran + dt;
            // Moving cancels any transition. While still, a crouch toggle starts the enter or exit
            // clip; otherwise, having just stopped after running starts a run-stop clip.
            if (!still) _transition = null;
            else if (p.Crouching != _crouched)
            {
                _transition = ClipName(0, p.Crouching ? CROUCH_ENTER : CROUCH_EXIT);
                _transitionFrame = 0f;
            }
            else if (!_still && _ran < STOP_WITHIN)
            {
                string[] stops;
                if (p.Crouching) stops = new[] { ClipName(0, CROUCH_RUN_STOP) };
                else
                {
                    // One-handed grip uses category 0 stop clips instead of the stance category.
                    int s = p.Grip == Grip.OneHand ? 0 : stance;
                    // Tries the stop clip for the last movement direction first (e.g. 22100 + 1),
                    // then the plain one. The first loaded clip wins, and if neither is loaded no
                    // transition plays.
                    stops = new[] { ClipName(s, RUN_STOP + _ranDir), ClipName(s, RUN_STOP) };
                }
                _transition = null;
                foreach (string stop in stops)
                {
                    if (_clips.Get(stop) != null)
                    {
                        _transition = stop;
                        _transitionFrame = 0f;
                        break;
                    }
                }
            }
            // Updated only after the checks above, so those checks compare against the previous
            // tick.
            _still = still;
            _crouched = p.Crouching;
            if (_transition != null)
            {
                // Advances before sampling, so the first frame shown is 30*dt, not 0.
                _transitionFrame += 30f * dt;
                Clip stopClip = _clips.Get(_transition);
                // The transition ends one frame before its last; selection then falls through to
                // the state below within the same tick.
                if (stopClip != null && _transitionFrame < stopClip.Frames - 1)
                {
                    name = _transition;
                    frame = _transitionFrame;
                    return;
                }
                _transition = null;
            }
            switch (p.State)
            {
                case StateKind.Dead:
                    name = DEATH;
                    frame = p.DeadT + ahead;
                    return;
                case StateKind.Air:
                    if (p.Air.Thrown && p.Air.F < THROWN_START_FRAMES)
                    {
                        name = THROWN_START;
                        frame = p.Air.F + ahead;
                        return;
                    }
                    if (p.Air.Thrown)
                    {
                        name = THROWN_LOOP;
                        // Looping air clips use absolute time, so their phase does not depend on
                        // when the player became airborne.
                        frame = time * 30f;
                        looped = true;
                        return;
                    }
                    // A fall that began without a jump gets the fall-start clip first.
                    if (!p.Air.Jumped && p.Air.F < FALL_START_FRAMES)
                    {
                        name = FALL_START;
                        frame = p.Air.F + ahead;
                        return;
                    }
                    name = AIR_LOOP;
                    frame = time * 30f;
                    looped = true;
                    return;
                case StateKind.Act:
                    name = p.Act.Id.Def().Source;
                    // While guarding with a shield, the action clip is swapped for its shield
                    // variant.
                    if (ShieldGuards(p)) name = ShieldClip(name, ShieldStyle);
                    frame = p.Act.F + ahead * p.Act.Id.Def().SpeedAt(p.Act.F);
                    return;
                default:
                    looped = true;
                    if (p.Speed < 0.05f)
                    {
                        name = p.Crouching ? ClipName(0, CROUCH_IDLE) : ClipName(stance, IDLE);
                        frame = time * 30f;
                        return;
                    }
                    Vec3 fwd = p.Facing();
                    float along = p.MoveDir.Dot(fwd);
                    // The second axis is fwd turned 90° about Y. The larger component picks dir: 0
                    // forward, 1 back, 2 positive side, 3 negative side, with ties going to
                    // forward/back. E.g. along -0.2 and side 0.9 give 2.
                    float side = p.MoveDir.Dot(new Vec3(fwd.Z, 0f, -fwd.X));
                    uint dir = Mathf.Abs(along) >= Mathf.Abs(side) ? (along < 0f ? 1u : 0u) : (side < 0f ? 3u : 2u);
                    // Stored so a later run stop can choose its direction-specific clip.
                    _ranDir = dir;
                    uint id;
                    float speed;
                    if (p.Crouching && p.Speed > (ErData.CROUCH_WALK_SPEED + ErData.CROUCH_RUN_SPEED) / 2f)
                    {
                        id = CROUCH_RUN + dir;
                        speed = ErData.CROUCH_RUN_SPEED;
                    }
                    else if (p.Crouching)
                    {
                        id = CROUCH_WALK + dir;
                        speed = ErData.CROUCH_WALK_SPEED;
                    }
                    else if (p.Sprinting && p.Speed > ErData.RUN_SPEED)
                    {
                        id = SPRINT;
                        speed = ErData.SPRINT_SPEED;
                    }
                    else if (p.Speed > (ErData.WALK_SPEED + ErData.RUN_SPEED) / 2f)
                    {
                        id = RUN + dir;
                        // Nominal clip speed indexed by dir: forward, back, then the same side
                        // speed for both sides.
                        speed = new[] { ErData.RUN_SPEED, ErData.RUN_BACK_SPEED, ErData.RUN_SIDE_SPEED, ErData.RUN_SIDE_SPEED }[dir];
                    }
                    else
                    {
                        id = WALK + dir;
                        speed = ErData.WALK_SPEED;
                    }
                    name = ClipName(stance, id);
                    // Falls back to category 0 when one-handed, crouching, or when the stance clip
                    // is missing.
                    if (p.Grip == Grip.OneHand || p.Crouching || _clips.Get(name) == null) name = ClipName(0, id);
                    Clip moveClip = _clips.Get(name);
                    float span = moveClip != null ? moveClip.Frames - 1 : 1f;
                    // Advances phase in proportion to actual versus nominal speed. E.g. at the
                    // nominal speed with dt = 1/30 and span 29, phase gains 1/29 per tick, one
                    // clip frame per tick; twice the speed doubles that.
                    _phase = Frac(_phase + p.Speed / speed * 30f * dt / span);
                    frame = _phase * span;
                    return;
            }
        }

        /// <summary>
        /// Last locomotion direction 0..3 chosen in Playing.
        /// </summary>
        private uint _ranDir;

        private static float Frac(float x)
        {
            // Wraps into [0, 1), e.g. -0.25 gives 0.75.
            return x - Mathf.Floor(x);
        }

        /// <summary>
        /// Layers a looping carry clip onto the right arm at the given weight. The right upper
        /// arm's current angle away from the main clip's mean upper-arm rotation is scaled, clamped
        /// and reapplied as a swing, so the carried arm sways with the base motion. With onChest,
        /// the arm is also turned by the chest's shown-versus-clip difference.
        /// </summary>
        private void Carry(string name, float time, float weight, float dt, bool onChest)
        {
            // Runs before the weight check, so the swing fade keeps easing toward 1 while the main
            // clip loops and toward 0 otherwise, taking 0.2 s for a full change.
            _swingW = Mathf.MoveTowards(_swingW, Looped ? 1f : 0f, dt / 0.2f);
            if (weight <= 0f) return;
            Clip clip = _clips.Get(name);
            if (clip == null) return;
            if (_rUpper == -2) { _rUpper = _clips.Bone("R_UpperArm"); _rClavicle = _clips.Bone("R_Clavicle"); }
            Quaternion twist = Quaternion.identity;
            if (_rUpper >= 0 && _swingW > 0f)
            {
                Quaternion? mean = UpperMean(Clip);
                if (mean.HasValue)
                {
                    (Quaternion.Inverse(mean.Value) * Shown.Rot[_rUpper]).ToAngleAxis(out float a, out Vector3 axis);
                    // Folds the angle to a signed value before scaling, e.g. 30° gives 18° for a
                    // carry, and 350° becomes -10° and then -6°; a pole clamps to ±6°.
                    float sw = Mathf.Clamp((a > 180f ? a - 360f : a) * (onChest ? POLE_SWING : CARRY_SWING) * _swingW, -(onChest ? POLE_SWING_MAX : CARRY_SWING_MAX), onChest ? POLE_SWING_MAX : CARRY_SWING_MAX);
                    twist = Quaternion.AngleAxis(sw, axis);
                }
            }
            _clips.Sample(clip, time * 30f, true, _layer);
            // Expresses the twist in the frame of the layer's upper arm, so it applies on top of
            // the carry clip's own rotation.
            Quaternion swing = _rUpper >= 0 ? _layer.Rot[_rUpper] * twist * Quaternion.Inverse(_layer.Rot[_rUpper]) : Quaternion.identity;
            Quaternion seatWant = onChest && _chest >= 0 ? Shown.Rot[_chest] * Quaternion.Inverse(_layer.Rot[_chest]) : Quaternion.identity;
            // Eases toward the chest offset with a 0.2 s time constant; without onChest it resets
            // to identity so the next chest carry starts from no offset.
            _seat = onChest ? Quaternion.Slerp(_seat, seatWant, 1f - Mathf.Exp(-dt / 0.2f)) : Quaternion.identity;
            Quaternion seat = _seat;
            foreach (int e in _rightArm)
            {
                // The clavicle takes only the seat, not the swing.
                Quaternion d = seat * (e == _rClavicle ? _layer.Rot[e] : swing * _layer.Rot[e]);
                Shown.Rot[e] = Quaternion.Slerp(Shown.Rot[e], d, weight);
            }
        }

        /// <summary>
        /// Mean right upper-arm rotation per clip name; entries are computed once and kept.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _upperMean = new Dictionary<string, Quaternion>();

        /// <summary>
        /// Averages R_UpperArm over 12 evenly spaced non-looping samples, e.g. frames 0, 2, ..., 22
        /// for a 25-frame clip. Each sample is sign-flipped into the first sample's hemisphere
        /// before the 4-vector sum is normalized. It uses _base as scratch and needs _rUpper
        /// already resolved, which Carry does first.
        /// </summary>
        private Quaternion? UpperMean(string name)
        {
            if (name == null) return null;
            if (_upperMean.TryGetValue(name, out Quaternion m)) return m;
            Clip clip = _clips.Get(name);
            if (clip == null) return null;
            const int N = 12;
            Vector4 sum = Vector4.zero;
            Quaternion first = Quaternion.identity;
            for (int i = 0; i < N; i++)
            {
                _clips.Sample(clip, (clip.Frames - 1) * i / (float)N, false, _base);
                Quaternion q = _base.Rot[_rUpper];
                if (i == 0) first = q;
                float s = Quaternion.Dot(first, q) < 0f ? -1f : 1f;
                sum += new Vector4(q.x, q.y, q.z, q.w) * s;
            }
            sum.Normalize();
            _upperMean[name] = new Quaternion(sum.x, sum.y, sum.z, sum.w);
            return _upperMean[name];
        }

        /// <summary>
        /// Blends leg and pelvis rotations and positions from a looping clip; frame, when given,
        /// replaces time*30.
        /// </summary>
        private void LegsOverlay(string name, float time, float weight, float? frame = null)
        {
            if (weight <= 0f) return;
            Clip clip = _clips.Get(name);
            if (clip == null) return;
            // Builds the leg list once, matching Pelvis and any bone whose name contains Thigh,
            // Calf, Foot or Toe.
            if (_legs == null)
            {
                List<int> l = new List<int>();
                for (int i = 0; i < _clips.Bones.Length; i++)
                {
                    string b = _clips.Bones[i];
                    if (b == "Pelvis" || b.Contains("Thigh") || b.Contains("Calf") || b.Contains("Foot") || b.Contains("Toe")) l.Add(i);
                }
                _legs = l.ToArray();
            }
            _clips.Sample(clip, frame ?? time * 30f, true, _layer);
            foreach (int i in _legs)
            {
                Shown.Rot[i] = Quaternion.Slerp(Shown.Rot[i], _layer.Rot[i], weight);
                Shown.Pos[i] = Vector3.Lerp(Shown.Pos[i], _layer.Pos[i], weight);
            }
        }

        /// <summary>
        /// Rotates all upper-body bones about the pelvis so the pelvis-to-head axis moves toward
        /// world up. amount is the fraction of the way up, and weight scales the result. E.g. 1 and
        /// 1 make the axis vertical.
        /// </summary>
        private void Unlean(float amount, float weight)
        {
            if (weight <= 0f || amount <= 0f) return;
            UpperBones();
            if (_pelvis < 0 || _head < 0) return;
            Vector3 pelvis = Shown.Pos[_pelvis];
            Vector3 axis = Shown.Pos[_head] - pelvis;
            if (axis.sqrMagnitude < 1e-6f) return;
            Vector3 u = axis.normalized;
            Quaternion wu = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(u, Vector3.Slerp(u, Vector3.up, amount)), weight);
            for (int i = 0; i < _upper.Length; i++)
            {
                if (!_upper[i]) continue;
                Shown.Rot[i] = wu * Shown.Rot[i];
                Shown.Pos[i] = pelvis + wu * (Shown.Pos[i] - pelvis);
            }
        }

        /// <summary>
        /// -2 means UpperBones has not run yet.
        /// </summary>
        private int _pelvis = -2;

        /// <summary>
        /// Resolves the pelvis and head once and marks as upper every bone except the pelvis, the
        /// root bones and the leg bones.
        /// </summary>
        private void UpperBones()
        {
            if (_pelvis != -2) return;
            _pelvis = _clips.Bone("Pelvis");
            _head = _clips.Bone("Head");
            _upper = new bool[_clips.Bones.Length];
            for (int i = 0; i < _upper.Length; i++)
            {
                string b = _clips.Bones[i];
                _upper[i] = b != "Pelvis" && b != "RootPos" && b != "Master" && b != "RootRotY" && b != "RootRotXZ" && !b.Contains("Thigh") && !b.Contains("Calf") && !b.Contains("Foot") && !b.Contains("Toe");
            }
        }

        /// <summary>
        /// Infers each bone's parent from naming alone, treating a two-character prefix such as
        /// "L_" as a side. For fingers, the 9-character base such as L_Finger0 hangs from the hand,
        /// L_Finger01 from L_Finger0, and L_Finger02 from L_Finger01.
        /// </summary>
        private static int[] Parents(Clips clips)
        {
            string[] bones = clips.Bones;
            int[] parent = new int[bones.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                string nm = bones[b];
                string side = nm.Length > 2 && nm[1] == '_' ? nm.Substring(0, 2) : "";
                string name;
                switch (side == "" ? nm : nm.Substring(2))
                {
                    case "Pelvis": name = "RootPos"; break;
                    case "Spine": name = "Pelvis"; break;
                    case "Spine1": name = "Spine"; break;
                    case "Spine2": name = "Spine1"; break;
                    case "Neck": name = "Spine2"; break;
                    case "Head": name = "Neck"; break;
                    case "Clavicle": name = "Spine2"; break;
                    case "UpperArm": name = side + "Clavicle"; break;
                    case "Forearm": name = side + "UpperArm"; break;
                    case "Hand": name = side + "Forearm"; break;
                    case "Weapon": name = side + "Hand"; break;
                    case "Thigh": name = "Pelvis"; break;
                    case "Calf": name = side + "Thigh"; break;
                    case "Foot": name = side + "Calf"; break;
                    case "Toe0": name = side + "Foot"; break;
                    default: name = nm.Contains("_Finger") ? (nm.Length == 9 ? side + "Hand" : nm.EndsWith("1") ? nm.Substring(0, 9) : nm.Substring(0, 9) + "1") : null; break;
                }
                parent[b] = name != null ? clips.Bone(name) : -1;
                // Keeps every parent index lower than its child's; a parent found later in the
                // bone order is dropped to -1.
                if (parent[b] >= b) parent[b] = -1;
            }
            return parent;
        }

        private void HeadLookAt(float dt)
        {
            // Fades the head weight toward 0.5, or toward 0 when HeadLookOff is set, at 1 per
            // second.
            _headW = Mathf.MoveTowards(_headW, HeadLookOff ? 0f : HEAD_WEIGHT, dt);
            UpperBones();
            if (_headW <= 0f || _head < 0 || HeadLook.sqrMagnitude < 1e-4f) return;
            float ang = Vector3.Angle(Vector3.forward, HeadLook);
            // Turns up to 90° are kept; past that the turn folds back toward the front, e.g. 120°
            // gives 60° and 180° gives 0°.
            float clamped = ang <= HEAD_CLAMP ? ang : HEAD_CLAMP * Mathf.Max(0f, 180f - ang) / HEAD_CLAMP;
            Vector3 tgt = Vector3.RotateTowards(Vector3.forward, HeadLook.normalized, clamped * Mathf.Deg2Rad, 0f);
            // Applied in front of the current head rotation, partially by _headW.
            Shown.Rot[_head] = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.forward, tgt), _headW) * Shown.Rot[_head];
        }

        /// <summary>
        /// pitch is in radians. Upper-body bones rotate about the pelvis by the turn from forward
        /// to (0, sin, cos), i.e. about the X axis; values near zero are skipped.
        /// </summary>
        private void Aim(float pitch)
        {
            if (Mathf.Abs(pitch) < 1e-4f) return;
            UpperBones();
            if (_pelvis < 0) return;
            Vector3 pelvis = Shown.Pos[_pelvis];
            Quaternion w = Quaternion.FromToRotation(Vector3.forward, new Vector3(0f, Mathf.Sin(pitch), Mathf.Cos(pitch)));
            for (int i = 0; i < _upper.Length; i++)
            {
                if (!_upper[i]) continue;
                Shown.Rot[i] = w * Shown.Rot[i];
                Shown.Pos[i] = pelvis + w * (Shown.Pos[i] - pelvis);
            }
        }

        /// <summary>
        /// Copies _layer finger rotations, turned by the weapon bone's shown-versus-layer
        /// difference, so the fingers keep the layer's grip relative to the weapon. _layer must
        /// already hold the sampled clip.
        /// </summary>
        private void CloseHand(int weapon, int[] fingers)
        {
            if (weapon < 0) return;
            Quaternion offset = Shown.Rot[weapon] * Quaternion.Inverse(_layer.Rot[weapon]);
            foreach (int i in fingers) Shown.Rot[i] = offset * _layer.Rot[i];
        }

        /// <summary>
        /// Samples a clip into _layer, clamped at frame at when given and looping at time*30
        /// otherwise, then slerps one or two bone lists toward it.
        /// </summary>
        private void Overlay(string name, float? at, float time, int[] arms, int[] arms2, float weight)
        {
            if (weight <= 0f) return;
            Clip clip = _clips.Get(name);
            if (clip == null) return;
            if (at.HasValue) _clips.Sample(clip, at.Value, false, _layer);
            else _clips.Sample(clip, time * 30f, true, _layer);
            Apply(arms, Quaternion.identity, weight);
            if (arms2 != null) Apply(arms2, Quaternion.identity, weight);
        }

        /// <summary>
        /// seat is applied before each layer rotation and the result slerped in by weight.
        /// </summary>
        private void Apply(int[] bones, Quaternion seat, float weight)
        {
            foreach (int i in bones)
                Shown.Rot[i] = Quaternion.Slerp(Shown.Rot[i], seat * _layer.Rot[i], weight);
        }
    }
}
