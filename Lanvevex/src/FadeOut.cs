using UnityEngine;

namespace Lanvevex
{
    // Fades an AudioSource out over the last 0.3s of the given time, then removes the host GameObject.
    public class FadeOut : MonoBehaviour
    {
        private AudioSource _source;
        private float _end;
        private float _volume;

        public void Begin(AudioSource source, float seconds)
        {
            _source = source; _volume = source.volume; _end = Time.time + seconds;
        }

        private void Update()
        {
            float left = _end - Time.time;
            // Volume falls linearly over the final 0.3s. With 0.15s left it is at half; earlier,
            // the clamp holds it at full.
            if (_source != null) _source.volume = _volume * Mathf.Clamp01(left / 0.3f);
            if (left <= 0f) Destroy(gameObject);
        }
    }
}
