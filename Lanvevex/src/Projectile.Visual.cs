using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lanvevex;

/// <summary>A shot swept forward a step each frame: it strikes the characters it passes
/// (each once, stopping at the first unless it pierces), ends where it meets solid ground or
/// runs out of range, and lets its trailing effects fade before it goes.</summary>
public class Shot : MonoBehaviour
{
    Vector3 _dir;
    float _speed, _range, _radius, _gone;
    Func<Collider, Vector3, bool> _strike;
    /// <summary>
    /// Every object already struck stays listed for the whole flight, so a character with several
    /// colliders, or one still inside the sweep next frame, is struck only once.
    /// </summary>
    readonly HashSet<GameObject> _struck = [];
    bool _pierce = true;
    ParticleSystem _wake;
    float _age;
    Ribbon _ribbon;
    float _ribbonHalf;
    float _tall;   // when above zero, the half height of a box swept instead of a capsule
    Action<Vector3> _onEnd;

    /// <summary>
    /// Faces the new object along dir and keeps the unit direction for the sweep; the shot pierces
    /// unless the caller turns that off.
    /// </summary>
    static Shot Make(string name, Vector3 at, Vector3 dir, float speed, float range, float radius,
        Func<Collider, Vector3, bool> strike)
    {
        var go = new GameObject($"{name}");
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir));
        var s = go.AddComponent<Shot>();
        s._dir = dir.normalized;
        s._speed = speed;
        s._range = range;
        s._radius = radius;
        s._strike = strike;
        return s;
    }

    // Colliders the sweep checks per frame, and the solid layers the flight is cast against.
    static readonly Collider[] Overlap = new Collider[64];
    static readonly int Solid = LayerMask.GetMask("terrain", "static_solid", "piece");
    static readonly int Targets = LayerMask.GetMask(
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "piece");

    // Weapon copies of a thrown shot that spin in flight.
    readonly List<Transform> _spinning = [];

    /// <summary>The thrown shot: copies of <paramref name="itemPrefab" /> side by side across
    /// <paramref name="dir" />, offset by <paramref name="across" />, crossing
    /// <paramref name="range" /> at <paramref name="speed" />. With <paramref name="spin" />,
    /// each copy that can be readied spins as it flies.</summary>
    public static void Thrown(Vector3 at, Vector3 dir, GameObject itemPrefab, float speed,
        float range, bool pierce, float[] across, Func<Collider, Vector3, bool> strike,
        bool spin = false)
    {
        var s = Make("LanvevexThrownShot", at, dir, speed, range, 0.35f, strike);
        s._pierce = pierce;
        foreach (var side in across)
        {
            var copy = new GameObject("Copy").transform;
            copy.SetParent(s.transform, false);
            // Each across value is a sideways offset in metres, and parented to the shot, the copy
            // rides with it.
            copy.localPosition = Vector3.right * side;
            var tip = Combat.TipForward(itemPrefab, copy, out var tipProj, out var tipCross, out var tipFwd);
            // Only copies with both a tip and a tip projectile spin; the rest fly unturned.
            if (spin && tip != null && tipProj != null)
            {
                Combat.SpinReady(tip, tipProj, tipCross, tipFwd, true);
                s._spinning.Add(copy);
            }
        }
    }

    /// <summary>The ice spear: the game's ice projectile flying ahead, stopping at the first
    /// character it strikes, with the ice hit effect and sound where it ends.</summary>
    public static void Ice(Vector3 at, Vector3 dir, Func<Collider, Vector3, bool> strike)
    {
        // 25 m/s over 12 m is about half a second of flight.
        var s = Make("LanvevexIceSpearShot", at, dir, 25f, 12f, 0.4f, strike);
        s._pierce = false;
        var tip = SkillFx.Solid("dragon_ice_projectile", at);
        if (tip != null)
        {
            tip.transform.SetParent(s.transform, false);
            tip.transform.localPosition = Vector3.zero;
            tip.transform.localRotation = Quaternion.identity;
        }
        // Runs once, where the shot ends: on ground, at the end of its range, or after its first
        // hit.
        s._onEnd = end =>
        {
            SkillFx.Fx(end, "vfx_dragon_ice_hit");
            SkillFx.Sound(end, 2f, "sfx_dragon_coldball_explode");
        };
    }

    /// <summary>The fire spear: a stream of torch flame along the flight and a warm point
    /// light riding with it; <paramref name="strike"/> deals each hit.</summary>
    public static void FireSpear(Vector3 at, Vector3 dir, float range,
        Func<Collider, Vector3, bool> strike)
    {
        // Pierce stays on, so the spear strikes every character along its 42 m/s flight.
        var s = Make("LanvevexFlameSpearShot", at, dir, 42f, range, 0.5f, strike);
        var flame = SkillFx.TorchFire("Flame");
        if (flame != null)
        {
            flame.transform.SetParent(s.transform, false);
            flame.transform.localPosition = Vector3.zero;   // the flight's tip
            flame.transform.localRotation = Quaternion.LookRotation(Vector3.back);   // trailing behind the flight
            var main = flame.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
            var shape = flame.shape;
            shape.angle = 6f;
            shape.radius = 0.12f;
            var emission = flame.emission;
            // With no rate over time, flame is emitted only while the shot moves: 45 per metre,
            // near 1900 a second at 42 m/s.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(45f);   // along the flight
            flame.Play();
        }
        var light = new GameObject("Light").AddComponent<Light>();
        light.transform.SetParent(s.transform, false);
        light.type = LightType.Point;
        light.color = new Color(1f, 0.55f, 0.15f);
        light.range = 5f;
        light.intensity = 2.5f;
    }

    /// <summary>The wind blade: two scaled-down copies of the game's spin swirl, a ring and a
    /// spiral, riding the shot with their emission restarted; it stops at the first
    /// character it strikes.</summary>
    public static void Wind(Vector3 at, Vector3 dir, Func<Collider, Vector3, bool> strike)
    {
        var s = Make("LanvevexStormBladeShot", at, dir, 16f, 14f, 0.8f, strike);
        s._pierce = false;
        // The swirl of the game's own spin effect, looked up once the scene is there
        if (!_windLooked && ZNetScene.instance != null)
        {
            _windLooked = true;
            _windPrefab = ZNetScene.instance.GetPrefab("fx_fallenfalkyrie_spin")?.transform.Find("Swirl Edge")?.gameObject;
        }
        // Without the swirl the shot still flies and strikes, just unseen.
        if (_windPrefab == null) return;
        foreach (var spiral in new[] { false, true })
        {
            var swirl = UnityEngine.Object.Instantiate(_windPrefab, s.transform, false);
            swirl.name = spiral ? "Spiral" : "Ring";
            // Only the copy's own particle systems are kept; the loop below reads the root alone.
            foreach (Transform child in swirl.transform) UnityEngine.Object.Destroy(child.gameObject);
            swirl.transform.localPosition = Vector3.zero;
            swirl.transform.localRotation = Quaternion.identity;
            // 0.3 / 3.5 is about 0.086 of the prefab's size, and Hierarchy scaling below makes the
            // particles follow it.
            swirl.transform.localScale = Vector3.one * 0.3f / 3.5f;
            foreach (var ps in swirl.GetComponents<ParticleSystem>())
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.simulationSpace = ParticleSystemSimulationSpace.World;   // puffs left behind in the world
                var inherit = ps.inheritVelocity;
                inherit.enabled = !spiral;   // the shot's velocity over each puff's life
                inherit.mode = ParticleSystemInheritVelocityMode.Current;
                inherit.curveMultiplier = 1f;
                main.loop = true;
                main.startColor = spiral
                    ? new Color(0.92f, 0.95f, 1f, 0.4f)
                    : new Color(0.95f, 0.97f, 1f, 0.6f);
                var emission = ps.emission;
                // Bursts are dropped and a zero rate becomes 60 a second, so the swirl emits
                // steadily rather than once.
                emission.SetBursts([]);
                if (emission.rateOverTimeMultiplier <= 0f) emission.rateOverTimeMultiplier = 60f;
                if (spiral)
                {
                    emission.rateOverDistanceMultiplier = 25f;
                    main.startLifetimeMultiplier *= 1.5f;
                }
                // Emptied and restarted so each copy starts fresh with the settings above.
                ps.Clear(true);
                ps.Play();
            }
        }
    }

    static GameObject _windPrefab;
    static bool _windLooked;

    public const float WakeLife = 0.3f;

    /// <summary>The vacuum slice: a bright crescent mesh turned across the flight, a short
    /// ribbon trail, a wake of particles and a point light; its box sweep strikes every
    /// character it passes.</summary>
    public static void Crescent(Vector3 at, Vector3 dir, Func<Collider, Vector3, bool> strike)
    {
        var s = Make("LanvevexVacuumSliceShot", at, dir, 32f, 16f, 0.45f, strike);
        // The box sweep is 2 m tall (1 m each side of the course) and 0.9 m wide; pierce stays on.
        s._tall = 1f;
        // Rolled a quarter turn so the crescent stands across the course
        var roll = new GameObject("Roll").transform;
        roll.SetParent(s.transform, false);
        roll.localRotation = Quaternion.Euler(0f, 0f, 90f);
        roll.localScale = Vector3.one * 1.8f;
        var arc = new GameObject("Crescent");
        arc.transform.SetParent(roll, false);
        arc.AddComponent<MeshFilter>().sharedMesh = CrescentMesh();
        Renderer rend = arc.AddComponent<MeshRenderer>();
        rend.sharedMaterial = SkillFx.Unlit(new Color(2.6f, 2.7f, 2.9f, 1f), false);
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The trail is not parented to the shot, so it stays where it was drawn and is ended by
        // DieAfter rather than by the shot's Destroy.
        var trail = new GameObject("LanvevexVacuumSliceTrail");
        s._ribbon = trail.AddComponent<Ribbon>();
        s._ribbon.Even = true;
        s._ribbon.Life = 0.22f;
        s._ribbon.Alpha = 0.15f;
        // Each ribbon segment spans 1.9 m, centred on the shot.
        s._ribbonHalf = 0.95f;
        s._wake = SkillFx.Particles(roll, "Wake", new Color(1f, 1f, 1f, 0.8f),
            0.05f, WakeLife, 0.1f, true);
        var shape = s._wake.shape;
        shape.shapeType = ParticleSystemShapeType.SingleSidedEdge;   // along the cut
        shape.radius = 0.5f;
        var vacuumEmission = s._wake.emission;
        vacuumEmission.rateOverDistance = new ParticleSystem.MinMaxCurve(18f);
        var flare = new GameObject("Light").AddComponent<Light>();
        flare.transform.SetParent(s.transform, false);
        flare.type = LightType.Point;
        flare.range = 3f;
        flare.intensity = 1.5f;
    }

    // The crescent mesh, built once and shared by every slice.
    static Mesh _crescent;

    static Mesh CrescentMesh()
    {
        // Built on first use and cached for all slices.
        if (_crescent != null) return _crescent;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        // A 130 degree arc in 24 steps, thickest in the middle and thin at both ends; each
        // step adds four corners (inner and outer edge, top and bottom).
        int steps = 24;
        for (int i = 0; i <= steps; i++)
        {
            float u = (float)i / steps;
            float a = Mathf.Lerp(-65f, 65f, u) * Mathf.Deg2Rad;
            // bite runs from 0 at both tips to 1 mid-arc: mid-arc the rim sits 0.28 in and the
            // half height is 1/12; at the tips all four corners meet in a point.
            float bite = Mathf.Sin(u * Mathf.PI), th = CrescentThick * bite,
                  half = CrescentHalfIn * bite;
            // Before scaling by CrescentSpan, mid-arc the inner edge lies at z 0.3 and the rim at
            // 0.02; times 0.6 that is 0.18 and 0.012.
            Vector3 inner = new(Mathf.Sin(a), 0f, Mathf.Cos(a) - CrescentRadius),
                    rim = new(Mathf.Sin(a) * (1f - th), 0f, Mathf.Cos(a) - CrescentRadius - th);
            verts.Add((inner + Vector3.up * half) * CrescentSpan);
            verts.Add((inner - Vector3.up * half) * CrescentSpan);
            verts.Add((rim + Vector3.up * half) * CrescentSpan);
            verts.Add((rim - Vector3.up * half) * CrescentSpan);
            if (i > 0)
            {
                // Corners run inner top, inner bottom, rim top, rim bottom, so the pairs give the
                // top, bottom, inner and rim faces; 25 rings of 4 make 100 vertices and 384
                // triangles.
                int c = i * 4, p = c - 4;
                foreach (var (a1, a2) in new[] { (0, 2), (1, 3), (0, 1), (2, 3) })
                {
                    tris.AddRange([p + a1, p + a2, c + a1, p + a2, c + a2, c + a1]);
                    tris.AddRange([p + a1, c + a1, p + a2, p + a2, c + a1, c + a2]);   // both faces
                }
            }
        }
        _crescent = new Mesh { name = "LanvevexCrescent" };
        // Vertices go in before the triangles that index them.
        _crescent.SetVertices(verts);
        _crescent.SetTriangles(tris, 0);
        _crescent.RecalculateBounds();
        return _crescent;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        _age += dt;
        // 900 degrees a second about the copy's local x, and the copies keep spinning while the
        // shot fades.
        foreach (var copy in _spinning)
            copy.localRotation = Quaternion.AngleAxis(_age * 900f, Vector3.right);
        if (_gone > 0f)
        {
            // Struck or spent while the wake trails off, then gone
            if ((_gone -= dt) <= 0f) Destroy(gameObject);
            return;
        }
        var from = transform.position;
        // At 32 m/s and 60 frames a second, a step is 0.53 m.
        var to = from + _dir * _speed * dt;
        // Every sweep covers the whole frame's flight
        if (_strike != null)
        {
            // The box reaches the radius past both ends of the step: 0.27 + 0.45 = 0.72 m half
            // length in that example. The shared buffer holds 64, so only the first 64 colliders
            // in a frame are seen.
            int n = _tall > 0f
                ? Physics.OverlapBoxNonAlloc((from + to) * 0.5f,
                    new Vector3(_radius, _tall, (to - from).magnitude * 0.5f + _radius),
                    Overlap, Quaternion.LookRotation(_dir), Targets, QueryTriggerInteraction.Ignore)
                : Physics.OverlapCapsuleNonAlloc(from, to, _radius, Overlap, Targets, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hitObj = Projectile.FindHitObject(Overlap[i]);
                // Skips the local player, anything struck before and anything without a Character;
                // an object is recorded before the Character check, so a non-character is passed
                // over from then on.
                if (hitObj == null || hitObj == Player.m_localPlayer?.gameObject ||
                    !_struck.Add(hitObj) || hitObj.GetComponent<Character>() == null) continue;
                // Each hit is reported at the step's end point, not where the collider lies.
                _strike(Overlap[i], to);
                if (!_pierce) { _range = 0f; break; }   // end below, with the wake spent
            }
        }
        // After a non-piercing hit _range drops below zero here, so the shot ends this frame.
        _range -= _speed * dt;
        // Ground in the way ends the shot where it lands; the first tenth of a second is left
        // out so the shot can clear the caster's footing
        RaycastHit hit = default;
        bool hitGround = _age > 0.1f &&
            Physics.Linecast(from, to, out hit, Solid, QueryTriggerInteraction.Ignore);
        // Landing snaps the shot to the ground point, so the end effect and the ribbon meet the
        // surface.
        transform.position = hitGround ? hit.point : to;
        _ribbon?.Add(transform.position - Vector3.up * _ribbonHalf,
                     transform.position + Vector3.up * _ribbonHalf);
        if (_range <= 0f || hitGround)
        {
            _onEnd?.Invoke(transform.position);
            _gone = 1f;   // let the wake run out
            // _gone waits at least a second, or the longest particle lifetime plus 0.2 s.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                _gone = Mathf.Max(_gone, ps.main.startLifetime.constantMax * ps.main.startLifetimeMultiplier + 0.2f);
            _ribbon?.DieAfter(_ribbon.Life);
            // Meshes hide at once; particle renderers are left to their systems, and lights go off
            // below.
            foreach (var rend in GetComponentsInChildren<Renderer>())
                if (rend is not ParticleSystemRenderer)
                    rend.enabled = false;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (var l in GetComponentsInChildren<Light>()) l.enabled = false;
        }
    }

    const float CrescentSpan = 0.6f;
    const float CrescentRadius = 0.7f;
    const float CrescentThick = 0.28f;
    const float CrescentHalfIn = 1f / 12f;
}

