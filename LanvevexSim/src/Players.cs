/*
 * Defines the per-frame player input and the airborne state. Input turns the stick and the camera
 * yaw into a world direction, and Air records the jump velocity and whether the body counts as
 * falling.
 */
using System;

namespace Lanvevex.Sim
{
    public struct Input
    {
        public Vec2 Mv;
        public float CamYaw;
        public Button Dodge, Jump, Light, Heavy, Guard, Skill;
        public bool Crouch;
        public bool Lock;
        public bool Walk;
        public bool TwoHandRight, TwoHandLeft, NextWeapon, NextLeft;
        public float Tilt() => F.Min(Mv.Length(), 1f);
        /// <summary>Wished direction from stick and camera.</summary>
        public bool Wish(out Vec3 dir)
        {
            dir = Vec3.Zero;
            if (Mv.Length() < 0.1f) return false;
            var forward = SimMath.DirOf(CamYaw);
            var right = new Vec3(-forward.Z, 0, forward.X);
            dir = (forward * Mv.Y + right * Mv.X).Normalize();
            return true;
        }
    }

    public struct Air
    {
        public Vec3 Vel;
        public bool Jumped;
        public float F;
        public bool Thrown;
        public float Gravity;
        /// <summary>
        /// With no jump started, the body counts as falling at once.
        /// </summary>
        public bool Falling => !Jumped || F >= 3f;
    }
}
