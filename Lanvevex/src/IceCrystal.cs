using System.Linq;
using UnityEngine;

namespace Lanvevex;

// Ice blocker: a jagged ice lump appears after a delay, rises out of the ground, holds, then sinks
// back and is gone -- optionally with a frost burst as it appears. Its lights fade in and out with
// the ice.
public class IceCrystal : MonoBehaviour
{
    float _start, _scale;
    const float Rise = 0.12f, Stay = 1.4f, Sink = 0.5f;
    bool _burst;
    Light[] _lights;
    float[] _lit;   // the lights' own intensity, as built

    public static void Make(Vector3 at, float delay, float scale, bool burst)
    {
        var root = SkillFx.Solid("IceBlocker", at, "Capsule");
        if (root == null) return;
        root.name = "LanvevexIce";
        root.transform.rotation = Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(0f, 360f),
            Random.Range(-12f, 12f));             // knapped, never the same twice
        // The ice stays invisible through the delay.
        root.transform.localScale = Vector3.zero;
        // hide the "Capsule" proxy and any renderer without a material or with the default one
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            if (r.name == "Capsule" || r.sharedMaterial == null || r.sharedMaterial.name.StartsWith("Default-Material"))
                r.enabled = false;
        var ic = root.AddComponent<IceCrystal>();
        ic._start = Time.time + delay;
        ic._scale = scale;
        ic._burst = burst;
        ic._lights = root.GetComponentsInChildren<Light>(true);
        ic._lit = new float[ic._lights.Length];
        for (var i = 0; i < ic._lights.Length; i++)
        {
            ic._lit[i] = ic._lights[i].intensity;   // as built
            ic._lights[i].range *= scale;           // scaled with the ice
            ic._lights[i].intensity = 0f;           // dark until it stirs
        }
    }

    void Update()
    {
        var t = Time.time - _start;
        if (_burst && t >= 0f)
        {
            _burst = false;
            var burst = SkillFx.Copy("fx_iceshard_hit", transform.position, false, null, new[] { "smoke" });
            if (burst != null)
            {
                // 2.02 equals Rise + Stay + Sink, so the burst goes when the ice does.
                Destroy(burst, 2.02f);
                // fold the burst's lights into the decay curve too, so they fade instead of popping off
                var bl = burst.GetComponentsInChildren<Light>(true);
                // Both arrays are appended in the same order so each light keeps its own stored
                // intensity.
                _lit = _lit.Concat(bl.Select(l => l.intensity)).ToArray();
                _lights = _lights.Concat(bl).ToArray();
            }
        }
        // Shape of the growth curve. For example, at t = 0.06 f is 0.5; it holds at 1 until t =
        // 1.52, then is 0.5 at t = 1.77. It is clamped, so it stays at 0 before the start.
        var f = t < 0 ? 0f : t < Rise ? t / Rise
              : t < Rise + Stay ? 1f : 1f - (t - Rise - Stay) / Sink;
        transform.localScale = Vector3.one * (_scale * Mathf.Clamp01(f));
        // the lights fade with the ice rather than popping off: dark by the time it sinks away
        for (var i = 0; i < _lights.Length; i++)
            if (_lights[i] != null) _lights[i].intensity = _lit[i] * Mathf.Clamp01(f);
        if (t >= Rise + Stay + Sink) Destroy(gameObject);
    }
}
