using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanvevex.Anim
{
    /// <summary>
    /// Writes the solved pose onto the drive list: bones first, then the attach points. Each write
    /// blends by Weight from what the game's animation last put there, not from our own last write,
    /// so writing again in the same frame changes nothing.
    /// </summary>
    public class PoseOutput
    {
        private readonly List<Transform> _drive;
        private readonly Transform _hips;
        private readonly int _bones;
        private readonly Quaternion[] _want, _animated, _wrote;
        private Vector3 _hipsWant, _hipsAnimated, _hipsWrote;
        private bool _set, _hipsSeen;
        /// <summary>0 leaves the game's animation alone, 1 shows the pose in full.</summary>
        public float Weight;

        public PoseOutput(List<Transform> drive, Transform hips, SkinnedMeshRenderer body, int boneCount)
        {
            _drive = drive;
            _hips = hips;
            _bones = boneCount;
            _want = new Quaternion[drive.Count];
            _animated = new Quaternion[drive.Count];
            _wrote = new Quaternion[drive.Count];
            // The pose can carry the body outside the bounds the game's animation gave it.
            if (body != null) body.updateWhenOffscreen = true;
        }

        /// <summary>
        /// local holds one rotation per bone; hips is the hips' position in their parent's space.
        /// An attach point named for the left hand takes left, the other right.
        /// </summary>
        public void Set(Quaternion[] local, Vector3 hips, Quaternion right, Quaternion left)
        {
            Array.Copy(local, _want, _bones);
            for (int i = _bones; i < _drive.Count; i++) _want[i] = _drive[i].name.StartsWith("Left") ? left : right;
            _hipsWant = hips;
            _set = true;
        }

        public void Write()
        {
            if (!_set || Weight <= 0f) return;
            for (int i = 0; i < _drive.Count; i++)
            {
                Transform t = _drive[i];
                Quaternion now = t.localRotation;
                // Anything but our own last write came from the game's animation.
                if (Mathf.Abs(Quaternion.Dot(now, _wrote[i])) < 0.999999f) _animated[i] = now;
                t.localRotation = _wrote[i] = Weight >= 1f ? _want[i] : Quaternion.Slerp(_animated[i], _want[i], Weight);
            }
            if (_hips == null) return;
            Vector3 at = _hips.localPosition;
            if (!_hipsSeen || (at - _hipsWrote).sqrMagnitude > 1e-10f) _hipsAnimated = at;
            _hipsSeen = true;
            _hips.localPosition = _hipsWrote = Vector3.Lerp(_hipsAnimated, _hipsWant, Weight);
        }
    }
}
