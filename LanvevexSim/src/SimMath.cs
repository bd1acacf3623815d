/*
 * Yaw and geometry helpers. DirOf and YawOf convert between a yaw and a flat direction, TurnToward
 * and Approach move a value toward a goal by a bounded step, and SegmentDistance is used for swept
 * blade tests.
 */
namespace Lanvevex.Sim
{
    public static class SimMath
    {
        public static Vec3 DirOf(float yaw) => new Vec3(F.Sin(yaw), 0, F.Cos(yaw));
        public static float YawOf(Vec3 dir) => F.Atan2(dir.X, dir.Z);
        /// <summary>
        /// Shifting by PI before the remainder and back after gives the signed short-way
        /// difference, so TurnToward never turns the long way round.
        /// </summary>
        public static float AngleDiff(float from, float to) =>
            F.RemEuclid(to - from + F.PI, 2 * F.PI) - F.PI;
        public static float TurnToward(float yaw, float goal, float maxStep) =>
            yaw + F.Clamp(AngleDiff(yaw, goal), -maxStep, maxStep);
        public static float Approach(float value, float goal, float maxStep) =>
            value + F.Clamp(goal - value, -maxStep, maxStep);
        /// <summary>Shortest distance between the segments a-b and c-d.</summary>
        public static float SegmentDistance(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            var u = b - a;
            var v = d - c;
            var w = a - c;
            float uu = u.Dot(u), uv = u.Dot(v), vv = v.Dot(v);
            float uw = u.Dot(w), vw = v.Dot(w);
            float denom = uu * vv - uv * uv;
            // Finds s from the closest points of the two infinite lines, then t for that s, then s
            // again for the bounded t, each kept within 0..1. Near-parallel or zero-length
            // segments fall back to 0.
            float s = denom > 1e-8f ? F.Clamp((uv * vw - vv * uw) / denom, 0, 1) : 0;
            float t = vv > 1e-8f ? F.Clamp((uv * s + vw) / vv, 0, 1) : 0;
            if (uu > 1e-8f) s = F.Clamp((uv * t - uw) / uu, 0, 1);
            return (a + u * s).Distance(c + v * t);
        }
    }
}
