/*
 * Calls a callback with a fixed position at regular intervals a set number of times, then destroys
 * its own GameObject.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace Lanvevex
{
    // Fires a callback at intervals until `times` plays run out, then cleans itself up.
    public class Repeat : MonoBehaviour
    {
        private Action<Vector3> _play;
        private float _every, _next;
        private int _left;

        public static void Make(Action<Vector3> play, Vector3 at, float every, int times)
        {
            var r = new GameObject("LanvevexRepeat") { transform = { position = at } }.AddComponent<Repeat>();
            r._play = play; r._every = every; r._left = times; r._next = Time.time;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The decrement happens after the test: times = 3 plays three times and the fourth due
            // check destroys, while zero or fewer never plays.
            if (_left-- <= 0) { Destroy(gameObject); return; }
            _next += _every;
            _play(transform.position);
        }
    }
}
