using System.Collections.Generic;
using UnityEngine;

namespace Lanvevex;

// In-game drawing of what the bodies do, so which limb and which blade each hitbox belongs to can be seen.
// LineRenderers, not GL: they are ordinary renderers, so the camera renders them and no render hook is
// needed. They are drawn in the world like anything else, so they hide behind a wall rather than showing
// through it.
static class Hitboxes
{
    public static readonly Color Idle = new(0.2f, 1f, 0.3f, 0.35f);
    public static readonly Color Live = new(1f, 0.15f, 0.1f, 0.55f);
    public static readonly Color ErBlade = new(1f, 0.85f, 0.1f, 0.55f);
    public static readonly Color Iframes = new(0.3f, 0.8f, 1f, 0.3f);

    static readonly List<LineRenderer> Lines = new();
    static Material _material;
    static int _used;

    /// <summary>
    /// Call order is Begin, any number of Capsule calls, then End. End hides every pooled renderer
    /// past the ones reused since Begin.
    /// </summary>
    public static void Begin() => _used = 0;

    // A segment from a to b drawn with width 2r. The end caps come from round line caps, so a
    // single-point segment is a round blob of radius r.
    public static void Capsule(Vector3 a, Vector3 b, float radius, Color color)
    {
        // The pool only grows. A renderer is made only when every existing one is already in use
        // this round; after that it is reused, never destroyed.
        if (_used == Lines.Count)
        {
            var go = new GameObject("lanvevex-hitbox");
            // The pooled renderers survive a scene load along with the static list that holds
            // them.
            Object.DontDestroyOnLoad(go);
            var lr = go.AddComponent<LineRenderer>();
            // One material is shared by every renderer and made on first use.
            lr.material = _material ??= new Material(Shader.Find("Sprites/Default"));
            lr.positionCount = 2;
            lr.numCapVertices = 6;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Lines.Add(lr);
        }

        var line = Lines[_used++];
        line.enabled = true;
        line.SetPosition(0, a);
        line.SetPosition(1, b);
        line.startWidth = line.endWidth = radius * 2f;
        line.startColor = line.endColor = color;
    }

    public static void End()
    {
        for (var i = _used; i < Lines.Count; i++)
        {
            if (Lines[i] != null) Lines[i].enabled = false;
        }
    }
}
