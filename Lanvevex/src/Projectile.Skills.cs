using System.Linq;
using UnityEngine;

namespace Lanvevex;

// A fire tornado built out of Unity's own particle systems: two dark flame columns, a smoke
// column, embers, the torch fire and a ring of flame on the ground, lit by a warm light.
public class Tornado : MonoBehaviour
{
    /// <summary>Makes a tornado at <paramref name="at" />. With <paramref name="follow" /> it
    /// rides the ground a metre ahead of that transform; otherwise, when
    /// <paramref name="rises" />, its columns speed up as it ages. It burns out after
    /// <paramref name="life" /> seconds. <paramref name="radius" /> sets its width,
    /// <paramref name="tall" /> scales the column speeds and <paramref name="puffs" /> the
    /// particle lifetimes.</summary>
    public static void Make(Vector3 at, Transform follow, float radius,
        float life, bool rises, float tall = 1f, float puffs = 1.2f)
    {
        var go = new GameObject("LanvevexTornado");
        go.transform.position = at;
        var tornado = go.AddComponent<Tornado>();
        tornado._follow = follow;
        // Burns out life seconds after creation, in game time.
        tornado._end = Time.time + life;
        tornado._rises = rises;

        // The two dark flame columns
        var column = Column(SkillFx.Particles(go.transform, "Black", new Color(0.03f, 0.008f, 0.008f, 0.75f),
            0.5f, puffs, 0f, false), radius, 170f, tall);
        Flames(column);
        var small = Column(SkillFx.Particles(go.transform, "Black Small", new Color(0.09f, 0.015f, 0.01f, 0.7f),
            0.3f, puffs, 0f, false), radius, 170f, 1.1f * tall);
        Flames(small);

        // A thinner smoke column, a little wider than the flames
        Column(SkillFx.Particles(go.transform, "Smoke", new Color(0.12f, 0.1f, 0.1f, 0.25f),
            1f, puffs, 0f, false), radius * 1.1f, 35f, 0.8f * tall);

        // Embers shrinking as they rise
        var embers = Column(SkillFx.Particles(go.transform, "Embers", Color.white, 0.07f,
            puffs, 0f, false), radius * 0.85f, 45f, 1.3f * tall);
        // Set after Column, replacing its growth from 0.8 to 2, so embers shrink to 0.3 instead.
        var eSize = embers.sizeOverLifetime;
        eSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

        var flame = SkillFx.TorchFire("Fire");
        if (flame != null)
        {
            flame.transform.SetParent(go.transform, false);
            flame.transform.localPosition = Vector3.zero;
            flame.transform.localRotation = Quaternion.identity;
            var main = flame.main;
            // Set before Column reads the lifetime for its speeds; with the default puffs of 1.2
            // it is 0.5 to 0.7 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(
                Mathf.Min(0.5f, puffs * 0.8f), Mathf.Min(0.7f, puffs));
            SkillFx.Whiten(flame.gameObject);
            main.startColor = new Color(1f, 1f, 1f, 0.6f);
            Column(flame, radius * 0.9f, 60f, 0.8f * tall);
            flame.Play(true);
        }

        ApplyFireRing(go.transform, radius, puffs);

