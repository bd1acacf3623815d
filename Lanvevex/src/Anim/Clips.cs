/*
 * Loads a binary animation bank and samples its clips into ErPose objects. Load reads a header,
 * the bone names (building a name-to-index map), a rest pose and the list of bones that carry
 * positions. It then reads each clip frame by frame as quantized rotations plus those positions.
 * Sample interpolates between two neighbouring frames. Get yields null for unknown or zero-frame
 * clips, and Bone yields -1 for unknown names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Lanvevex.Anim
{
    /// <summary>
    /// Rotations are 16-bit components scaled by 32767; positions exist only for the bones in
    /// Clips.Positioned.
    /// </summary>
    public class Clip
    {
        public string Name;
        public float Blend;
        public int Frames;
        internal short[] Rot;   //frame*bones*4 (xyzw)
        internal float[] Pos;   //frame*positioned*3
    }

    public class Clips
    {
        public string[] Bones;
        /// <summary>
        /// Bone indices that have position tracks; Sample writes Pos only for these and leaves
        /// other bones' positions in the target pose untouched.
        /// </summary>
        public int[] Positioned;
        public ErPose Rest;
        private readonly Dictionary<string, Clip> _clips = new Dictionary<string, Clip>();
        private readonly Dictionary<string, int> _index = new Dictionary<string, int>();
        public int Count { get { return _clips.Count; } }

        public Clip Get(string name)
        {
            return name != null && _clips.TryGetValue(name, out Clip c) && c.Frames > 0 ? c : null;
        }

        public int Bone(string name)
        {
            return _index.TryGetValue(name, out int i) ? i : -1;
        }

        public static Clips Load(string path)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                // Throws IOException on a wrong magic or a version other than 2. A repeated bone
                // or clip name keeps the later entry.
                if (magic != "EHAN" || r.ReadUInt32() != 2u) throw new IOException("not an lanvevex_anims_all.bin (version 2)");
                int boneCount = (int)r.ReadUInt32(), clipCount = (int)r.ReadUInt32();
                Clips c = new Clips { Bones = new string[boneCount] };
                for (int i = 0; i < boneCount; i++)
                {
                    // Names carry a one-byte length prefix, so each is at most 255 ASCII bytes.
                    c.Bones[i] = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                    c._index[c.Bones[i]] = i;
                }
                c.Rest = new ErPose(boneCount);
                for (int i = 0; i < boneCount; i++)
                {
                    c.Rest.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    c.Rest.Rot[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                int n = (int)r.ReadUInt32();
                c.Positioned = new int[n];
                for (int i = 0; i < n; i++) c.Positioned[i] = r.ReadUInt16();
                for (int k = 0; k < clipCount; k++)
                {
                    Clip clip = new Clip
                    {
                        Name = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte())),
                        Blend = r.ReadSingle(),
                        Frames = (int)r.ReadUInt32(),
                    };
                    clip.Rot = new short[clip.Frames * boneCount * 4];
                    clip.Pos = new float[clip.Frames * n * 3];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        // 8 bytes per bone is four 16-bit components, copied raw into the short
                        // array at byte offset f*boneCount*8.
                        byte[] rot = r.ReadBytes(boneCount * 8);
                        Buffer.BlockCopy(rot, 0, clip.Rot, f * boneCount * 8, rot.Length);
                        for (int p = 0; p < n * 3; p++) clip.Pos[f * n * 3 + p] = r.ReadSingle();
                    }
                    c._clips[clip.Name] = clip;
                }
                return c;
            }
        }

        public void Sample(Clip clip, float frame, bool looped, ErPose into)
        {
            float span = clip.Frames - 1;
            // Looping wraps into [0, span) and otherwise clamps. E.g. with 31 frames (span 30),
            // frame 45 gives 15 looped and 30 clamped.
            frame = looped && span > 0f ? Mod(frame, span) : Mathf.Clamp(frame, 0f, span);
            // i1 is held at the last frame, so a clamped end or a single-frame clip samples one
            // frame twice.
            int i0 = Mathf.Min((int)Mathf.Floor(frame), clip.Frames - 1), i1 = Mathf.Min(i0 + 1, clip.Frames - 1);
            float t = frame - i0;
            for (int b = 0; b < Bones.Length; b++)
                into.Rot[b] = Quaternion.Slerp(Q(clip.Rot, (i0 * Bones.Length + b) * 4), Q(clip.Rot, (i1 * Bones.Length + b) * 4), t);
            for (int p = 0; p < Positioned.Length; p++)
            {
                int a = (i0 * Positioned.Length + p) * 3, c = (i1 * Positioned.Length + p) * 3;
                into.Pos[Positioned[p]] = Vector3.Lerp(new Vector3(clip.Pos[a], clip.Pos[a + 1], clip.Pos[a + 2]), new Vector3(clip.Pos[c], clip.Pos[c + 1], clip.Pos[c + 2]), t);
            }
        }

        private static Quaternion Q(short[] s, int at)
        {
            // Dequantizes and renormalizes; a zero-length result becomes identity.
            Quaternion q = new Quaternion(s[at] * (1f / 32767f), s[at + 1] * (1f / 32767f), s[at + 2] * (1f / 32767f), s[at + 3] * (1f / 32767f));
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>
        /// Non-negative remainder for positive b, e.g. Mod(-5, 30) = 25.
        /// </summary>
        public static float Mod(float a, float b) { float m = a % b; return m < 0f ? m + b : m; }
    }
}
