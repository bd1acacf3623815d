/*
 * Spawns a flat glowing ring at a point and, if asked, particle motes and a dark pool, all timed
 * by Time.time and destroyed when their life ends. Make builds the GameObject, mesh, unlit
 * material and point light. It starts them at zero scale and zero light so nothing shows before
 * the delay. Update then scales and fades the ring, and at the end destroys it and its material.
 * The ring and disc meshes are built once and cached in static fields that every ring shares, so
 * no single ring may edit or destroy them.
 */
using System.Collections.Generic;
using UnityEngine;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Physics = UnityEngine.Physics;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Mathf = UnityEngine.Mathf;
using ParticleSystem = UnityEngine.ParticleSystem;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;

namespace Lanvevex
{
    // A ring of light on the ground around a point: it expands quickly, then fades out.
    public class GroundRing : MonoBehaviour
    {
        public static void Make(Vector3 at, float radius, Color color, float delay, float life, bool inward, bool motes = false, Vector3? facing = null)
        {
            var go = new GameObject("LanvevexGroundRing");
            // Without a facing, the ring is lifted 0.06 above the point so it sits just over flat
            // ground. With a facing, it is turned so its up axis points along that direction, and
            // it sits exactly on the point.
            go.transform.position = at + (facing == null ? Vector3.up * 0.06f : Vector3.zero);
            if (facing != null) go.transform.rotation = Quaternion.FromToRotation(Vector3.up, (Vector3)facing);
            var r = go.AddComponent<GroundRing>();
            r._start = Time.time + delay;
            r._radius = radius;
            r._life = life;
            r._inward = inward;
            r._color = color;
            go.AddComponent<MeshFilter>().sharedMesh = RingMesh();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = r._mat = SkillFx.Unlit(color, false);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r._light = new GameObject("Light").AddComponent<Light>();
            r._light.transform.SetParent(go.transform, false);
            r._light.transform.localPosition = Vector3.up * 0.5f;       // So the ground inside the ring lights up.
            r._light.type = LightType.Point;
            // Dividing by the largest channel gives the light full brightness in the ring's hue,
            // e.g. (0.5, 0.25, 0) becomes (1, 0.5, 0). The 0.01 floor avoids dividing by zero for
            // a black colour.
            r._light.color = new Color(color.r, color.g, color.b) / Mathf.Max(color.r, color.g, color.b, 0.01f);
            r._light.range = radius * 1.4f;
            // Dark until Update lights it once the delay has passed.
            r._light.intensity = 0f;
            // Zero scale hides the mesh until the first Update after the delay.
            go.transform.localScale = Vector3.zero;
            if (motes) Motes(at, radius, color, delay, life, inward);
        }

        private float _start, _radius, _life;
        private bool _inward;
        private Material _mat;
        private Color _color;
        private Light _light;

        /// <summary>
        /// Built by RingMesh and DiscMesh on first use and reused afterwards.
        /// </summary>
        private static Mesh _ring, _disc;

