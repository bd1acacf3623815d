// Stand-in for Unity's engine (UnityEngine): colliders, rigidbodies and a plain physics (casts, overlaps, a simple step). Plain; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's enum also has Collide, which makes a query hit triggers whatever the global setting
    /// is; this stub has only these two values.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                var s = Shape();
                if (s.box)
                {
                    var b = new Bounds(s.c, Vector3.zero);
                    for (int i = 0; i < 8; i++)
                        b.Encapsulate(s.c + s.rot * new Vector3((i & 1) != 0 ? s.half.x : -s.half.x, (i & 2) != 0 ? s.half.y : -s.half.y, (i & 4) != 0 ? s.half.z : -s.half.z));
                    return b;
                }
                var lo = new Vector3(Mathf.Min(s.a.x, s.b.x), Mathf.Min(s.a.y, s.b.y), Mathf.Min(s.a.z, s.b.z)) - Vector3.one * s.r;
                var hi = new Vector3(Mathf.Max(s.a.x, s.b.x), Mathf.Max(s.a.y, s.b.y), Mathf.Max(s.a.z, s.b.z)) + Vector3.one * s.r;
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            var s = Shape();
            if (s.box) return s.Closest(p);
            var q = Geo.OnSegment(p, s.a, s.b);
            var d = p - q;
            return d.magnitude <= s.r ? p : q + d.normalized * s.r;
        }
        internal virtual Geo.Shape Shape() => Geo.Shape.Capsule(transform.position, transform.position, 0f);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Geo.Shape Shape() => Geo.Shape.Box(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Geo.Shape Shape()
        {
            var t = transform;
            var s = t.lossyScale;
            var c = t.TransformPoint(center);
            return Geo.Shape.Capsule(c, c, radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Geo.Shape Shape()
        {
            var t = transform;
            var s = t.lossyScale;
            float sa = Mathf.Abs(s[direction]), sr = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * sr, half = Mathf.Max(height * sa * 0.5f - r, 0f);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            axis = t.rotation * axis;
            var c = t.TransformPoint(center);
            return Geo.Shape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    // A mesh collider counts as the box of its mesh's bounds.
    public class MeshCollider : Collider
    {
        /// <summary>
        /// The convex flag is stored but never read, so convex and non-convex meshes both collide
        /// as the box of the mesh bounds. In Unity, a non-convex mesh collides by its triangles.
        /// </summary>
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Geo.Shape Shape()
        {
            var b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            return Geo.Shape.Box(transform, b.center, b.size);
        }
    }

    /// <summary>
    /// Empty here: it has none of Unity's joint settings, and Simulate never reads it, so it ties
    /// no bodies together.
    /// </summary>
    public class Joint : Component { }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public float linearDamping { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public LayerMask excludeLayers { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The point is ignored and the linear velocity is returned as it is. Unity also adds the
        /// velocity from the body's spin about its centre of mass at that point, and this stub has
        /// no angular velocity at all.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 p) => linearVelocity;
    }

    public struct RaycastHit
    {
        internal Collider m_collider;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider => m_collider;
        public Rigidbody rigidbody => m_collider != null ? m_collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        const int AllLayers = -1;
        static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        /// <summary>
        /// Only this assembly can set gravity here, whereas Unity's Physics.gravity has a public
        /// setter.
        /// </summary>
        public static Vector3 gravity { get; internal set; } = new Vector3(0f, -9.81f, 0f);

        internal static void Added(Component c)
        {
            if (c is Collider k) s_colliders.Add(k);
            else if (c is Rigidbody b) s_bodies.Add(b);
        }
        internal static void Compact()
        {
            s_colliders.RemoveAll(c => c.m_destroyed);
            s_bodies.RemoveAll(b => b.m_destroyed);
        }

        /// <summary>
        /// UseGlobal always counts triggers here. That matches Unity only while its
        /// queriesHitTriggers setting keeps its default of true.
        /// </summary>
        static bool Usable(Collider c, int mask, QueryTriggerInteraction q) =>
            !c.m_destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        // Transforms are read live, so there is nothing to sync.
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m, int l) => Raycast(o, d, out h, m, l, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q) => Cast(o, 0f, d, out h, m, l, q);
        public static bool Linecast(Vector3 a, Vector3 b, int l, QueryTriggerInteraction q) => Linecast(a, b, out _, l, q);
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit h, int l, QueryTriggerInteraction q) => Cast(a, 0f, b - a, out h, (b - a).magnitude, l, q);

        static bool Cast(Vector3 o, float r, Vector3 d, out RaycastHit h, float m, int l, QueryTriggerInteraction q)
        {
            h = default;
            float dl = d.magnitude;
            if (dl < 1e-9f) return false;
            d /= dl;
            bool any = false;
            foreach (var c in s_colliders.ToArray())
            {
                if (!Usable(c, l, q)) continue;
                var s = c.Shape();
                if (s.Overlaps(Geo.Shape.Capsule(o, o, r))) continue;
                if (s.Cast(o, d, r, out float t, out Vector3 p, out Vector3 n) && t <= m && (!any || t < h.distance))
                {
                    h = new RaycastHit { m_collider = c, point = p, normal = n, distance = t };
                    any = true;
                }
            }
            return any;
        }

        public static int SphereCastNonAlloc(Vector3 o, float r, Vector3 d, RaycastHit[] res, float m, int l, QueryTriggerInteraction q)
        {
            int n = 0;
            d = d.normalized;
            if (d.sqrMagnitude < 0.5f) return 0;
            var start = Geo.Shape.Capsule(o, o, r);
            foreach (var c in s_colliders.ToArray())
            {
                if (n >= res.Length) break;
                if (!Usable(c, l, q)) continue;
                var s = c.Shape();
                if (s.Overlaps(start)) res[n++] = new RaycastHit { m_collider = c, normal = -d };
                else if (s.Cast(o, d, r, out float t, out Vector3 p, out Vector3 nn) && t <= m)
                    res[n++] = new RaycastHit { m_collider = c, point = p, normal = nn, distance = t };
            }
            return n;
        }

        static int Overlap(Geo.Shape s, Collider[] res, int l, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (var c in s_colliders.ToArray())
            {
                if (res != null && n >= res.Length) break;
                if (!Usable(c, l, q) || !c.Shape().Overlaps(s)) continue;
                if (res != null) res[n] = c;
                n++;
            }
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 p, float r)
        {
            var l = new List<Collider>();
            var s = Geo.Shape.Capsule(p, p, r);
            foreach (var c in s_colliders.ToArray())
                if (Usable(c, AllLayers, QueryTriggerInteraction.UseGlobal) && c.Shape().Overlaps(s)) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] res, int l) => OverlapSphereNonAlloc(p, r, res, l, QueryTriggerInteraction.UseGlobal);
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] res, int l, QueryTriggerInteraction q) => Overlap(Geo.Shape.Capsule(p, p, r), res, l, q);
        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float r, Collider[] res, int l, QueryTriggerInteraction q) => Overlap(Geo.Shape.Capsule(a, b, r), res, l, q);
        public static int OverlapBoxNonAlloc(Vector3 c, Vector3 h, Collider[] res, Quaternion o, int l, QueryTriggerInteraction q) =>
            Overlap(new Geo.Shape { box = true, c = c, rot = o, half = h }, res, l, q);
        public static bool CheckSphere(Vector3 p, float r, int l, QueryTriggerInteraction q) => Overlap(Geo.Shape.Capsule(p, p, r), null, l, q) > 0;
        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int l, QueryTriggerInteraction q) => Overlap(Geo.Shape.Capsule(a, b, r), null, l, q) > 0;

        // One step: each non-kinematic body moves by its velocity (and gravity), then is pushed out of the static colliders
        // (no body, or a kinematic one) it sinks into, along the contact normal, losing the velocity into them.
        internal static void Simulate(float dt)
        {
            // Mass, material friction and rotation play no part in this step, and dynamic bodies
            // pass through one another. Unity's physics uses all of these.
            foreach (var b in s_bodies.ToArray())
            {
                if (b.m_destroyed || b.isKinematic || !b.gameObject.activeInHierarchy) continue;
                var v = b.linearVelocity;
                if (b.useGravity) v += gravity * dt;
                if (b.linearDamping > 0f) v *= 1f / (1f + b.linearDamping * dt);
                b.transform.position += v * dt;
                var own = new List<Collider>();
                foreach (var c in s_colliders)
                    if (!c.m_destroyed && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy && c.attachedRigidbody == b) own.Add(c);
                for (int it = 0; it < 4; it++)
                {
                    bool moved = false;
                    foreach (var o in s_colliders.ToArray())
                    {
                        if (o.isTrigger || !Usable(o, ~b.excludeLayers.m_mask, QueryTriggerInteraction.Ignore)) continue;
                        var ob = o.attachedRigidbody;
                        if (ob == b || (ob != null && !ob.isKinematic)) continue;
                        var os = o.Shape();
                        foreach (var c in own)
                        {
                            if (!os.Penetration(c.Shape(), out Vector3 n, out float depth)) continue;
                            b.transform.position += n * depth;
                            float into = Vector3.Dot(v, n);
                            if (into < 0f) v -= n * into;
                            moved = true;
                        }
                    }
                    if (!moved) break;
                }
                b.linearVelocity = v;
            }
        }
    }

    // Plain geometry for the stand-in physics: a shape is an oriented box or a capsule (a sphere is a capsule with a == b).
    internal static class Geo
    {
        internal struct Shape
        {
            public bool box;
            public Vector3 c, half, a, b;
            public Quaternion rot;
            public float r;

            public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, rot = Quaternion.identity };
            public static Shape Box(Transform t, Vector3 center, Vector3 size)
            {
                var s = Vector3.Scale(size, t.lossyScale) * 0.5f;
                return new Shape { box = true, c = t.TransformPoint(center), rot = t.rotation, half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) };
            }

            Vector3 Local(Vector3 p) => Quaternion.Inverse(rot) * (p - c);
            public Vector3 Closest(Vector3 p)
            {
                var l = Local(p);
                l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                return c + rot * l;
            }
            float Dist(Vector3 p) => (p - Closest(p)).magnitude;

            // The point of segment a-b nearest this box (distance from a convex set is convex along the segment).
            Vector3 NearestOnSegment(Vector3 sa, Vector3 sb)
            {
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Dist(sa + (sb - sa) * m1) <= Dist(sa + (sb - sa) * m2)) hi = m2; else lo = m1;
                }
                return sa + (sb - sa) * ((lo + hi) * 0.5f);
            }

            public bool Overlaps(Shape o)
            {
                if (box && o.box) return BoxBox(this, o, out _, out _);
                if (box || o.box)
                {
                    var bx = box ? this : o;
                    var cp = box ? o : this;
                    var p = bx.NearestOnSegment(cp.a, cp.b);
                    return bx.Dist(p) <= cp.r;
                }
                SegSeg(a, b, o.a, o.b, out var p1, out var p2);
                return (p1 - p2).magnitude <= r + o.r;
            }

            // How far o must move along n (pointing out of this shape) to stop overlapping it.
            public bool Penetration(Shape o, out Vector3 n, out float depth)
            {
                n = Vector3.up;
                depth = 0f;
                if (box && o.box) return BoxBox(this, o, out n, out depth) && depth > 1e-5f;
                if (!box && o.box)
                {
                    bool hit = o.Penetration(this, out n, out depth);
                    n = -n;
                    return hit;
                }
                if (box)
                {
                    var p = NearestOnSegment(o.a, o.b);
                    var q = Closest(p);
                    float d = (p - q).magnitude;
                    if (d > 1e-5f)
                    {
                        if (d >= o.r) return false;
                        n = (p - q) / d;
                        depth = o.r - d;
                        return true;
                    }
                    // the core is inside: leave by the box face that needs the least travel
                    float best = float.MaxValue;
                    for (int i = 0; i < 3; i++)
                    {
                        var ax = Vector3.zero;
                        ax[i] = 1f;
                        ax = rot * ax;
                        float cc = Vector3.Dot(c, ax), pa = Vector3.Dot(o.a, ax), pb = Vector3.Dot(o.b, ax);
                        float up = cc + half[i] - Mathf.Min(pa, pb) + o.r, down = Mathf.Max(pa, pb) + o.r - (cc - half[i]);
                        if (up < best) { best = up; n = ax; }
                        if (down < best) { best = down; n = -ax; }
                    }
                    depth = best;
                    return true;
                }
                SegSeg(a, b, o.a, o.b, out var s1, out var s2);
                var dv = s2 - s1;
                float dist = dv.magnitude;
                if (dist >= r + o.r) return false;
                n = dist > 1e-6f ? dv / dist : Vector3.up;
                depth = r + o.r - dist;
                return true;
            }

            // A ray (or a sphere of radius sr swept along it) from o in unit direction d.
            public bool Cast(Vector3 o, Vector3 d, float sr, out float t, out Vector3 p, out Vector3 n)
            {
                p = n = Vector3.zero;
                if (box)
                {
                    Vector3 lo = Local(o), ld = Quaternion.Inverse(rot) * d, h = half + Vector3.one * sr;
                    float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                    int axis = -1;
                    for (int i = 0; i < 3; i++)
                    {
                        if (Mathf.Abs(ld[i]) < 1e-9f)
                        {
                            if (Mathf.Abs(lo[i]) > h[i]) { t = 0f; return false; }
                            continue;
                        }
                        float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                        if (t1 > t2) (t1, t2) = (t2, t1);
                        if (t1 > tmin) { tmin = t1; axis = i; }
                        if (t2 < tmax) tmax = t2;
                    }
                    t = tmin;
                    if (axis < 0 || tmin > tmax || tmin < 0f) return false;
                    var ln = Vector3.zero;
                    ln[axis] = ld[axis] > 0f ? -1f : 1f;
                    var centre = o + d * t;
                    p = Closest(centre);
                    n = sr > 0f && (centre - p).sqrMagnitude > 1e-10f ? (centre - p).normalized : rot * ln;
                    return true;
                }
                float R = r + sr;
                t = float.PositiveInfinity;
                if (Sphere(o, d, a, R, out float ts)) t = ts;
                if (Sphere(o, d, b, R, out ts) && ts < t) t = ts;
                var ba = b - a;
                float bb = Vector3.Dot(ba, ba);
                if (bb > 1e-10f)
                {
                    var oa = o - a;
                    float bd = Vector3.Dot(ba, d), bo = Vector3.Dot(ba, oa);
                    float qa = bb - bd * bd, qb = bb * Vector3.Dot(d, oa) - bo * bd, qc = bb * Vector3.Dot(oa, oa) - bo * bo - R * R * bb;
                    float disc = qb * qb - qa * qc;
                    if (qa > 1e-10f && disc >= 0f)
                    {
                        float tc = (-qb - Mathf.Sqrt(disc)) / qa, y = bo + tc * bd;
                        if (tc >= 0f && y > 0f && y < bb && tc < t) t = tc;
                    }
                }
                if (float.IsPositiveInfinity(t)) return false;
                var at = o + d * t;
                var axisPt = OnSegment(at, a, b);
                n = (at - axisPt).normalized;
                p = axisPt + n * r;
                return true;
            }
        }

        static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, h = b * b - cc;
            t = h >= 0f ? -b - Mathf.Sqrt(h) : -1f;
            return h >= 0f && t >= 0f;
        }

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // Closest points of segments p1-q1 and p2-q2.
        static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, rr = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, rr), s, t;
            if (a <= 1e-10f && e <= 1e-10f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-10f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, rr);
                if (e <= 1e-10f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-10f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        // Separating axes of two oriented boxes; n is the least-overlap axis, pointing from a to b.
        static bool BoxBox(Shape a, Shape b, out Vector3 n, out float depth)
        {
            n = Vector3.up;
            depth = float.MaxValue;
            var ax = new Vector3[15];
            for (int i = 0; i < 3; i++)
            {
                var e = Vector3.zero;
                e[i] = 1f;
                ax[i] = a.rot * e;
                ax[3 + i] = b.rot * e;
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) ax[6 + i * 3 + j] = Vector3.Cross(ax[i], ax[3 + j]);
            var dc = b.c - a.c;
            foreach (var raw in ax)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                var u = raw.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += a.half[i] * Mathf.Abs(Vector3.Dot(ax[i], u));
                    rb += b.half[i] * Mathf.Abs(Vector3.Dot(ax[3 + i], u));
                }
                float dist = Vector3.Dot(dc, u), o = ra + rb - Mathf.Abs(dist);
                if (o < 0f) return false;
                if (o < depth) { depth = o; n = dist < 0f ? -u : u; }
            }
            return true;
        }
    }
}
