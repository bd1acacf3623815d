using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanvevex.Anim
{
    /// <summary>
    /// Maps the data's skeleton onto the game body's bones. A body bone first swings from its bind
    /// to point the way its data bone points at rest, then turns as the data bone turns away from
    /// its rest. The hips travel as the pelvis does, scaled to the body's height. Everything is in
    /// the root's space (x right, y up, z forward), the space the data's poses are in.
    /// </summary>
    public class Retarget
    {
        /// <summary>Thumb to little finger, as the data numbers them 0..4.</summary>
        private static readonly string[] FingerNames = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        /// <summary>The weapon bones' own axis that runs along the blade, hilt to tip.</summary>
        private static readonly Vector3 BladeOnWeapon = Vector3.down;

        public readonly List<Transform> Bones = new List<Transform>();
        public Transform Hips, RightAttach, LeftAttach;
        public string Report;
        /// <summary>How far a foot went below the ground, so the hips were raised (negative or 0).</summary>
        public float LastSink;
        /// <summary>Each foot's height over its rest height in the last pose, left then right, in metres.</summary>
        public float[] FootLift = new float[2];
        /// <summary>The data's hand-to-weapon-bone distance in the last right attach, in metres.</summary>
        public float GripErOff;

        private readonly Transform _root;
        private readonly List<string> _erNames = new List<string>();
        private readonly List<int> _er = new List<int>();
        /// <summary>Per bone, then the right and left attach: data rotation to body rotation.</summary>
        private readonly List<Quaternion> _off = new List<Quaternion>();
        /// <summary>The nearest driven ancestor (or -1), and the turn of what lies between.</summary>
        private readonly int[] _parent;
        private readonly Quaternion[] _between;
        private readonly Quaternion[] _global;
        private readonly Quaternion[] _attachRest = new Quaternion[2];
        private readonly ErPose _rest;
        private readonly int _pelvis, _rootPos, _rHand, _rWeapon, _lWeapon;
        private readonly int[] _feet;
        private readonly Vector3 _hipsRest;
        private readonly float _scale;

        public Retarget(Clips clips, Transform root, SkinnedMeshRenderer body)
        {
            _root = root;
            _rest = clips.Rest;
            // The body's own bones first, then anything else under the root, by name.
            var named = new Dictionary<string, Transform>();
            foreach (Transform t in body.bones) if (t != null && !named.ContainsKey(t.name)) named[t.name] = t;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (!named.ContainsKey(t.name)) named[t.name] = t;
            Hips = named.TryGetValue("Hips", out Transform hips) ? hips : body.rootBone;
            RightAttach = named.TryGetValue("RightHand_Attach", out Transform right) ? right : null;
            LeftAttach = named.TryGetValue("LeftHand_Attach", out Transform left) ? left : null;

            var toward = new List<string>();
            var binds = new List<Matrix4x4>();
            var missing = new List<string>();
            foreach ((string er, string name, string next) in Table())
            {
                int e = clips.Bone(er);
                if (e < 0) continue;
                if (!named.TryGetValue(name, out Transform t)) { missing.Add(name); continue; }
                Bones.Add(t);
                _erNames.Add(er);
                _er.Add(e);
                toward.Add(next);
                binds.Add(Bind(t, body));
            }
            int n = Bones.Count;
            _parent = new int[n + 2];
            _between = new Quaternion[n + 2];
            _global = new Quaternion[n];
            for (int j = 0; j < n + 2; j++)
            {
                Transform t = j < n ? Bones[j] : j == n ? RightAttach : LeftAttach;
                _parent[j] = -1;
                _between[j] = Quaternion.identity;
                if (t == null) continue;
                // Up to the nearest bone driven before this one; the turns in between stay as they are.
                for (Transform a = t.parent; a != null && a != root; a = a.parent)
                {
                    int k = Bones.IndexOf(a);
                    if (k >= 0 && k < Math.Min(j, n)) { _parent[j] = k; break; }
                    _between[j] = a.localRotation * _between[j];
                }
            }
            var swing = new Quaternion[n];
            for (int j = 0; j < n; j++)
            {
                // The swing that points the bind's bone at its next bone the way the data's rest does.
                // A bone with no next one swings with its parent.
                int k = toward[j] != null ? _erNames.IndexOf(toward[j]) : -1;
                Vector3 bodyDir = k >= 0 ? (Vector3)binds[k].GetColumn(3) - (Vector3)binds[j].GetColumn(3) : Vector3.zero;
                Vector3 erDir = k >= 0 ? _rest.Pos[_er[k]] - _rest.Pos[_er[j]] : Vector3.zero;
                swing[j] = bodyDir.sqrMagnitude > 1e-8f && erDir.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(bodyDir, erDir)
                    : _parent[j] >= 0 ? swing[_parent[j]] : Quaternion.identity;
                _off.Add(Quaternion.Inverse(_rest.Rot[_er[j]]) * swing[j] * binds[j].rotation);
            }
            if (RightAttach != null) _attachRest[0] = RightAttach.localRotation;
            if (LeftAttach != null) _attachRest[1] = LeftAttach.localRotation;

            _pelvis = clips.Bone("Pelvis");
            _rootPos = clips.Bone("RootPos");
            _rHand = clips.Bone("R_Hand");
            _rWeapon = clips.Bone("R_Weapon");
            _lWeapon = clips.Bone("L_Weapon");
            _feet = new[] { clips.Bone("L_Foot"), clips.Bone("R_Foot") };
            _hipsRest = Hips != null ? (Vector3)Bind(Hips, body).GetColumn(3) : Vector3.zero;
            // The data's pelvis height against the body's: 1 when either is unknown.
            _scale = _pelvis >= 0 && _rest.Pos[_pelvis].y > 0.01f && _hipsRest.y > 0.01f ? _hipsRest.y / _rest.Pos[_pelvis].y : 1f;
            Report = string.Format("{0} bones, hips {1} at {2:0.00} m (scale {3:0.00}), attach {4}/{5}{6}", n, Hips != null ? Hips.name : "none",
                _hipsRest.y, _scale, RightAttach != null ? "right" : "-", LeftAttach != null ? "left" : "-",
                missing.Count > 0 ? ", body lacks " + string.Join(",", missing) : "");
        }

        /// <summary>
        /// Data bone, body bone, and the data bone it points at, parents first. Fingers are
        /// numbered 0 (thumb) to 4 with joints "", "1", "2" in the data and 1..3 on the body.
        /// </summary>
        private static List<(string, string, string)> Table()
        {
            var t = new List<(string, string, string)>
            {
                ("Pelvis", "Hips", "Spine"), ("Spine", "Spine", "Spine1"), ("Spine1", "Spine1", "Spine2"),
                ("Spine2", "Spine2", "Neck"), ("Neck", "Neck", "Head"), ("Head", "Head", null),
            };
            foreach ((string er, string body) in new[] { ("L_", "Left"), ("R_", "Right") })
            {
                t.Add((er + "Clavicle", body + "Shoulder", er + "UpperArm"));
                t.Add((er + "UpperArm", body + "Arm", er + "Forearm"));
                t.Add((er + "Forearm", body + "ForeArm", er + "Hand"));
                t.Add((er + "Hand", body + "Hand", er + "Finger2"));
                for (int f = 0; f < 5; f++)
                    for (int j = 0; j < 3; j++)
                        t.Add((er + "Finger" + f + (j == 0 ? "" : j.ToString()), body + "Hand" + FingerNames[f] + (j + 1),
                            j < 2 ? er + "Finger" + f + (j + 1) : null));
                t.Add((er + "Thigh", body + "UpLeg", er + "Calf"));
                t.Add((er + "Calf", body + "Leg", er + "Foot"));
                t.Add((er + "Foot", body + "Foot", er + "Toe0"));
                t.Add((er + "Toe0", body + "ToeBase", null));
            }
            return t;
        }

        /// <summary>A bone the mesh binds stands where its bind puts it; any other where it stands now.</summary>
        private Matrix4x4 Bind(Transform t, SkinnedMeshRenderer body)
        {
            int i = Array.IndexOf(body.bones, t);
            Mesh mesh = body.sharedMesh;
            return i >= 0 && mesh != null && i < mesh.bindposes.Length
                ? _root.worldToLocalMatrix * body.transform.localToWorldMatrix * mesh.bindposes[i].inverse
                : _root.worldToLocalMatrix * t.localToWorldMatrix;
        }

        private Quaternion Parent(int j, Transform t)
        {
            return _parent[j] >= 0 ? _global[_parent[j]] * _between[j] : Quaternion.Inverse(_root.rotation) * t.parent.rotation;
        }

        /// <summary>
        /// One local rotation per entry of Bones, and the hips' position in the root's space. The
        /// hips are raised when a foot would go below the ground.
        /// </summary>
        public void Solve(ErPose er, Quaternion[] local, out Vector3 hips)
        {
            for (int j = 0; j < Bones.Count; j++)
            {
                _global[j] = er.Rot[_er[j]] * _off[j];
                local[j] = Quaternion.Inverse(Parent(j, Bones[j])) * _global[j];
            }
            Vector3 travel = _pelvis >= 0 ? er.Pos[_pelvis] - _rest.Pos[_pelvis] : Vector3.zero;
            // Travel the root bone carries is the sim's to make, not the hips'.
            if (_rootPos >= 0) travel -= er.Pos[_rootPos] - _rest.Pos[_rootPos];
            hips = _hipsRest + travel * _scale;
            LastSink = 0f;
            for (int s = 0; s < 2; s++)
            {
                if (_feet[s] < 0) { FootLift[s] = 0f; continue; }
                FootLift[s] = (er.Pos[_feet[s]].y - _rest.Pos[_feet[s]].y) * _scale;
                LastSink = Mathf.Min(LastSink, er.Pos[_feet[s]].y * _scale);
            }
            hips.y -= LastSink;
        }

        /// <summary>
        /// The right attach's local rotation that turns the fitted blade axis (in the attach's
        /// space) along the data's right weapon bone. Needs Solve on the same pose first.
        /// </summary>
        public Quaternion RightAttachRotation(ErPose er, Vector3 bladeAxis)
        {
            if (_rHand >= 0 && _rWeapon >= 0) GripErOff = (er.Pos[_rWeapon] - er.Pos[_rHand]).magnitude * _scale;
            return Attach(0, RightAttach, er, _rWeapon, bladeAxis, BladeOnWeapon);
        }

        /// <summary>
        /// As RightAttachRotation for the left; weaponAxis is the left weapon bone's own axis the
        /// fitted one follows (the blade's, or a shield's face).
        /// </summary>
        public Quaternion LeftAttachRotation(ErPose er, Vector3 bladeAxis, Vector3 weaponAxis)
        {
            return Attach(1, LeftAttach, er, _lWeapon, bladeAxis, weaponAxis);
        }

        /// <summary>
        /// The least turn from where the hand carries the attach that lines the axis up. Nothing
        /// fitted, or no weapon bone, leaves the attach as the game hangs it.
        /// </summary>
        private Quaternion Attach(int side, Transform attach, ErPose er, int weapon, Vector3 axis, Vector3 onWeapon)
        {
            if (axis == Vector3.zero || weapon < 0) return _attachRest[side];
            Quaternion parent = Parent(Bones.Count + side, attach);
            Quaternion carried = parent * _attachRest[side];
            return Quaternion.Inverse(parent) * Quaternion.FromToRotation(carried * axis, er.Rot[weapon] * onWeapon) * carried;
        }

        /// <summary>Indices into Bones of the upper arm, forearm and hand; side 1 is the left. -1 for one the body lacks.</summary>
        public int[] ArmBones(int side)
        {
            string s = side == 1 ? "L_" : "R_";
            return new[] { _erNames.IndexOf(s + "UpperArm"), _erNames.IndexOf(s + "Forearm"), _erNames.IndexOf(s + "Hand") };
        }
    }
}
