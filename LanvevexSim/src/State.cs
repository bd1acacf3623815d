namespace Lanvevex.Sim
{
    /// <summary>Ground under a point and horizontal moves over it.</summary>
    public interface ILevel
    {
        float Height(float x, float z);
        void Slide(ref Vec3 pos, Vec3 delta);
    }

    /// <summary>Held is the level; Pressed and Released are edges kept until taken.</summary>
    public struct Button
    {
        public bool Pressed, Held, Released;
    }

    /// <summary>
    /// The running action. F is its frame at 30 per second; bit h of Landed means hit h connected,
    /// bit h of Paid means its stamina was charged.
    /// </summary>
    public struct Act
    {
        public ActionId Id;
        public float F;
        public uint Landed;
        public uint Paid;
        public bool NewStrike;
    }

    /// <summary>A jump attack in progress, running beside State.</summary>
    public struct AirAttack
    {
        public bool Heavy;
        public bool Paired;
        public Moveset Moveset;
        public AirAttackDef Def;
        public float F;
        public bool HitDone;
        public bool Resumed;
    }

    /// <summary>A grip or weapon swap in progress; its grip and weapons apply once F reaches Apply.</summary>
    public struct Swap
    {
        public SwapKind Kind;
        public float F;
        public Grip Grip;
        public int Weapon;
        public int Left;
        public bool Applied;
    }
}
