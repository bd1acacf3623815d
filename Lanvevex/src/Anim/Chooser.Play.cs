using UnityEngine;

namespace Lanvevex.Anim
{
    using Lanvevex.Sim;

    public partial class Chooser
    {
        private string _swapClip;
        private float _swapAt;
        private int[] _swapArms, _swapArms2;

        /// <summary>
        /// Once per pose: the clip for the sim's state, crossfaded from what was shown over the
        /// clip's Blend seconds, then the layers over it: stance-walk legs, guard, swap, carry, a
        /// loose left hand, pickup arms, sprint lean, head look and aim. time is the pose clock in
        /// seconds, dt the seconds since the last call, ahead the frames to extrapolate, and lean
        /// the part of the sprint's forward lean to keep (0..1).
        /// </summary>
        public void Update(Player p, float time, float dt, float ahead, float lean)
        {
            if (!_hasShown)
            {
                // Bones the clips carry no position for keep their rest position.
                _target.CopyFrom(_clips.Rest);
                Shown.CopyFrom(_clips.Rest);
            }
            Playing(p, time, dt, ahead, out string name, out float frame, out bool looped);
            Clip clip = _clips.Get(name);
            // A clip the data lacks shows the plain idle instead.
            if (clip == null)
            {
                name = ClipName(0, IDLE);
                frame = time * 30f;
                looped = true;
                clip = _clips.Get(name);
            }
            // A one-shot that jumps back by more than a little has started over.
            if (name != Clip || !looped && frame < _lastFrame - 2f)
            {
                _from.CopyFrom(_blended);
                _fade = 0f;
                _fadeLen = !_hasShown || SnapNext || clip == null ? 0f : clip.Blend;
            }
            SnapNext = false;
            Clip = name;
            Frame = frame;
            Looped = looped;
            _lastFrame = frame;
            if (clip != null) _clips.Sample(clip, frame, looped, _target);
            _fade += dt;
            if (_fade < _fadeLen)
            {
                float t = Mathf.SmoothStep(0f, 1f, _fade / _fadeLen);
                for (int b = 0; b < Shown.Rot.Length; b++)
                {
                    Shown.Rot[b] = Quaternion.Slerp(_from.Rot[b], _target.Rot[b], t);
                    Shown.Pos[b] = Vector3.Lerp(_from.Pos[b], _target.Pos[b], t);
                }
            }
            else Shown.CopyFrom(_target);
            _blended.CopyFrom(Shown);
            _hasShown = true;

            int stance = Stance(p);
            bool ground = p.State == StateKind.Ground;
            StanceLegs(p, time, dt);

            // The guard rises along its clip and holds its last frame. A shield guards on the left
            // arm in its style, two hands on both arms, a one-handed weapon on the right.
            _guard = Mathf.MoveTowards(_guard, GuardWeight, dt / LAYER_BLEND);
            bool shield = ShieldGuards(p);
            bool both = GuardsTwoHanded(p) || p.Grip != Grip.OneHand;
            Overlay(shield ? ShieldClip(ClipName(0, GUARD), ShieldStyle) : GuardClip, GuardAlong, time,
                shield ? _leftArm : _rightArm, !shield && both ? _leftArm : null, _guard);

            // A swap plays its start clip, then its end clip, on the arms it moves.
            if (p.SwapState is Swap s)
            {
                SwapDef sd = ErData.Swap(s.Kind);
                bool start = s.F < sd.StartLen;
                _swapClip = start ? sd.Start : sd.End;
                _swapAt = (start ? s.F : s.F - sd.StartLen) + ahead;
                _swapArms = s.Kind == SwapKind.NextLeft ? _leftArm : _rightArm;
                _swapArms2 = s.Kind == SwapKind.NextLeft || s.Kind == SwapKind.NextWeapon ? null : _leftArm;
            }
            _swap = Mathf.MoveTowards(_swap, p.SwapState.HasValue ? 1f : 0f, dt / LAYER_BLEND);
            if (_swapClip != null) Overlay(_swapClip, _swapAt, time, _swapArms, _swapArms2, _swap);

            // Moving on the plain locomotion, the right arm still holds the weapon as the stance's
            // idle does; a pole rides against the chest.
            string hold = ClipName(stance, IDLE);
            bool carry = ground && p.Speed >= 0.05f && stance != 0 && Clip.StartsWith("a000_");
            _carry = Mathf.MoveTowards(_carry, carry ? 1f : 0f, dt / CarryBlend);
            Carry(hold, time, _carry, dt, stance == POLE_STANCE);
            if (_carry > 0f && _clips.Get(hold) != null) CloseHand(_rWeapon, _rightFingers);

            // An empty left hand hangs loose beside a stance that holds something in it.
            bool loose = ground && !p.Guarding && p.Grip == Grip.OneHand && p.Left == ErData.FIST && stance != 0;
            _looseLeft = Mathf.MoveTowards(_looseLeft, loose ? LooseLeft : 0f, dt / LAYER_BLEND);
            Overlay(ClipName(0, IDLE), null, time, _leftArm, null, _looseLeft);

            // A pickup begun on the move plays on the arms alone.
            if (PickupAt >= 0f) _pickupLast = PickupAt;
            _pickupArms = Mathf.MoveTowards(_pickupArms, PickupAt >= 0f && Clip != PICKUP ? 1f : 0f, dt / LAYER_BLEND);
            Overlay(PICKUP, _pickupLast, time, _rightArm, _leftArm, _pickupArms);

            _sprintW = Mathf.MoveTowards(_sprintW, ground && p.Sprinting && p.Speed > ErData.RUN_SPEED ? 1f : 0f, dt / LAYER_BLEND);
            Unlean(1f - lean, _sprintW);
            HeadLookAt(dt);

            // The shown aim follows the sim's pitch as a critically damped spring with AIM_EASE
            // as its smoothing time.
            float omega = 2f / AIM_EASE, x = omega * dt;
            float decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = _aim - p.AimPitch, pull = (_aimRate + omega * change) * dt;
            _aimRate = (_aimRate - omega * pull) * decay;
            _aim = p.AimPitch + (change + pull) * decay;
            Aim(_aim);
        }