        // Motes riding the ring; an inward ring also leaves a dark pool that fades in and out.
        private static void Motes(Vector3 at, float radius, Color color, float delay, float life, bool inward)
        {
            var go = new GameObject("LanvevexGroundRingMotes");
            go.transform.position = at + Vector3.up * 0.15f;
            var p = SkillFx.Particles(go.transform, "Motes",
                new Color(color.r * 1.3f, color.g * 1.3f, color.b * 1.3f, 1f), 0.22f, inward ? life * 0.55f : 1.1f, 0f);
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.duration = 1f;
            main.startDelay = delay;
            // Negative speed sends inward motes toward the centre, fast enough to cross about the
            // radius within their lifetime of life * 0.55. For example, radius 2 and life 1.1 give
            // a lifetime of 0.605 s and inward speeds of about 2.3 to 3.3 units/s.
            main.startSpeed = inward
                ? new ParticleSystem.MinMaxCurve(-radius / (life * 0.55f) * 0.7f, -radius / (life * 0.55f))
                : new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.gravityModifier = inward ? -0.03f : -0.15f;
            var shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = inward ? 0.1f : 0.25f;
            // The Circle shape lies in its local XY plane, so tilting it 90 degrees on X lays the
            // emitter flat on the ground.
            shape.rotation = new Vector3(90f, 0f, 0f);
            // A single burst of radius * 28 motes, truncated to short; e.g. 56 for radius 2.
            p.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(radius * 28f)) });
            var fade = p.sizeOverLifetime;
            fade.enabled = true;
            fade.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            p.Play();
            // The motes are kept alive 2 s past the ring's end so the last ones can finish before
            // the object goes.
            Destroy(go, delay + life + 2f);

            if (inward)
            {
                var pool = new GameObject("LanvevexGravityPool")
                {
                    transform = { position = at + Vector3.up * 0.05f, localScale = new Vector3(radius, 1f, radius) },
                };
                pool.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
                var mr = pool.AddComponent<MeshRenderer>();
                mr.sharedMaterial = SkillFx.Unlit(new Color(0.12f, 0.02f, 0.22f, 0.5f), false);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Fade takes the material's 0.5 alpha as its peak and keeps it hidden until the
                // delay passes.
                pool.AddComponent<Fade>().Begin(delay, life, mr.sharedMaterial);
            }
        }

        // A flat disc, opaque at the centre and fainter towards the edge.
        private static Mesh DiscMesh()
        {
            if (_disc != null) return _disc;
            var v = new List<Vector3> { Vector3.zero };
            var c = new List<Color> { Color.white };
            var tri = new List<int>();
            const int n = 48;
            // There are n + 1 rim vertices so the last one lands on the first and closes the fan;
            // with the centre that makes 50 vertices.
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                v.Add(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                c.Add(new Color(1f, 1f, 1f, 0.25f));
                if (i > 0) tri.AddRange(new[] { 0, i + 1, i });
            }
            _disc = new Mesh { name = "LanvevexDisc" };
            _disc.SetVertices(v);
            _disc.SetColors(c);
            _disc.SetTriangles(tri, 0);
            _disc.RecalculateBounds();
            return _disc;
        }

        // A flat ring: nearly clear inside 88% of the radius, then brightening to full at the rim.
        private static Mesh RingMesh()
        {
            if (_ring != null) return _ring;
            var v = new List<Vector3> { Vector3.zero };
            var c = new List<Color> { new Color(1f, 1f, 1f, 0.04f) };
            var tri = new List<int>();
            const int n = 64;
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * 0.88f); c.Add(new Color(1f, 1f, 1f, 0.08f));
                v.Add(dir);          c.Add(new Color(1f, 1f, 1f, 1f));
                if (i > 0)
                {
                    // Vertex 0 is the centre, and each step adds an inner vertex (odd index) and
                    // an outer one (even). So j is this step's inner vertex, j - 2 and j - 1 are
                    // the previous inner and outer, and j + 1 is this step's outer. For i = 1 this
                    // gives band triangles (1,3,2) and (2,3,4) and centre triangle (0,3,1).
                    int j = 1 + i * 2;
                    tri.AddRange(new[] { j - 2, j, j - 1, j - 1, j, j + 1 });
                    tri.AddRange(new[] { 0, j, j - 2 });
                }
            }
            _ring = new Mesh { name = "LanvevexGroundRing" };
            _ring.SetVertices(v);
            _ring.SetColors(c);
            _ring.SetTriangles(tri, 0);
            _ring.RecalculateBounds();
            return _ring;
        }

        private void Update()
        {
            float age = Time.time - _start;
            // Before the delay nothing changes, so the ring stays at zero scale and its light
            // stays dark.
            if (age < 0f) return;
            if (age > _life)
            {
                Destroy(gameObject);
                Destroy(_mat);
                return;
            }
            // The ring reaches full size within the first 20% of its life, and the square root
            // makes it fast at first. An inward ring then shrinks linearly from 35% of life down
            // to a quarter of the radius at the end. With life 1, the size is 0.5 * radius at age
            // 0.05, full at 0.2, and 0.25 * radius at 1.
            float burst = Mathf.Clamp01(age / (_life * 0.2f));
            float expand = _radius * Mathf.Sqrt(burst) * (_inward && age > _life * 0.35f ? Mathf.Lerp(1f, 0.25f, (age - _life * 0.35f) / (_life * 0.65f)) : 1f);
            transform.localScale = new Vector3(expand, 1f, expand);
            // Alpha and light stay full for the first half of life, then fall linearly to zero at
            // the end; e.g. life 1 and age 0.75 give 0.5.
            float a = Mathf.Clamp01((_life - age) / (_life * 0.5f));
            _mat.color = new Color(_color.r, _color.g, _color.b, _color.a * a);
            _light.intensity = 1.2f * a;
        }

        // Fades a material's alpha in and then out over the ring's life (used by Motes' gravity pool).
        private sealed class Fade : MonoBehaviour
        {
            private float _start, _life, _alpha;
            private Material _mat;

            public void Begin(float delay, float life, Material mat)
            {
                _start = Time.time + delay;
                _life = life;
                _mat = mat;
                _alpha = mat.color.a;
                var col = mat.color;
                mat.color = new Color(col.r, col.g, col.b, 0f);
            }

            private void Update()
            {
                float age = Time.time - _start;
                if (age > _life) { Destroy(gameObject); Destroy(_mat); return; }
                // The alpha is the product of a fade-in over 0.15 s after the delay and a fade-out
                // over the last 40% of life. Before the delay it stays 0.
                float a = age < 0f ? 0f : Mathf.Min(age / 0.15f, 1f) * Mathf.Clamp01((_life - age) / (_life * 0.4f));
                var col = _mat.color;
                _mat.color = new Color(col.r, col.g, col.b, _alpha * a);
            }
        }
    }
}
