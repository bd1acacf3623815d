/*
 * Builds one slam effect at a point: a GroundRing ring turned to face the given direction, a
 * one-shot burst of sparks in a cone along that direction, and an unlit sphere with a point light.
 * The sparks object removes itself after 1.5 s. The sphere's Update grows it, fades its colour and
 * light, and after Life destroys it along with its material.
 */
using UnityEngine;
using Color = UnityEngine.Color;
using AnimationCurve = UnityEngine.AnimationCurve;
using Light = UnityEngine.Light;
using LightType = UnityEngine.LightType;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using ParticleSystem = UnityEngine.ParticleSystem;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;

namespace Lanvevex
{
    // One slam: a glowing sphere swelling out and fading, a ring racing along the ground and sparks kicked up ahead.
    public class Shockwave : MonoBehaviour
    {
        /// <summary>
        /// Sphere lifetime in seconds; the sparks also use it as their particle lifetime.
        /// </summary>
        private const float Life = 0.45f;
        private float _start, _radius;
        private Material _mat;
        private Color _color;
        private Light _light;

        public static void Make(Vector3 at, float radius, Color color, Vector3 facing)
        {
            // A bright ring racing out with the sparks, tracing the slam's reach.
            GroundRing.Make(at, radius * 1.4f, new Color(color.r, color.g, color.b, 0.9f), 0f, 0.35f, inward: false, facing: facing);

            // Sparks kicked up along the facing, fast at first, then settling.
            var dust = new GameObject("LanvevexShockwaveSparks");
            dust.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing));
            var p = SkillFx.Particles(dust.transform, "Sparks", new Color(3f, 2.2f, 0.8f), 0.09f, Life, 0f);
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.duration = 0.5f;
            // Spark speed and count both scale with radius; e.g. radius 2 gives 6 to 12 units/s
            // and 50 sparks.
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 3f, radius * 6f);
            main.gravityModifier = 0.4f;
            var shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 55f;
            shape.radius = 0.15f;
            var emission = p.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(radius * 25f)) });
            var fade = p.sizeOverLifetime;
            fade.enabled = true;
            fade.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            p.Play();
            Destroy(dust, 1.5f);
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive comes with a collider, and removing it keeps the visual sphere out of
            // physics.
            Destroy(go.GetComponent<Collider>());
            go.name = "LanvevexShockwave";
            go.transform.position = at;
            go.transform.localScale = Vector3.zero;
            var sw = go.AddComponent<Shockwave>();
            sw._start = Time.time;
            sw._radius = radius;
            sw._color = color;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = sw._mat = SkillFx.Unlit(color, false);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sw._light = new GameObject("Light").AddComponent<Light>();
            sw._light.transform.SetParent(go.transform, false);
            sw._light.type = LightType.Point;
            sw._light.color = new Color(1f, 0.8f, 0.35f);
            sw._light.range = radius * 3f;
        }

        private void Update()
        {
            float u = (Time.time - _start) / Life;
            if (u >= 1f) { Destroy(gameObject); Destroy(_mat); return; }
            // burst falls from 1 to 0 by u = 0.65, so the diameter eases out to 2 * radius by
            // about 0.29 s and then holds. For example, u = 0.325 gives burst 0.5 and a diameter
            // of 1.5 * radius.
            float burst = 1f - Mathf.Min(u / 0.65f, 1f);
            transform.localScale = Vector3.one * (_radius * 2f * (1f - burst * burst));
            float f = 1f - u;
            // Alpha falls as the cube of the remaining fraction, e.g. one eighth of full at u =
            // 0.5, while the light falls linearly from 3.
            _mat.color = new Color(_color.r, _color.g, _color.b, _color.a * f * f * f);
            _light.intensity = 3f * f;
        }
    }
}
