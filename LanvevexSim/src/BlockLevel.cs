/*
 * Implements ILevel with a list of axis-aligned boxes. Height takes the highest top covering a
 * point, and Slide moves a position sideways only onto ground no more than a fixed step above its
 * current Y. Arena builds a fixed test layout of ledges, pillars, stairs and a long ramp up to a
 * platform; Flat has no blocks.
 */
using System.Collections.Generic;

namespace Lanvevex.Sim
{
    /// <summary>
    /// Ground made of axis-aligned blocks: the height at a point is the highest block top there.
    /// </summary>
    public class BlockLevel : ILevel
    {
        public readonly List<Block> Blocks = new List<Block>();
        public float Height(float x, float z)
        {
            // Starting at 0 makes bare ground height 0, and no block can report below it. Box
            // edges count as inside.
            float h = 0;
            foreach (var b in Blocks)
                if (x >= b.MinX && x <= b.MaxX && z >= b.MinZ && z <= b.MaxZ) h = F.Max(h, b.Top);
            return h;
        }
        public void Slide(ref Vec3 pos, Vec3 delta)
        {
            // Ground up to 0.35 above the current Y can be stepped onto.
            float stepLimit = pos.Y + 0.35f;
            float x = pos.X + delta.X, z = pos.Z + delta.Z;
            // Tries the full move, then X alone, then Z alone, so a blocked diagonal slides along
            // a wall. If all three are too high the position stays put. Y is never changed here.
            if (Height(x, z) <= stepLimit) { pos.X = x; pos.Z = z; return; }
            if (Height(x, pos.Z) <= stepLimit) { pos.X = x; return; }
            if (Height(pos.X, z) <= stepLimit) pos.Z = z;
        }
        public struct Block { public float MinX, MinZ, MaxX, MaxZ, Top; }
        void Add(float x0, float x1, float z0, float z1, float top) =>
            Blocks.Add(new Block { MinX = x0, MinZ = z0, MaxX = x1, MaxZ = z1, Top = top });
        public static BlockLevel Flat() => new BlockLevel();
        public static BlockLevel Arena()
        {
            var level = new BlockLevel();
            level.Add(-8, -6, 4, 6, 1); level.Add(-11, -8, 4, 6, 1.75f); level.Add(-13, -11, 4, 6, 2.5f);
            level.Add(-14, -13, -4, 8, 2.5f); level.Add(-15, -12, 9.5f, 13.5f, 2.5f); level.Add(9, 10.5f, 0, 1.5f, 1);
            level.Add(10.5f, 12, 0, 1.5f, 2); level.Add(-4, -1, -13.5f, -10.5f, 0.3f); level.Add(-3.5f, -1.5f, -13, -11, 0.6f);
            level.Add(12.5f, 16, -7, -4, 1.5f);
            foreach (float x in new[] { -6f, -2f, 2f, 6f })
                level.Add(x - 0.5f, x + 0.5f, -9, -8, 3.5f);
            // Fifteen strips 0.3 wide, each 0.1 higher than the last, make a stair whose rises
            // stay under the 0.35 step limit.
            for (int i = 0; i < 15; i++)
            {
                float x = 8 + i * 0.3f;
                level.Add(x, x + 0.3f, -7, -4, (i + 1) * 0.1f);
            }
            // Eighty-four strips 0.5 wide, rising 0.25 each, end at x = 50 with top 84 * 0.25 =
            // 21, which is the edge and height of the platform added next.
            for (int i = 0; i < 84; i++)
            {
                float x = 8 + i * 0.5f;
                level.Add(x, x + 0.5f, 10, 13, (i + 1) * 0.25f);
            }
            float platform = 50;
            level.Add(platform, platform + 5, 8, 15, 21);
            return level;
        }
    }
}
