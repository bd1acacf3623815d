using System;
using System.Collections.Generic;
using UnityEngine;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace Lanvevex
{
    // A short-lived ribbon trailing behind a moving object: each added pair of edge points fades by age
    // and drops off once it is older than Life. DieAfter removes the whole ribbon.
    public class Ribbon : MonoBehaviour
    {
        public float Life = 0.25f;             // How long a pair of edge points tapers out.
        public float Alpha = 0.55f;
        // When set, both edges share the same alpha; otherwise the first edge of each pair is clear.
        public bool Even;

        /// <summary>
        /// Each entry is one cross-section of the ribbon (two edge points) plus the time it was
        /// added.
        /// </summary>
        private readonly List<(Vector3 a, Vector3 b, float t)> _points = new List<(Vector3, Vector3, float)>();
        private Mesh _mesh;
        private Material _mat;
        /// <summary>
        /// MaxValue keeps the ribbon alive until DieAfter is called.
        /// </summary>
        private float _dieAt = float.MaxValue;
        public bool Emit;

        private void Awake()
        {
            _mesh = new Mesh { name = "LanvevexRibbon" };
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var r = gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat = SkillFx.Unlit(new Color(1.6f, 1.7f, 1.9f, 1f), false);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public bool Add(Vector3 a, Vector3 b)
        {
            _points.Add((a, b, Time.time));
            return true;
        }

        public void DieAfter(float seconds)
        {
            _dieAt = Time.time + seconds;
        }

        public void Tint(Color c)
        {
            _mat.color = c;
        }

        private void LateUpdate()
        {
            // Expire old pairs before building the mesh, so the alpha computed below stays in
            // 0..1.
            _points.RemoveAll(q => Time.time - q.t > Life);
            if (Time.time > _dieAt)
            {
                Destroy(gameObject);
                // Destroying the GameObject leaves the material and the mesh behind, so they are
                // destroyed separately.
                Destroy(_mat);
                Destroy(_mesh);
                return;
            }
            // The ribbon's world position is baked into its vertices; keep the GameObject itself at the origin.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            _mesh.Clear();
            // A quad needs two pairs. With fewer, the mesh stays cleared and nothing draws.
            if (_points.Count < 2) return;
            var v = new List<Vector3>();
            var col = new List<Color>();
            var tri = new List<int>();
            for (int i = 0; i < _points.Count; i++)
            {
                // This is 1 for a new pair and 0 at Life. With Life 0.25, a pair 0.1s old gets
                // 0.6, which times Alpha 0.55 gives 0.33.
                float a = 1f - (Time.time - _points[i].t) / Life;
                v.Add(_points[i].a);
                v.Add(_points[i].b);
                col.Add(new Color(1f, 1f, 1f, Even ? a * Alpha : 0f));
                col.Add(new Color(1f, 1f, 1f, a * Alpha));
                if (i > 0)
                {
                    // Pair i occupies vertices 2i and 2i+1. Two triangles join it to the previous
                    // pair.
                    int j = i * 2;
                    tri.AddRange(new[] { j - 2, j - 1, j, j - 1, j + 1, j });
                }
            }
            _mesh.SetVertices(v);
            _mesh.SetColors(col);
            _mesh.SetTriangles(tri, 0);
            _mesh.RecalculateBounds();
        }
    }
}