/// <summary>A particle effect that stops emitting after <c>emit</c> seconds, fades its light
/// out over the rest of its life and destroys its host when the life is up.</summary>
public class Flare : MonoBehaviour
{
    /// <summary>
    /// _bright is read from the light now; with no light the fade is skipped.
    /// </summary>
    public static void Make(ParticleSystem ps, Light light, float emit, float life)
    {
        var f = ps.gameObject.AddComponent<Flare>();
        f._ps = ps;
        f._light = light;
        f._start = Time.time;
        f._emit = emit;
        f._life = life;
        f._bright = light != null ? light.intensity : 0f;
    }

    ParticleSystem _ps;
    Light _light;
    float _start, _emit, _life, _bright;

    void Update()
    {
        float age = Time.time - _start;
        if (age >= _emit && _ps.isEmitting) _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Full brightness until emit, then a straight fall to zero at life: with emit 0.5 and life
        // 1.5 it is half bright at 1.0 s. The 0.1 floor keeps a life at or under emit from
        // dividing by zero or less.
        if (_light != null) _light.intensity = _bright * Mathf.Clamp01(1f - (age - _emit) / Mathf.Max(.1f, _life - _emit));
        // Destroys the particle system's object, the host Make attached to.
        if (age >= _life) Destroy(gameObject);
    }
}
