/*
 * Holds one rotation and one position per bone, sized at construction; CopyFrom copies this pose's
 * length from another pose, which must be at least as long.
 */
using UnityEngine;

namespace Lanvevex.Anim
{
    public class ErPose
    {
        public readonly Quaternion[] Rot;
        public readonly Vector3[] Pos;

        public ErPose(int bones)
        {
            Rot = new Quaternion[bones];
            Pos = new Vector3[bones];
        }

        public void CopyFrom(ErPose o)
        {
            System.Array.Copy(o.Rot, Rot, Rot.Length);
            System.Array.Copy(o.Pos, Pos, Pos.Length);
        }
    }
}
