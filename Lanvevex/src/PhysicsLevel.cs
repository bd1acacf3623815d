namespace Lanvevex;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The world's collision answered by the engine's own physics. Ground is a sphere cast
/// down from above the body; a move goes through where the ground it lands on is in reach.
/// </summary>
public class PhysicsLevel: Lanvevex.Sim.ILevel
{
    public static readonly int GroundMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small",
        "piece", "terrain",
        // a moored boat's deck is 'vehicle'
        "vehicle");

    /// <summary>
    /// Characters count as ground too, except when Ghost narrows the cast to GroundMask.
    /// </summary>
    static readonly int CastMask = GroundMask | LayerMask.GetMask("character", "character_noenv");
    public float CastFrom, Radius = 0.3f;

    // a floor steeper than this slides: cos of 38°
    static readonly float SlideY = Mathf.Cos(0.6632251f);
    public Rigidbody Self;

    public bool NoSlide;

    public bool Ghost;

    public UnityEngine.Vector3 GroundNormal = Vector3.up;

    public Rigidbody GroundBody;

    public Collider GroundCollider;

    public Vector3 GroundPoint;

    public bool OnSteep;

    static readonly Dictionary<Collider, bool> LadderOf = new Dictionary<Collider, bool>();

    // the probe as wide as the body
    const float BodyRadius = 0.49f;

    // how high a ladder lets the body step up at once
    const float LadderStep = 0.7f;

    readonly RaycastHit[] _hits = new RaycastHit[16];

    // the slide lets go this many times faster than it takes hold
    const float SlideFade = 4f;

    // the steepest climb a move keeps, in metres a second
    const float MaxClimb = 3.13f;

    public float Slippage => _slippage;

    // 0…1: how much of the drive the slide has taken over
    float _slippage;

    public float Height(float x, float z) => Ground(out _, out _, x, z);

    float Ground(out Vector3 normal, out Collider collider, float x, float z)
    {
        float level = Cast(out normal, out collider, x, z, Radius);

        // a ladder under the body's wider probe stands above the foot's own ground
        float upper = Cast(out Vector3 un, out Collider uc, x, z, BodyRadius);
        // The wider probe wins only when it stands higher and its collider is a ladder; otherwise
        // the foot's own narrower ground is kept.
        if (upper > level && Ladder(uc))
        {
            (normal, collider) = (un, uc);
            return upper;
        }

        return level;
    }

    // a climb steeper than this is wall: cos of 70°
    static readonly float ClimbY = Mathf.Cos(70f * Mathf.Deg2Rad);

    // one probe's ground; no hit reads as below any world
    float Cast(out Vector3 normal, out Collider collider, float x, float z, float radius)
    {
        Vector3 from = Space.ToUnity(new Lanvevex.Sim.Vec3(x, 0f, z));
        from.y = CastFrom;
        int n =
            Physics.SphereCastNonAlloc(
                from,
                radius,
                Vector3.down,
                _hits,
                80f,
                Ghost ? GroundMask : CastMask,
                QueryTriggerInteraction.Ignore
            );

        int best = -1;
        for (int i = 0; i < n; i++)
        {
            // A hit that starts inside the sphere reports distance 0 and no usable point, so it is
            // passed over.
            if (_hits[i].distance <= 0f)
                continue;
            // The body's own rigidbody is never its ground.
            if (Self && _hits[i].rigidbody == Self)
                continue;
            if (best < 0 || _hits[i].distance < _hits[best].distance)
                best = i;
        }

        if (best >= 0)
        {
            normal = _hits[best].normal;
            collider = _hits[best].collider;
            return _hits[best].point.y;
        }

        normal = Vector3.up;
        collider = null;
        // With no hit, the rise to here is hugely negative, so CanEnter lets any move in.
        return -1000f;
    }

    static bool Ladder(Collider c)
    {
        if (!c)
            return false;
        // Each collider's answer is cached, so its piece name and ledges are read only on the
        // first lookup.
        if (!LadderOf.TryGetValue(c, out bool ladder))
            LadderOf[c] = ladder =
                c.GetComponentInParent<Piece>() is Piece p
                    && (
                        p.name.IndexOf("ladder", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || p.GetComponentInChildren<AutoJumpLedge>(true)
                    );
        return ladder;
    }

    // a narrow probe's rise from here to there, for a body off its feet
    bool NarrowRiseFits(Lanvevex.Sim.Vec3 pos, float x, float z)
    {
        float from = Cast(out _, out _, pos.X, pos.Z, 0.05f);
        float to = Cast(out _, out _, x, z, 0.05f);
        // True only when the narrow ground rises at most 0.35 between the two points and the
        // target is no more than 0.35 above the body.
        return to - from <= 0.35f && to <= pos.Y + 0.35f;
    }

    public void Slide(ref Lanvevex.Sim.Vec3 pos, Lanvevex.Sim.Vec3 delta)
    {
        float ground = Ground(out Vector3 normal, out Collider here, pos.X, pos.Z);
        // Within 5 cm of the ground counts as standing on it.
        bool onFoot = pos.Y - ground <= 0.05f;
        Cast(out Vector3 wide, out _, pos.X, pos.Z, BodyRadius);
        GroundBody = null;
        if (onFoot)
        {
            var body = here ? here.attachedRigidbody : null;
            // Only a moving, non-kinematic body is kept as GroundBody; it is cleared on every call
            // and set only on foot.
            GroundBody = body && !body.isKinematic ? body : null;
            GroundCollider = here;
            GroundNormal = normal;
            GroundPoint = Space.ToUnity(new Lanvevex.Sim.Vec3(pos.X, ground, pos.Z));
            OnSteep = wide.y < SlideY;
            float s = SlopeFactor(wide, delta);
            // The wide probe's factor is used when it slows the move. Otherwise the foot's normal
            // decides, so a narrow dip can still speed a descent.
            delta *= s < 1f ? s : SlopeFactor(normal, delta);

            bool driven = delta.X * delta.X + delta.Z * delta.Z > 1e-8f;
            // Slippage rises by 1/60 a call, full after 60 calls, and falls 4/60 a call, gone
            // after 15. NoSlide drops it to 0 only while the body is driven.
            _slippage =
                NoSlide & driven ? 0f
                : wide.y < SlideY
                    ? Mathf.MoveTowards(_slippage, 1f, 1f / 60f)
                    : Mathf.MoveTowards(_slippage, 0f, SlideFade / 60f);
            if (0 < _slippage)
            {
                // down the fall line of the steep face
                var along = Space.ToSim(Vector3.Cross(wide, Vector3.Cross(wide, Vector3.up)) * (1f / 12f));
                delta.X += (along.X - delta.X) * _slippage;
                delta.Z += (along.Z - delta.Z) * _slippage;
            }
        }

        float nx = pos.X + delta.X;
        float nz = pos.Z + delta.Z;

        if (onFoot)
        {
            var horizontal = Space.DirToUnity(delta);
            horizontal.y = 0f;
            float speed = horizontal.magnitude;
            // Rise per metre of level travel along the ground normal. The normal's y is floored at
            // 0.1 so a near-vertical face doesn't divide by zero.
            float up =
                speed > 1e-5f
                    ? -(normal.x * horizontal.x + normal.z * horizontal.z)
                        / (speed * Mathf.Max(normal.y, .1f))
                    : 0f;
            // Assumes 60 calls a second: a move of 0.05 a call that rises 1 per metre climbs 3
            // m/s.
            float climb = speed * up / (1f / 60f);
            if (MaxClimb < climb)
            {
                // Scales the level move so the climb lands exactly on MaxClimb.
                float keep = MaxClimb / climb;
                nx = pos.X + delta.X * keep;
                nz = pos.Z + delta.Z * keep;
            }
        }

        // the whole move first, then each axis on its own along a wall

        if (CanEnter(pos, nx, nz, onFoot))
        {
            (pos.X, pos.Z) = (nx, nz);
            return;
        }
        // Blocked as a whole, each axis is tried alone, x before z, so the body slides along a
        // wall.
        if (CanEnter(pos, nx, pos.Z, onFoot))
        {
            pos.X = nx;
            return;
        }
        if (CanEnter(pos, pos.X, nz, onFoot))
        {
            pos.Z = nz;
        }
    }

    bool CanEnter(Lanvevex.Sim.Vec3 pos, float x, float z, bool onFoot)
    {
        float rise = Ground(out _, out Collider c, x, z) - pos.Y;
        if (!onFoot)
            return rise <= 0.35f || NarrowRiseFits(pos, x, z);
        // A rise of up to 2 cm always passes.
        if (rise <= 0.02f)
            return true;
        if (Ladder(c))
            return rise <= LadderStep;
        Cast(out Vector3 wide, out _, x, z, BodyRadius);
        // An ordinary step is at most 0.35 high, and the wide ground there must be no steeper than
        // 70°.
        return rise <= 0.35f && wide.y >= ClimbY;
    }

    internal static float SlopeFactor(Vector3 n, Lanvevex.Sim.Vec3 delta)
    {
        var d = Space.DirToUnity(delta);
        d.y = 0f;
        float dd = d.magnitude;
        if (dd < 1e-5f)
            return 1f;
        // along is the rise per unit of level travel, and up is the sine of the slope. At 45°
        // uphill along=1 gives 0.707. At 45° downhill up≈-0.707 gives 1.177, and the most a
        // descent adds is ×1.25.
        float along = -(n.x * d.x + n.z * d.z) / (dd * Mathf.Max(n.y, .1f));
        float up = along / Mathf.Sqrt(1f + along * along);
        return up <= 0f ? 1f - 0.25f * up : 1f / Mathf.Sqrt(1f + along * along);
    }
}