        // A warm light up the column
        tornado._light = new GameObject("Light").AddComponent<Light>();
        tornado._light.transform.SetParent(go.transform, false);
        tornado._light.transform.localPosition = Vector3.up * RiseSpeed;
        tornado._light.type = LightType.Point;
        tornado._light.color = new Color(1f, 0.95f, 0.9f);
        tornado._light.range = radius * 3f;
        tornado._light.intensity = RiseSpeed;
    }

    /// <summary>The fire ring: a circle of short-lived flame just over the ground, a little
    /// inside the column's radius, denser as the tornado grows.</summary>
    static void ApplyFireRing(Transform tornado, float radius, float puffs)
    {
        var ring = SkillFx.TorchFire("Ring");
        if (ring == null) return;
        ring.transform.SetParent(tornado, false);
        ring.transform.localPosition = Vector3.up * FireRingLift;
        ring.transform.localRotation = Quaternion.identity;
        SkillFx.Whiten(ring.gameObject);
        var main = ring.main;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;   // moving with the tornado
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f); // out a little off the ground
        // Capped at 0.3 to 0.45 s however large puffs is.
        main.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Min(0.3f, puffs * 0.6f), Mathf.Min(0.45f, puffs));
        main.startSizeMultiplier *= 0.6f;     // thin strands, not the column's great puffs
        main.gravityModifier = -0.6f;         // climbing away as they fade
        var shape = ring.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.rotation = new Vector3(90f, 0f, 0f);           // flat on the ground
        shape.radius = radius * 0.9f;                       // under the column's own radius
        shape.radiusThickness = 0f;
        shape.arc = 360f;
        var emission = ring.emission;
        // A radius under 1 counts as 1, and radius 2 gives 180 a second.
        emission.rateOverTime = 90f * Mathf.Max(1f, radius);  // a dense ring, wider as the tornado grows
        ring.Play(true);
    }

    // Stretches the flame particles along their velocity.
    static void Flames(ParticleSystem ps)
    {
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = VelocityScale;
        renderer.lengthScale = 1.3f;
    }

    // Shapes a particle system into an upright column: a narrow cone pointing up, particles
    // orbiting around it, fading in and out while they grow, emitted at a rate that grows
    // with the radius.
    static ParticleSystem Column(ParticleSystem ps, float radius, float rate, float speedScale)
    {
        var main = ps.main;
        // Local simulation keeps the particles with the tornado while it follows.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 4000;
        // Speeds come from the lifetime already on the system, so that must be set first. With a 2
        // s lifetime and speed scale 1, Height 5 gives 3 to 4 m/s.
        float life = main.startLifetime.constantMax;
        main.startSpeed = new ParticleSystem.MinMaxCurve(Height / life * SlowRise * speedScale,
            Height / life * 1.6f * speedScale);   // reaching the column's height within their life
        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // The cone points along local forward; turned up, the columns stand vertical and orbital Z
        // below swirls about that upright axis.
        ps.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        shape.rotation = Vector3.zero;
        shape.radius = radius * 0.9f;
        shape.radiusThickness = 0.3f;
        shape.angle = 8f;
        var velocity = ps.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = velocity.y = velocity.z = 0f;
        velocity.orbitalX = 0f;
        velocity.orbitalY = 0f;
        velocity.orbitalZ = 7.5f;   // the swirl around the column
        velocity.radial = 0f;
        var color = ps.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // Alpha fades in over the first fifth of life, holds until 0.65 and fades out by the end.
        gradient.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
             new GradientAlphaKey(1f, 0.65f), new GradientAlphaKey(0f, 1f)]);
        color.color = gradient;
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 2f));
        var emission = ps.emission;
        emission.enabled = true;
        // Rate 170 at radius 2 gives 340 a second; maxParticles caps each system at 4000.
        emission.rateOverTime = rate * Mathf.Max(1f, radius);
        emission.rateOverDistance = 0f;
        ps.GetComponent<ParticleSystemRenderer>().sortMode = ParticleSystemSortMode.OldestInFront;
        ps.Play();
        return ps;
    }

    const float Height = 5f;       // the columns' height over the ground
    const float RiseSpeed = 1.5f;
    const float SlowRise = 1.2f;
    const float FireRingLift = 0.2f;  // the fire ring just over the ground
    const float VelocityScale = 0.035f;

    Transform _follow;
    float _end;
    Light _light;
    bool _ending;

    bool _rises;
    float _born;

    ParticleSystem[] _systems;
    float[] _speeds;
    float[] _rates;

    void Update()
    {
        // Following wins over rising. A destroyed target compares as null, so the tornado then
        // stays put and, with rises, starts to rise.
        if (_follow != null)
            transform.position = Combat.GroundAt(_follow.position + _follow.forward * 1f + Vector3.up);
        else if (_rises && !_ending)
        {
            // Base speeds and rates are caught once, so the multipliers scale from them and never
            // compound.
            if (_systems == null)
            {
                _born = Time.time;
                _systems = GetComponentsInChildren<ParticleSystem>();
                _speeds = _systems.Select(s => s.main.startSpeedMultiplier).ToArray();
                _rates = _systems.Select(s => s.emission.rateOverTimeMultiplier).ToArray();
            }
            // Everything speeds up as the tornado rises, the emission more slowly than the speed
            float r = 1f + RiseSpeed * (Time.time - _born) / Height;
            for (int i = 0; i < _systems.Length; i++)
            {
                var main = _systems[i].main;
                main.startSpeedMultiplier = _speeds[i] * r;
                var em = _systems[i].emission;
                em.rateOverTimeMultiplier = _rates[i] * Mathf.Sqrt(r);
            }
        }
        if (!_ending && Time.time >= _end)
        {
            // Runs once: emission stops, the live particles burn out and the object goes 1.6 s later.
            _ending = true;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, 1.6f);
        }
        if (_ending && _light != null)
            _light.intensity = Mathf.MoveTowards(_light.intensity, 0, Time.deltaTime * 2f);
    }
}