        /// <summary>
        /// Legs walk under a skill's stance while it steps, the walk clip for the way it steps,
        /// at the pace of its speed.
        /// </summary>
        private void StanceLegs(Player p, float time, float dt)
        {
            bool stepping = p.State == StateKind.Act && Player.InStance(p.Act.Id) && p.StanceWalk.LengthSquared() > 0.0025f;
            _stanceLegs = Mathf.MoveTowards(_stanceLegs, stepping ? 1f : 0f, dt / LAYER_BLEND);
            if (stepping)
            {
                Vec3 fwd = p.Facing();
                float along = p.StanceWalk.Dot(fwd), side = p.StanceWalk.Dot(new Vec3(fwd.Z, 0f, -fwd.X));
                _stanceDir = Mathf.Abs(along) >= Mathf.Abs(side) ? (along < 0f ? 1u : 0u) : (side < 0f ? 3u : 2u);
            }
            Clip walk = _clips.Get(ClipName(0, WALK + _stanceDir));
            float span = walk != null ? walk.Frames - 1 : 1f;
            if (stepping) _stancePhase = Frac(_stancePhase + p.StanceWalk.Length() / ErData.WALK_SPEED * 30f * dt / span);
            LegsOverlay(ClipName(0, WALK + _stanceDir), time, _stanceLegs, _stancePhase * span);
        }

        /// <summary>
        /// The clip category 0..3 of the weapon in play: its stance byte for a one- or two-handed
        /// grip. A left two-handed grip plays the left weapon.
        /// </summary>
        public int Stance(Player p)
        {
            int weapon = p.Grip == Grip.TwoHandLeft ? p.Left : p.Weapon;
            return ErData.Weapons[weapon].Stance[p.Grip == Grip.OneHand ? 0 : 1];
        }
    }
}
