using UnityEngine;

namespace Lanvevex
{
    // Briefly flashes every light under a GameObject: a bright pop, a short dip, then a flare that fades out.
    public class LightFlash : MonoBehaviour
    {
        private Light[] _lights;
        private float[] _intensities;
        private float _at;

        public static void On(GameObject go, float delay)
        {
            if (go == null) return;
            var f = go.AddComponent<LightFlash>();
            f._lights = go.GetComponentsInChildren<Light>(true);
            // Snapshot of each light's intensity when the flash is added; every frame scales these
            // values rather than the current ones, so the dip and fade never compound.
            f._intensities = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(f._lights, l => l.intensity));
            f._at = Time.time + delay;
            f.LateUpdate();               // A burst starts the same frame it is spawned.
        }

        /// <summary>
        /// Multiplier at t seconds after start: 0 before it, 1 until 0.07s, 0.1 until 0.12s, then
        /// 1.2 falling linearly to 0 at 0.40s. For example, t = 0.26 gives 0.6.
        /// </summary>
        public static float Level(float t)
        {
            if (t < 0f) return 0f;
            if (t < 0.07f) return 1f;
            if (t < 0.12f) return 0.1f;
            if (t < 0.40f) return 1.2f * (1f - (t - 0.12f) / 0.28f);
            return 0f;
        }

        private void LateUpdate()
        {
            float t = Time.time - _at;
            float mult = Level(t);
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] == null) continue;
                _lights[i].intensity = _intensities[i] * mult;
                _lights[i].enabled = mult > 0f;
            }
            // After the curve ends, the component stops updating.
            if (t > 0.40f) enabled = false;
        }
    }
}
