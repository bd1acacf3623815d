using System.Collections.Generic;
using Lanvevex.Anim;
using Lanvevex.Sim;
using UnityEngine;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    /// <summary>Seconds for the pose to take over from the game's animation, and to hand it back.</summary>
    const float PoseFade = 0.25f;
    /// <summary>Seconds in which the hips catch up with a step the body took in one tick.</summary>
    const float StepEase = 0.15f;
    /// <summary>
    /// How close to the chest's middle, across it, an elbow may come, within how far in front or
    /// behind: the game's torso is broader than the data's.
    /// </summary>
    const float TorsoHalfWidth = 0.2f, TorsoHalfDepth = 0.15f;
    /// <summary>
    /// A left hand this near the right weapon bone in a two-handed grip holds it; the hold lasts
    /// GripLinger seconds after and eases in and out over GripEase.
    /// </summary>
    const float GripReach = 0.25f, GripLinger = 0.15f, GripEase = 0.1f;

    ErPose _armsOut;
    /// <summary>The data's arm chains, right then left: upper arm, forearm, then hand, weapon and fingers.</summary>
    int[][] _arms;
    int _chestBone, _leftHandBone, _rightWeaponBone;
    float _leftOut;
    /// <summary>The guard clip's frame since the guard went up.</summary>
    float _guardAlong;

    /// <summary>
    /// Chooses and samples the clip for the sim's state, retargets it onto the body and hands
    /// the result to the output, which WritePose writes. ticksAhead is in 60 Hz ticks past the
    /// sim's last one; perFrame is false for the extra physics steps of one frame.
    /// </summary>
    void Pose(Sim.Player p, float sincePosed, float ticksAhead, float clock, bool perFrame)
    {
        if (_chooser == null || _retarget == null) return;
        float dt = Mathf.Max(sincePosed, 0f);
        if (_arms == null)
        {
            _chestBone = Clips.Bone("Spine2");
            _leftHandBone = Clips.Bone("L_Hand");
            _rightWeaponBone = Clips.Bone("R_Weapon");
            _arms = new[] { ArmChain("R_"), ArmChain("L_") };
        }
        // A pose from nothing shows its clip at once rather than fading in from a stale one, and
        // takes the body where it stands.
        if (_weight <= 0f)
        {
            _chooser.SnapNext = true;
            _rootAt = transform.position;
            _rootY = 0f;
        }
        _weight = Mathf.MoveTowards(_weight, 1f, dt / PoseFade);

        if (_animEvent == null) _animEvent = GetComponentInChildren<CharacterAnimEvent>();
        // The game's head look, turned into the body's own space.
        _chooser.HeadLook = _animEvent != null ? transform.InverseTransformDirection(HeadLookDir(_animEvent)) : Vector3.zero;
        _chooser.Resting = _chooser.HasRest && _vp.InEmote() && EmoteState(_vp) == "sit";
        _chooser.HeadLookOff = p.State != StateKind.Ground || _chooser.Resting;
        // The guard rises along its clip from the press; a remote sim has no guard time, so its own runs at 30 frames a second.
        _chooser.GuardClip = Chooser.ClipName(_chooser.Stance(p), Chooser.GUARD);
        _chooser.GuardAlong = _guardAlong = Remote ? (p.Guarding ? _guardAlong + 30f * dt : 0f) : p.GuardT;
        _chooser.GuardWeight = p.Guarding && p.State == StateKind.Ground ? 1f : 0f;
        // Ticks run at 60 per second and clip frames at 30.
        _chooser.Update(p, clock, dt, ticksAhead * 0.5f, Settings.SprintLean.Value / 100f);

        ErPose er = _chooser.Shown;
        TwoHandGrip(p, er, dt, perFrame);
        float leftBefore = _leftOut;
        if (Settings.ArmsOutOfTorso) er = ArmsOut(er);
        else _armOut = _leftOut = 0f;
        _retarget.Solve(er, _local, out Vector3 hips);
        if (perFrame)
        {
            SteadyLeftArm(Mathf.Abs(_leftOut - leftBefore), dt);
            StepHips(p, dt);
        }
        hips.y += _rootY;
        _bodyY = transform.TransformPoint(hips).y;
        Quaternion right = _retarget.RightAttach != null ? _retarget.RightAttachRotation(er, _bladeRight) : Quaternion.identity;
        Quaternion left = _retarget.LeftAttach != null
            ? _retarget.LeftAttachRotation(er, _bladeLeft, _leftShield ? ShieldFaceAxis : LeftBladeAxis) : Quaternion.identity;
        Transform parent = _retarget.Hips != null ? _retarget.Hips.parent : null;
        _pose.Set(_local, parent != null ? parent.InverseTransformPoint(transform.TransformPoint(hips)) : hips, right, left);
        _pose.Weight = _weight;
    }

    /// <summary>After Exit, or for an unposed remote: the game's own animation takes back over.</summary>
    void FadeOutPose(float dt)
    {
        _weight = Mathf.MoveTowards(_weight, 0f, dt / PoseFade);
        if (_pose != null) _pose.Weight = _weight;
        // Once it is all the game's again, the left arm's ease starts afresh.
        if (_weight <= 0f) _leftArmHeld = false;
    }

    /// <summary>
    /// The guard's variant for a held shield: 1 for a tower shield, which guards square and
    /// high, 0 for the rest.
    /// </summary>
    int ShieldStyle(ItemDrop.ItemData shield)
    {
        string name = shield.m_dropPrefab != null ? shield.m_dropPrefab.name : shield.m_shared.m_name;
        return name.Contains("Tower") || name.Contains("Serpentscale") ? 1 : 0;
    }

    int[] ArmChain(string side)
    {
        int upper = Clips.Bone(side + "UpperArm"), fore = Clips.Bone(side + "Forearm");
        if (upper < 0 || fore < 0) return null;
        var chain = new List<int> { upper, fore };
        for (int b = 0; b < Clips.Bones.Length; b++)
        {
            string name = Clips.Bones[b];
            if (name.StartsWith(side) && (name.EndsWith("Hand") || name.EndsWith("Weapon") || name.Contains("Finger"))) chain.Add(b);
        }
        return chain.ToArray();
    }

    /// <summary>
    /// Two hands on one weapon: how far the data holds the left hand from the right weapon bone
    /// (_gripRaw, metres), and the hold (_grip) that eases in while it is near.
    /// </summary>
    void TwoHandGrip(Sim.Player p, ErPose er, float dt, bool perFrame)
    {
        _gripRaw = _leftHandBone >= 0 && _rightWeaponBone >= 0 ? Vector3.Distance(er.Pos[_leftHandBone], er.Pos[_rightWeaponBone]) : 1f;
        if (!perFrame) return;
        _gripHold = p.Grip != Grip.OneHand && _gripRaw < GripReach ? GripLinger : Mathf.Max(_gripHold - dt, 0f);
        _grip = Mathf.MoveTowards(_grip, _gripHold > 0f ? 1f : 0f, dt / GripEase);
    }

    /// <summary>
    /// An elbow that comes closer than TorsoHalfWidth to the chest's middle, within the torso's
    /// depth, swings its arm out about the shoulder until it clears. A left hand on a two-handed
    /// grip stays on it. The data's pose is left as it is; the result is a copy.
    /// </summary>
    ErPose ArmsOut(ErPose shown)
    {
        _armOut = _leftOut = 0f;
        if (_chestBone < 0) return shown;
        _armsOut ??= new ErPose(shown.Rot.Length);
        _armsOut.CopyFrom(shown);
        Vector3 chest = shown.Pos[_chestBone];
        Quaternion turn = shown.Rot[_chestBone] * Quaternion.Inverse(Clips.Rest.Rot[_chestBone]);
        Vector3 across = turn * Vector3.right, ahead = turn * Vector3.forward;
        for (int side = 0; side < 2; side++)
        {
            int[] arm = _arms[side];
            if (arm == null) continue;
            // The right arm is on +x.
            float sign = side == 0 ? 1f : -1f;
            Vector3 shoulder = shown.Pos[arm[0]], elbow = shown.Pos[arm[1]] - chest;
            float push = Mathf.Abs(Vector3.Dot(elbow, ahead)) < TorsoHalfDepth ? Mathf.Max(0f, TorsoHalfWidth - sign * Vector3.Dot(elbow, across)) : 0f;
            if (side == 1) _leftOut = push *= 1f - _grip;
            _armOut = Mathf.Max(_armOut, push);
            if (push <= 0f) continue;
            float upper = Mathf.Max(Vector3.Distance(shoulder, shown.Pos[arm[1]]), 0.01f);
            Quaternion r = Quaternion.AngleAxis(sign * Mathf.Atan2(push, upper) * Mathf.Rad2Deg, ahead);
            foreach (int b in arm)
            {
                _armsOut.Rot[b] = r * shown.Rot[b];
                _armsOut.Pos[b] = shoulder + r * (shown.Pos[b] - shoulder);
            }
        }
        ArmPeak = Mathf.Max(ArmPeak, _armOut);
        return _armsOut;
    }

    /// <summary>
    /// A step up or down that the body takes in one tick, steeper than its travel, leaves the hips
    /// where they were (_rootY) to catch up over StepEase.
    /// </summary>
    void StepHips(Sim.Player p, float dt)
    {
        Vector3 at = transform.position;
        float rise = at.y - _rootAt.y;
        float travel = new Vector2(at.x - _rootAt.x, at.z - _rootAt.z).magnitude;
        if (!p.Airborne() && Mathf.Abs(rise) > 0.05f + 1.2f * travel && Mathf.Abs(rise) < 0.7f)
        {
            _rootY = Mathf.Clamp(_rootY - rise, -0.7f, 0.7f);
            _stepEase = Mathf.Abs(_rootY) / StepEase;
        }
        _rootY = Mathf.MoveTowards(_rootY, 0f, _stepEase * dt);
        _rootAt = at;
    }
}
