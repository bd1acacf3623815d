/*
 * Plain data holders: Incoming describes a hit taken, and ActiveHit describes an attack with two
 * sweep point arrays.
 */
namespace Lanvevex.Sim {
public class Incoming {
    public float Damage;
    public float Stamina;
    public Vec3  From;
    public bool  Low;
    public HurtLevel Level;
}

public class ActiveHit {
    public float Attack, Mv, GuardDamage;
    public float Stop;
    public float Radius;
    /// <summary>
    /// Each ActiveHit allocates both sweep arrays with Player.SWEEP_STEPS entries.
    /// </summary>
    public Vec3[] SweepA = new Vec3[Player.SWEEP_STEPS];
    public Vec3[] SweepB = new Vec3[Player.SWEEP_STEPS];
}
}
