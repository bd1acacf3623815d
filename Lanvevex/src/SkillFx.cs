/*
 * Plays the visual and sound extras of the active skills for one fighter, from the simulated
 * action state handed in each frame. Update compares the action id and frame with the previous
 * call to tell a fresh or restarted attack from a continuing one. Every trigger then fires when
 * its frame falls in the span after the previous frame up to the current one, so each plays once
 * per pass. Lasting pieces such as blade glow, element coats, brace smoke, blink hiding, hand
 * fire, blood ribbons and the Phantom Slash copy are switched from that same call and torn down by
 * End or Destroy. LateUpdate must run after animation so the phantom copies the finished pose.
 * Static helpers copy the game's prefabs into stripped, cached templates and build the particle
 * systems, materials and sounds the rest share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Lanvevex;

// Effects for the active skills, played by whoever fights: the player's body
// itself, and peers' echoes.
public class SkillFx
{
    // The game's own sounds per skill, action kind and frame, with how long
    // each may ring.
    static readonly (string skill, Lanvevex.Sim.AttackKind kind, float frame, int id, float delay)[] ErSkillSounds =
    {
        ("Determination", Lanvevex.Sim.AttackKind.Skill1, 12f, 440011, 1.5f),
        ("Royal Knight's Resolve", Lanvevex.Sim.AttackKind.Skill1, 7f, 440001, 1.5f),
        ("Royal Knight's Resolve", Lanvevex.Sim.AttackKind.Skill1, 12f, 4512, 3f),
        ("Vacuum Slice", Lanvevex.Sim.AttackKind.Skill1, 16f, 440561, 3f),
        ("Vacuum Slice", Lanvevex.Sim.AttackKind.Skill1, 16f, 440562, 2.6f),
        ("Vacuum Slice", Lanvevex.Sim.AttackKind.Skill1, 19f, 440560, .8f),
        ("Vacuum Slice", Lanvevex.Sim.AttackKind.Skill1, 45f, 440563, .7f),
        ("Gravitas", Lanvevex.Sim.AttackKind.Skill1, 28f, 440070, 3.2f),
        ("Gravitas", Lanvevex.Sim.AttackKind.Skill1, 51f, 440071, 1.2f),
        ("Waves of Darkness", Lanvevex.Sim.AttackKind.Skill1, 13f, 440630, 2.6f),
        ("Waves of Darkness", Lanvevex.Sim.AttackKind.Skill1, 39f, 440634, 1.2f),
        ("Ground Slam", Lanvevex.Sim.AttackKind.SkillHeavy, 3f, 440470, 2.6f),
        ("Phantom Slash", Lanvevex.Sim.AttackKind.Skill1, 1f, 440400, 3.5f),
        ("Phantom Slash", Lanvevex.Sim.AttackKind.Skill2, 1f, 440402, 3.5f),
        ("Loretta's Slash", Lanvevex.Sim.AttackKind.Skill1, 15f, 4500, 2f),
        ("Loretta's Slash", Lanvevex.Sim.AttackKind.Skill1, 41f, 4912, 3f),
        ("Loretta's Slash", Lanvevex.Sim.AttackKind.Skill1, 41f, 4500, 2f),
        ("Loretta's Slash", Lanvevex.Sim.AttackKind.Skill1, 41f, -103863100, 3f),
        ("Loretta's Slash", Lanvevex.Sim.AttackKind.Skill1, 46f, -103861100, 3f),
        ("Repeating Thrust", Lanvevex.Sim.AttackKind.Skill1, 0f, -102363100, 2f),
        ("Repeating Thrust", Lanvevex.Sim.AttackKind.Skill1, 0f, -102760900, 2f),
        ("Impaling Thrust", Lanvevex.Sim.AttackKind.Skill1, 20f, -102763000, 2f),
        ("Impaling Thrust", Lanvevex.Sim.AttackKind.Skill1, 29f, 6400, 1.5f),
        ("Piercing Fang", Lanvevex.Sim.AttackKind.Skill1, 30f, -102963100, 2f),
        ("Piercing Fang", Lanvevex.Sim.AttackKind.Skill1, 38f, -102962000, 2f),
        ("Flaming Strike", Lanvevex.Sim.AttackKind.Skill1, 2f, 440670, 2f),
        ("Flaming Strike", Lanvevex.Sim.AttackKind.Skill1, 3f, 440671, 2f),
        ("Flaming Strike", Lanvevex.Sim.AttackKind.Skill1, 16f, 440672, 2f),
        ("Flaming Strike", Lanvevex.Sim.AttackKind.Skill2, 15f, -103763100, 2.5f),
        ("Flaming Strike", Lanvevex.Sim.AttackKind.Skill2, 18f, 440672, 2f),
        ("Lightning Slash", Lanvevex.Sim.AttackKind.Skill1, 23f, 440696, 2f),
        ("Lightning Slash", Lanvevex.Sim.AttackKind.Skill1, 23f, 440690, 2f),
        ("Lightning Slash", Lanvevex.Sim.AttackKind.Skill1, 47f, 440695, 2f),
        ("Lightning Slash", Lanvevex.Sim.AttackKind.Skill1, 47f, -102960200, 2f),
        ("Lightning Slash", Lanvevex.Sim.AttackKind.Skill1, 59f, 440693, 2.5f),
        ("Poisonous Mist", Lanvevex.Sim.AttackKind.Skill1, 15f, 440663, 2f),
        ("Poisonous Mist", Lanvevex.Sim.AttackKind.Skill1, 49f, 440662, 2f),
        ("Poisonous Mist", Lanvevex.Sim.AttackKind.Skill1, 49f, -102360100, 2f),
        ("Poisonous Mist", Lanvevex.Sim.AttackKind.Skill1, 52f, 440661, 3f),
        ("Chilling Mist", Lanvevex.Sim.AttackKind.Skill1, 15f, 440653, 2f),
        ("Chilling Mist", Lanvevex.Sim.AttackKind.Skill1, 49f, 440652, 2f),
        ("Chilling Mist", Lanvevex.Sim.AttackKind.Skill1, 49f, -102360100, 2f),
        ("Chilling Mist", Lanvevex.Sim.AttackKind.Skill1, 52f, 440651, 3f),
        ("Bloody Slash", Lanvevex.Sim.AttackKind.Skill1, 13f, 440540, 2f),
        ("Bloody Slash", Lanvevex.Sim.AttackKind.Skill1, 25f, -102963100, 2f),
        ("Bloody Slash", Lanvevex.Sim.AttackKind.Skill1, 28f, 440541, 2f),
        ("Earthshaker", Lanvevex.Sim.AttackKind.Skill1, 50f, 440150, 2.5f),
        ("Earthshaker", Lanvevex.Sim.AttackKind.Skill1, 53f, 440101, 2.5f),
        ("Earthshaker", Lanvevex.Sim.AttackKind.Skill1, 53f, 440151, 2f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 23f, 440180, 1.2f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 23f, 440183, 2.4f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 46f, 440183, 2.4f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 71f, 440183, 2.4f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 26f, 440181, 1f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 49f, 440181, 1f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill1, 74f, 440182, 2.2f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill2, 0f, 440180, 1.2f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill2, 37f, 440183, 2.4f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill2, 27f, 440181, 1f),
        ("Stormcaller", Lanvevex.Sim.AttackKind.Skill2, 41f, 440182, 2.2f),
        ("Storm Stomp", Lanvevex.Sim.AttackKind.Skill1, 15f, 440150, 2.5f),
        ("Storm Stomp", Lanvevex.Sim.AttackKind.Skill1, 22f, 449990, 1.5f),
        ("Storm Assault", Lanvevex.Sim.AttackKind.Skill1, 4f, 440183, 2.4f),
        ("Storm Assault", Lanvevex.Sim.AttackKind.Skill1, 4f, 440180, 1.2f),
        ("Storm Assault", Lanvevex.Sim.AttackKind.Skill1, 20f, 440181, 1f),
        ("Storm Assault", Lanvevex.Sim.AttackKind.Skill1, 53f, 440182, 2.2f),
        ("Storm Assault", Lanvevex.Sim.AttackKind.Skill1, 53f, 440183, 2.4f),
        ("Palm Blast", Lanvevex.Sim.AttackKind.Skill1, 0f, 451100, .68f),
        ("Palm Blast", Lanvevex.Sim.AttackKind.Skill1, 16f, 451103, 1.9f),
        ("Palm Blast", Lanvevex.Sim.AttackKind.SkillHeavy, 9f, 451100, 1.6f),
        ("Palm Blast", Lanvevex.Sim.AttackKind.SkillHeavy, 69f, 451101, 1.9f),
        ("Blinkbolt", Lanvevex.Sim.AttackKind.Skill1, 5f, 441052, 1.5f),
        ("Blinkbolt", Lanvevex.Sim.AttackKind.Skill1, 16f, 441050, 2f),
        ("Blinkbolt", Lanvevex.Sim.AttackKind.Skill1, 18f, 441051, 2f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill1, 5f, 441052, 1.5f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill1, 16f, 441050, 2f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill1, 18f, 441051, 2f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill1, 5f, 441052, 1.5f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill1, 16f, 441050, 2f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill1, 18f, 441051, 2f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill2, 5f, 451060, 2f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill2, 11f, 440060, 2f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill2, 15f, 450584, 1.5f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill2, 23f, 450584, 1.5f),
        ("Blinkbolt: Twinaxe", Lanvevex.Sim.AttackKind.Skill2, 30f, 450584, 1.5f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill2, 4f, -102563100, 2f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill2, 9f, 451140, 2.5f),
        ("Blinkbolt: Long-hafted Axe", Lanvevex.Sim.AttackKind.Skill2, 24f, 450584, 2f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill1, 15f, -6800, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill1, 24f, -106160900, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill1, 26f, -106163100, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill1, 50f, -6800, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill2, 7f, -106163100, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill2, 7f, -106160900, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill3, 7f, -106163100, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill3, 7f, -106160900, 1.5f),
        ("Weed Cutter", Lanvevex.Sim.AttackKind.Skill3, 32f, -6800, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill1, 0f, 440310, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill1, 12f, -105060900, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill2, 6f, -105063100, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill2, 15f, -105061000, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill3, 9f, -105063100, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill3, 15f, -105061000, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill3, 28f, -105061000, 1.5f),
        ("Dynastic Sickleplay", Lanvevex.Sim.AttackKind.Skill3, 52f, -105061000, 1.5f),
        ("Raptor of the Mists", Lanvevex.Sim.AttackKind.Skill1, 6f, 440705, 1.5f),
        ("Raptor of the Mists", Lanvevex.Sim.AttackKind.Skill2, 6f, 440700, 2f),
        ("Raptor of the Mists", Lanvevex.Sim.AttackKind.Skill2, 6f, -102563100, 2f),
        ("Piercing Throw", Lanvevex.Sim.AttackKind.Skill1, 7f, 451400, 2f),
        ("Piercing Throw", Lanvevex.Sim.AttackKind.Skill1, 32f, -102061000, 1.5f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill1, 8f, 451135, 2f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill1, 10f, 451130, 2f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill1, 23f, -102061100, 1.5f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill2, 0f, 451135, 2f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill2, 0f, 451130, 2f),
        ("Scattershot Throw", Lanvevex.Sim.AttackKind.Skill2, 24f, -102061100, 1.5f),
        ("Flame of the Redmanes", Lanvevex.Sim.AttackKind.Skill1, 10f, 440170, 2f),
        ("Flame of the Redmanes", Lanvevex.Sim.AttackKind.Skill1, 26f, 440172, 2.5f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.Skill1, 39f, 440683, 2.2f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.Skill1, 39f, 440680, 2.2f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.Skill1, 126f, 440681, 2f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.Skill1, 130f, 440682, 3f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.SkillHeavy, 0f, 440683, 1.5f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.SkillHeavy, 24f, 440680, 1.5f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.SkillHeavy, 29f, 440681, 2f),
        ("Black Flame Tornado", Lanvevex.Sim.AttackKind.SkillHeavy, 33f, 440682, 3f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 6f, -103760900, .6f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 12f, -103760900, .6f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 18f, -103760900, .6f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 10f, 440530, 2f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 27f, 440533, 2f),
        ("Ice Spear", Lanvevex.Sim.AttackKind.Skill1, 32f, 440532, 2f),
        ("Hoarfrost Stomp", Lanvevex.Sim.AttackKind.Skill1, 15f, 440150, 2.5f),
        ("Hoarfrost Stomp", Lanvevex.Sim.AttackKind.Skill1, 21f, -6800, 2f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill1, 12f, 450040, 2f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill1, 26f, 450041, 2.5f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill1, 29f, -103660101, 2f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill2, 0f, 450040, 2f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill2, 11f, 450041, 2.5f),
        ("Thunderbolt", Lanvevex.Sim.AttackKind.Skill2, 14f, -103660101, 2f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill1, 4f, 440310, 1.5f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill1, 13f, -106261302, 1.5f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill1, 26f, -106261102, 1.5f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill2, 4f, 440310, 1.5f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill2, 22f, -106260302, 1.5f),
        ("Raging Beast", Lanvevex.Sim.AttackKind.Skill2, 35f, -106261102, 1.5f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 16f, -106261100, 1f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 22f, -106261100, 1f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 31f, -106261100, 1f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 39f, -106261100, 1f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 49f, -106261100, 1f),
        ("Savage Claws", Lanvevex.Sim.AttackKind.Skill1, 68f, -106261100, 1f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill1, 4f, 451041, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill1, 5f, 451045, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill1, 25f, 451041, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill1, 25f, -103962000, 1.5f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill1, 30f, 451044, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill2, 1f, 451040, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill2, 1f, 451043, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill2, 14f, 451041, 2f),
        ("Flame Skewer", Lanvevex.Sim.AttackKind.Skill2, 19f, 451042, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 6f, 441149, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 6f, 524030, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 7f, 441144, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 34f, 524035, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 44f, -102763000, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 51f, 440672, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.Skill1, 52f, -102762000, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.SkillHeavy, 0f, 441149, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.SkillHeavy, 1f, -102763000, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.SkillHeavy, 8f, 440672, 2f),
        ("Flame Spear", Lanvevex.Sim.AttackKind.SkillHeavy, 9f, -102762000, 2f),
    };

    /// <summary>
    /// Maps each source material to its greyed copy, filled by Grey so each material is converted
    /// once. An entry whose copy has since been destroyed is built again.
    /// </summary>
    static readonly Dictionary<Material, Material> Greys = new();
    /// <summary>
    /// Layers that count as someone standing in the way, checked by IceFan before it places a
    /// crystal.
    /// </summary>
    static readonly int Creatures = LayerMask.GetMask(
        "character",
        "character_net",
        "character_ghost",
        "character_noenv",
        "hitbox"
    );
    /// <summary>
    /// Stripped prefab copies keyed by prefab name, mesh flag, kept names and dropped names. Copy
    /// instantiates from these, and Strip builds a missing or destroyed one.
    /// </summary>
    static readonly Dictionary<string, GameObject> Templates = new();
    /// <summary>
    /// Channels above 1 give an HDR violet for the Gravitas and Waves of Darkness ground rings.
    /// </summary>
    static readonly Color Purple = new(.8f, .3f, 1.25f, .85f);
    /// <summary>
    /// First names of prefab lists already reported missing. Fx and Sound share it, so each list is
    /// reported at most once per run.
    /// </summary>
    static readonly HashSet<string> Missing = new();
    static readonly Color WhiteGlow = new(1.6f, 1.65f, 1.8f, .9f);
    static readonly Color PurpleGlow = new(1.3f, .45f, 2.1f, .95f);
    /// <summary>
    /// Shared result buffer for the phantom's capsule query. At most 64 colliders are seen per
    /// query.
    /// </summary>
    static readonly Collider[] Overlap = new Collider[64];
    /// <summary>
    /// Everything the phantom's blade can touch. The Character check at the strike drops anything
    /// that is not a body.
    /// </summary>
    static readonly int Targets = LayerMask.GetMask(
        "character",
        "character_net",
        "character_ghost",
        "hitbox",
        "character_noenv",
        "piece"
    );

    /// <summary>
    /// The fighter's root, used for every position, forward direction and component lookup.
    /// </summary>
    readonly Transform _body;
    readonly GameObject _visual;

    // Each window plays once: how far the action had got comes with it, so
    // a swing that restarts replays what it passes over.
    Lanvevex.Sim.ActionId _act;
    /// <summary>
    /// The previous call's attack state: whether it was attacking, with which id, and at what
    /// frame. The frame is -1 when idle, so a new attack's frame-0 triggers still pass the test
    /// from &lt; frame.
    /// </summary>
    bool _acting;
    float _f = -1f;

    /// <summary>
    /// Multiplier on incoming damage, read by the caller after Update. It is reset to 1 on every
    /// call and set to BraceTaken only while the brace window is open.
    /// </summary>
    public float DamageTaken { get; private set; } = 1f;
    /// <summary>
    /// Both start at -1, so the test now &gt;= from &amp;&amp; now &lt; to is false until a Stamp
    /// sets them.
    /// </summary>
    float _braceFrom = -1f,
        _braceTo = -1f; // wall-clock, so the taken share doesn't follow its ends
    /// <summary>
    /// BraceFrom and BraceTo are action frames, turned into seconds at 30 frames per second where
    /// the window is set.
    /// </summary>
    const float BraceFrom = 6f,
        BraceTo = 30f,
        BraceTaken = .6f; // share of incoming damage passing through

    public SkillFx(Transform body, GameObject visual)
    {
        _body = body;
        _visual = visual;
    }

    /// <summary>
    /// Supplies the skeleton pieces once the body is built; until then the phantom pose, the
    /// left-hand copy, the hand fire and the phantom blade all find nulls and skip. It may be
    /// called again to rebind.
    /// </summary>
    public void Bind(
        List<Transform>? bones,
        Transform? rightAttach,
        Transform? leftAttach,
        Transform? hips,
        PoseAt? pose
    )
    {
        _poseBones = bones;
        _rightAttach = rightAttach;
        _leftAttach = leftAttach;
        _hips = hips;
        _pose = pose;
    }
    Transform? _rightAttach,
        _leftAttach,
        _hips;
    List<Transform>? _poseBones;
    PoseAt? _pose; // the caller's arm pose, for the phantom's overrides

    /// <summary>
    /// Fills local with one rotation per bone of the list given to Bind, for the given frame. It
    /// returns false when it has no pose. Hips comes back in the body's own space.
    /// </summary>
    public delegate bool PoseAt(
        float frame,
        Quaternion[] local,
        out Vector3 hips,
        out Quaternion right,
        out Quaternion left
    );

    /// <summary>
    /// Returns null for an index below zero or past the skill table, so callers compare names
    /// against null rather than fail.
    /// </summary>
    static string? SkillOf(Lanvevex.Sim.ActionId id) =>
        id.Skill < 0 || id.Skill >= Lanvevex.Sim.ErData.Skills.Length
            ? null
            : Lanvevex.Sim.ErData.Skills[id.Skill].Name;

    // A copy of the blade in the left hand; and whether its trail has been laid yet
    readonly Combat.Blade _copyBlade = new();
    /// <summary>
    /// Makes Combat.LightningTrails run once per left copy. It is reset whenever the copy blade is
    /// cleared.
    /// </summary>
    bool _copyTrailed;

    /// <summary>
    /// Frame of the Black Flame Tornado first part from which the right weapon takes the black fire
    /// coat.
    /// </summary>
    const float BlackFlameFrom = 33f;

    // Tells whether a renderer or light was hidden by its owner, so a blink
    // doesn't bring it back
    public Func<Transform, bool>? HiddenByOwner;

    /// <summary>
    /// Exactly what Blink turned off, so it turns back on only those. A non-empty _hidden is what
    /// marks the blink as on.
    /// </summary>
    readonly List<Renderer> _hidden = new();
    readonly List<Behaviour> _hiddenLights = new();
    ParticleSystem? _bolt;
    Light? _boltLight;

    const float VacuumChargeFrom = 16f;
    /// <summary>
    /// A blade from the right blade's base toward its tip, grown by the Vacuum Slice charge. While
    /// it grows, Glow follows it instead of the full blade.
    /// </summary>
    readonly Combat.Blade _rising = new();

    /// <summary>
    /// One bit per Combat.FrameBullets index, set once that bullet's window has played in the
    /// current action. It is cleared when a fresh action starts.
    /// </summary>
    int _bulletsShown;
    /// <summary>
    /// Frame of Lightning Slash's first part at which the sky bolt strikes the blade tip.
    /// </summary>
    const float RaiseBolt = 25f;

    /// <summary>
    /// Inactive parent of every Copy template, kept across scene loads. Templates under it stay
    /// hidden, while copies made from them come out active.
    /// </summary>
    static GameObject? _templateHolder;

    /// <summary>
    /// The item the outside Coat applies to. Null lets it apply to the right blade whatever it
    /// holds.
    /// </summary>
    public ItemDrop.ItemData? CoatItem;
    const float RingLift = .5f;

    /// <summary>
    /// One coat per hand. Each rebuilds itself when its element or host changes.
    /// </summary>
    readonly CoatLook _coatRight = new();
    readonly CoatLook _coatLeft = new();

    /// <summary>
    /// Runs once per frame per fighter. shoot turns a hit and a factor into a strike callback for a
    /// live shot, or null. boost, when given, overrides the skill glow. aim supplies the pitch for
    /// aimed shots.
    /// </summary>
    public void Update(
        Lanvevex.Sim.Player? p,
        Combat.Blade? right,
        Combat.Blade? left,
        bool local,
        Func<Lanvevex.Sim.Hit, float, Func<Collider, Vector3, bool>?>? shoot,
        float? boost,
        Vector3? aim
    )
    {
        // Only an attack action counts. Any other state, or a null player, leaves acting false and
        // f at -1.
        var acting = p?.State == Lanvevex.Sim.StateKind.Act && p.Act.Id.IsAttack;
        // Fresh when an attack begins, when the id changes, or when the frame runs backwards. For
        // example, the same id at frame 2 after frame 40 is a restart and counts as fresh.
        var fresh = acting && (!_acting || p!.Act.Id != _act || p.Act.F < _f);
        var from = fresh ? -1f : _f; // a restart replays what it passes over
        var f = acting ? p!.Act.F : -1f;
        // The phantom ends when attacking stops or any fresh attack begins. Started, just below,
        // may then raise a new one.
        if ((!acting && _acting) || fresh)
            EndPhantom();
        if (fresh)
            Started(p!.Act.Id);
        // Stored before the brace check, which relies on _f already holding this frame.
        _acting = acting;
        _act = acting ? p!.Act.Id : default;
        _f = f;

        // Reset each call; only the brace window below lowers it again.
        DamageTaken = 1f;
        var skill = acting ? SkillOf(p!.Act.Id) : null;
        // Most effects below run only for a full skill, as judged by Player.FullSkill.
        var full = acting && Lanvevex.Sim.Player.FullSkill(p!.Act.Id);
        if (fresh && full && skill == "Stamp" && p!.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill1)
        {
            // The brace window is set once, when a full Stamp first part starts, and is turned into
            // wall-clock times from the frame it starts on. _f already holds that frame here. For
            // a start at frame 0 the span is now + 6/30 to now + 30/30, so .2 s to 1 s. For a
            // start at frame 3 it is .1 s to .9 s.
            _braceFrom = Time.time + (BraceFrom - _f) / 30f;
            _braceTo = Time.time + (BraceTo - _f) / 30f;
        }
        // Checked on every call, acting or not, so a set window runs out on wall-clock time even
        // if the Stamp is cut short.
        var braced = Time.time >= _braceFrom && Time.time < _braceTo;
        if (braced)
            DamageTaken = BraceTaken;

        if (full)
        {
            // Each hit window of the current action. A Throw of 3 marks a bullet, and any other
            // value a melee hit.
            var hits = p!.Act.Id.Def().Hits;
            for (var i = 0; i < hits.Length; i++)
            {
                // A hit's start fires its Window once as the frame passes it. For example, from 10
                // to f 12 fires a hit starting at 11, and the next call from 12 does not.
                if (from < hits[i].From && f >= hits[i].From)
                    Window(p, skill!, hits, i, shoot, right, aim);
                // Only the first bullet hit of Gravitas, found by FindIndex, gets the ring, 8
                // frames ahead of it. For example, a bullet at frame 28 raises the ring as the
                // frame passes 20.
                if (skill == "Gravitas" && hits[i].Throw == 3)
                    if (
                        Array.FindIndex(hits, o => o.Throw == 3) == i
                        && from < hits[i].From - 8f
                        && f >= hits[i].From - 8f
                    )
                    {
                        // Centred on the ground under the right blade's tip, or 1.5 m ahead
                        // without a valid blade, and lifted by RingLift.
                        GroundRing.Make(
                            Tip(right) + Vector3.up * RingLift,
                            7f,
                            Purple,
                            0f,
                            1.75f,
                            true
                        );
                        Plugin.Trace(
                            $"skill fx: gravitas ring at frame {f:0.0} (bullet {hits[i].From})"
                        );
                    }
            }
            // Cleared before the loop so a restarted action shows its bullets again.
            if (fresh)
                _bulletsShown = 0;
            // Each extra bullet entry for this skill and action kind plays once, when
            // Combat.BulletDue says it is due between from and f.
            for (var i = 0; i < Combat.FrameBullets.Length; i++)
            {
                var b = Combat.FrameBullets[i];
                if (
                    b.skill == skill
                    && b.kind == p.Act.Id.Kind
                    && (_bulletsShown & (1 << i)) == 0
                    && Combat.BulletDue(b, from, f, right)
                )
                {
                    _bulletsShown |= 1 << i;
                    // A one-entry bullet hit two frames long at the entry's frame, with no shoot,
                    // sends Window down its bullet branch without a live strike.
                    Window(
                        p,
                        skill!,
                        [new Lanvevex.Sim.Hit { From = b.frame, To = b.frame + 2f, Throw = 3 }],
                        0,
                        null,
                        right,
                        aim
                    );
                }
            }
            // Thunderbolt raises a second bolt at the foe, 15 frames early
            if (skill == "Thunderbolt")
                foreach (var h in p.Act.Id.Def().Hits)
                {
                    var due = h.From - 15f;
                    if (h.Throw == 3 && from < due && f >= due)
                    {
                        // The ground under a live target's centre, or else 7 m ahead of the body
                        // and 1 m up.
                        var at = Combat.GroundAt(
                            Target != null && !Target.IsDead()
                                ? Target.GetCenterPoint()
                                : _body.position + _body.forward * 7f + Vector3.up
                        );
                        // The area effect without its shockwave sound, with its delay kept, so the
                        // bolt lands half a second after it is made.
                        OneBolt(Copy("fx_himminafl_aoe", at, false, null, "sfx_shockwave (1)"), true);
                    }
                }

            // Lightning Slash's first part calls its bolt down onto the blade tip when frame 25 is
            // passed, and only when the right blade is valid.
            if (
                skill == "Lightning Slash"
                && p.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill1
                && from < RaiseBolt
                && f >= RaiseBolt
                && right is { Valid: true }
            )
                SkyBolt(right.B);

            // The game's own sounds at their frames
            var self = _body.GetComponent<Character>();
            // Matches every table entry, so two sounds on the same frame both play.
            foreach (var sfx in ErSkillSounds)
            {
                // The two violet sounds turn the glow violet PurpleLead frames early, for
                // PurpleGlowFor plus a sixth of a second. For example, the Gravitas entry at 28
                // turns violet as the frame passes 23, for about 1.37 s. This check compares the
                // raw action kind.
                if ((sfx.id == 440070 || sfx.id == 440630) && sfx.skill == skill && sfx.kind == p.Act.Id.Kind && from < sfx.frame - PurpleLead && f >= sfx.frame - PurpleLead)
                {
                    _purpleUntil = Time.time + PurpleGlowFor + 1f / 6f;
                    Plugin.Trace(
                        $"skill fx: violet at frame {f:0.0} (sound {sfx.id} at {sfx.frame})"
                    );
                }
                // Sounds match the kind as mapped by Player.AsFirst, unlike the violet check
                // above, and each plays once as its frame is passed.
                if (
                    sfx.skill == skill && sfx.kind == Lanvevex.Sim.Player.AsFirst(p.Act.Id.Kind)
                    && from < sfx.frame && f >= sfx.frame
                )
                    ErSounds.PlayEffect(self, sfx.id, 0f, sfx.delay);
            }
        }

        Smoke(braced);
        BodyCoat(full && skill == "Lightning Ram");
        // A boost from outside wins outright
        var strength = GlowStrength(p, skill, full, fresh, boost);
        // Start from the outside coat and its item; the forced coats below may replace both.
        var coat = Coat;
        var coating = CoatItem;
        // Blinkbolt variants in their second part, the Thunderbolt, and Black Flame Tornado force
        // their own coat onto the right weapon. They replace any coat set from outside.
        var blinkSecond = full && (skill?.StartsWith("Blinkbolt:") ?? false)
            && p!.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill2;
        // The Black Flame Tornado first part takes on the black fire only from frame 33. Its other
        // kinds carry it throughout.
        var tornado = full && skill == "Black Flame Tornado"
            && (p!.Act.Id.Kind != Lanvevex.Sim.AttackKind.Skill1 || f >= BlackFlameFrom);
        // Forcing needs a right item. Making coating that item lets the right blade pass the item
        // test at the coat call.
        if (((full && skill == "Thunderbolt") || tornado || blinkSecond) && right?.Item != null)
        {
            coat = tornado ? Combat.Element.BlackFire : Combat.Element.Lightning;
            coating = right.Item;
        }

        // The charge throw holds a copy of the weapon in the left hand until
        // its throw leaves
        var throwing = false;
        // The left copy lasts until the first bullet frame. With no bullet, FindIndex gives -1 and
        // nothing is held.
        if (full && skill == "Scattershot Throw")
        {
            var first = Array.FindIndex(p!.Act.Id.Def().Hits, h => h.Throw == 3);
            throwing = first >= 0 && f < p.Act.Id.Def().Hits[first].From;
        }

        // The Twinaxe's second part also holds a copy, and its blade lays lightning trails.
        var blinkPair = full && skill == "Blinkbolt: Twinaxe"
            && Lanvevex.Sim.Player.AsFirst(p!.Act.Id.Kind) == Lanvevex.Sim.AttackKind.Skill2;
        // A paired item gets no copy.
        throwing = (throwing || blinkPair) && !Hands.IsPair(right?.Item);
        // LeftCopy must run before CopyBlade, which maps the right blade onto the copy it made or
        // cleared.
        LeftCopy(throwing ? right?.Item : null);
        CopyBlade(right, blinkPair);

        var fineRight = right != null
            && right.Item != null
            && right.Instance == null; // the player's kept weapon has its own coat
        // The right blade shows the coat when its item is the coated one or no item is named. A
        // weapon with no instance hangs the coat on the right attach point instead. The result
        // tells whether it is shown.
        var coatingRight = _coatRight.Show(
            right != null && (right.Item == coating || coating == null)
                ? coat
                : Combat.Element.None,
            right,
            anchor: fineRight ? _rightAttach : null
        );
        // The left blade's item, or the right item when it is a pair.
        var pairedItem = left?.Item ?? (right != null && Hands.IsPair(right.Item) ? right.Item : null);
        // The left coat anchors to the hand when the left blade has no instance of its own or
        // shares the right one's.
        var pairedFine = left != null
            && pairedItem != null
            && (left.Instance == null || left.Instance == right?.Instance);
        // While the left copy's blade is live, the left coat follows it and is chosen by the right
        // item.
        if (_copyBlade.Valid)
            _coatLeft.Show(
                right!.Item == coating ? coat : Combat.Element.None,
                _copyBlade
            );
        else
            _coatLeft.Show(
                left != null && pairedItem != null && pairedItem == coating ? coat : Combat.Element.None,
                left,
                anchor: pairedFine ? _leftAttach : null
            );
        var purple = Time.time < _purpleUntil;
        // A faint glow in the coat's own colour, for a coat that is set but not shown on the right
        // blade, with no violet and no skill glow. Frost and None get the white glow.
        var plain = !purple
            && strength <= 0
            && coat != Combat.Element.None
            && coat != Combat.Element.Frost
            && !coatingRight;
        var blade = Combat.ElementColour(coat);
        // Half the element colour at .45 alpha. For example, a fire coat not showing glows at .15
        // strength in darkened fire.
        var calm = plain
            ? new Color(blade.r * .5f, blade.g * .5f, blade.b * .5f, .45f)
            : WhiteGlow;
        // Vacuum Slice's charge rises along the blade until its release
        var raising = -1f;
        if (
            full && skill == "Vacuum Slice"
            && p!.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill1
            && right is { Valid: true }
        )
        {
            var hits = p.Act.Id.Def().Hits;
            // The charge ends at the first hit's start, or at frame 45 when the action has no
            // hits.
            var charge = hits.Length > 0 ? hits[0].From : 45f;
            // Runs 0 to 1 across frames 16 up to the charge end, and -1 outside it. For example,
            // with the end at 45, frame 30.5 gives (30.5-16)/29 = .5, so the glow reaches halfway
            // up the blade.
            raising = f >= VacuumChargeFrom && f < charge ? Mathf.InverseLerp(VacuumChargeFrom, charge, f) : -1f;
        }
        if (raising >= 0)
        {
            _rising.Item = right!.Item;
            _rising.Instance = right.Instance;
            // At least 8% of the blade, so the glow has a length from the first charged frame.
            _rising.Move(right.A, Vector3.Lerp(right.A, right.B, Mathf.Max(raising, .08f)));
            Glow(1f, _rising, null, WhiteGlow); // strength 1: the blade is the charge
        }
        else
            Glow(
                purple ? 1f : plain ? .15f : strength,
                right,
                left,
                purple ? PurpleGlow : calm
            );
        // Phantom returns at once when no phantom exists, and otherwise moves it, fades it and
        // lets it strike.
        Phantom(p!, skill, full, f, from, right, shoot);

        var def = acting ? p!.Act.Id.Def() : null;
        // The body vanishes while Blinkbolt's first chain part is inside its invulnerable frames.
        // def is only read when full, which implies acting.
        Blink(
            full
                && (skill?.StartsWith("Blinkbolt") ?? false)
                && Lanvevex.Sim.Player.ChainPart(p!.Act.Id) == 1
                && f >= def!.IframesFrom
                && f < def.IframesTo
        );

        // The Bloody Slash's trail along each blade while it strikes
        var blood = false;
        // Each melee hit bleeds from one frame before its start to two after its end. For example,
        // a hit over 13 to 16 bleeds from 12 to 18.
        if (full && skill == "Bloody Slash")
            foreach (var h in p!.Act.Id.Def().Hits)
                blood |= h.Throw != 3 && f >= h.From - 1f && f <= h.To + 2f;
        BloodBlade(0, blood, right);
        // The left blade bleeds only when it holds the same item as the right, or the right item
        // is a pair.
        BloodBlade(
            1,
            blood && left is { Valid: true }
                && ((left.Item != null && left.Item == right?.Item) || (right != null && Hands.IsPair(right.Item))),
            left
        );

        // The left hand's fire: around Flaming Strike's raise, and across
        // Flame Skewer's flurry
        var flame = false;
        // The fire spans 8 frames before to 12 after the first bullet. Without a bullet it falls
        // back to frame 18, giving 10 to 30.
        if (full && skill == "Flaming Strike" && p!.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill1)
        {
            var hits = p.Act.Id.Def().Hits;
            var raise = Array.FindIndex(hits, h => h.Throw == 3);
            var due = raise >= 0 ? hits[raise].From : 18f;
            flame = f >= due - FlameBefore && f <= due + FlameAfter;
        }
        if (full && skill == "Flame Skewer" && p!.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill2)
        {
            // From 4 frames before the first bullet hit to 10 after the last one ends. With no
            // bullet hits there is no fire.
            var hits = p.Act.Id.Def().Hits.Where(h => h.Throw == 3).ToArray();
            flame = hits.Length > 0 && f >= hits[0].From - 4f && f <= hits.Last().To + 10f;
        }
        // Flame Skewer's flurry burns at 650 particles a second, the rest at 600.
        FlameHand(
            flame,
            full && skill == "Flame Skewer" ? SkewerRate : FlameRate,
            f
        );
    }

    // Turns a copied effect's particles white, keeping their alpha, so a tint
    // colours them
    public static void Whiten(GameObject root)
    {
        // Includes inactive children, so parts switched on later are whitened too.
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            var start = main.startColor;
            var alpha = Mathf.Max(start.color.a, start.colorMax.a);
            // Keeps the stronger of the two start alphas. A zero alpha becomes 1 rather than
            // leaving the particles invisible.
            main.startColor = new Color(1f, 1f, 1f, alpha > 0f ? alpha : 1f);
            var col = ps.colorOverLifetime;
            // Colour keys become white while the alpha keys stay, so fades over life are kept.
            if (col.enabled && col.color.gradient != null)
            {
                var white = new Gradient();
                white.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    col.color.gradient.alphaKeys
                );
                col.color = white;
            }
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Shared materials are swapped for cached grey copies, so the source assets are not
            // changed.
            if (renderer != null)
                renderer.sharedMaterial = Grey(renderer.sharedMaterial);
        }
    }

    /// <summary>
    /// Builds a copy of a material whose texture and tint carry brightness only, so a tint can
    /// colour it. Results are cached in Greys.
    /// </summary>
    static Material? Grey(Material? m)
    {
        if (m == null)
            return null;
        if (Greys.TryGetValue(m, out var grey) && grey != null)
            return grey;
        // Gradient-mapped shaders colour by brightness: they become plain
        // sprites with the brightness in the alpha
        var mapped = m.shader != null && m.shader.name.Contains("Gradient Mapped");
        // A gradient-mapped material becomes a Sprites/Default one; any other is copied as it is.
        if (mapped)
        {
            if (!_unlit)
                _unlit = Shader.Find("Sprites/Default");
            grey = new Material(_unlit);
        }
        else
            grey = new Material(m);
        var tex = m.mainTexture;
        if (tex != null)
        {
            // Reading back through a render texture fetches pixels even from a texture that is not
            // marked readable.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var was = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true);
            copy.ReadPixels(new Rect(0f, 0f, tex.width, tex.height), 0, 0);
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(rt);
            var pixels = copy.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                // v is the brightest channel. For example, pixel (200, 100, 50, 128) becomes (255,
                // 255, 255, 100) when mapped, since 200*128/255 is 100, and (200, 200, 200, 128)
                // when not.
                var v = Math.Max(pixels[i].r, Math.Max(pixels[i].g, pixels[i].b));
                pixels[i] = mapped
                    ? new Color32(255, 255, 255, (byte)(v * pixels[i].a / 255))
                    : new Color32(v, v, v, pixels[i].a);
            }
            copy.SetPixels32(pixels);
            // The copy was made with mipmaps, so Apply(true) rebuilds them from the new pixels.
            copy.Apply(true);
            copy.wrapMode = tex.wrapMode;
            grey.mainTexture = copy;
            grey.mainTextureScale = m.mainTextureScale;
            grey.mainTextureOffset = m.mainTextureOffset;
        }
        // The new sprite material keeps the source's draw order.
        if (mapped)
            grey.renderQueue = m.renderQueue;
        // Each tint becomes the grey of its brightest channel with its alpha kept. For example,
        // (1, .5, .2, .8) becomes (1, 1, 1, .8).
        foreach (var key in new[] { "_TintColor", "_Color" })
            if (grey.HasProperty(key))
            {
                var c = grey.GetColor(key);
                var n = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                grey.SetColor(key, new Color(n, n, n, c.a));
            }
        Greys[m] = grey;
        return grey;
    }

    /// <summary>
    /// Ends the blink, the left copy, both coats and the body coat. Glow, smoke, hand fire and any
    /// phantom are left to Update and Destroy.
    /// </summary>
    public void End()
    {
        Blink(false);
        LeftCopy(null);
        _copyBlade.Clear();
        _copyTrailed = false;
        _coatRight.Clear();
        _coatLeft.Clear();
        BodyCoat(false);
    }

    void CopyBlade(Combat.Blade? right, bool trails)
    {
        // No copy, or a right blade without a live instance, clears the copy blade and its trail
        // flag.
        if (_leftCopy == null || right == null || !right.Valid || right.Instance == null)
        {
            _copyBlade.Clear();
            _copyTrailed = false;
            return;
        }
        // the copy sits at the same attach point, so the blade's points map
        // through the two transforms
        var from = right.Instance.transform;
        var to = _leftCopy.transform;
        _copyBlade.Item = right.Item;
        _copyBlade.Instance = _leftCopy;
        _copyBlade.Move(
            to.TransformPoint(from.InverseTransformPoint(right.A)),
            to.TransformPoint(from.InverseTransformPoint(right.B))
        );
        // Trails are laid once per copy, on the first call that asks for them.
        if (trails && !_copyTrailed)
        {
            _copyTrailed = true;
            Combat.LightningTrails(_copyBlade, true);
        }
    }

    // The blink: a flash, the body's renderers and lights hidden while it
    // lasts, and a crackle of bolts where it travels
    void Blink(bool on)
    {
        // Only a change of state flashes. Staying on emits another crackle each call; staying off
        // does nothing.
        var hidden = _hidden.Count > 0;
        if (on == hidden)
        {
            if (on)
                BoltAlong();
            return;
        }
        var at = _body.position + Vector3.up * 1f;
        // The flash comes both when the body vanishes and when it returns.
        LightFlash.On(Visual("fx_himminafl_hit", at), 0f);
        if (on)
        {
            foreach (var r in _body.GetComponentsInChildren<Renderer>())
                if (r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            // A LightLod and its light are each recorded when enabled, and turned back on
            // together.
            foreach (var l in _body.GetComponentsInChildren<Light>())
            {
                var lod = l.GetComponent<LightLod>();
                if (lod != null && lod.enabled)
                {
                    lod.enabled = false;
                    _hiddenLights.Add(lod);
                }
                if (l.enabled)
                {
                    l.enabled = false;
                    _hiddenLights.Add(l);
                }
            }
            BoltAlong();
            return;
        }
        // Destroyed objects are skipped, and so is anything HiddenByOwner reports as hidden by its
        // owner.
        foreach (var r in _hidden)
            if (r != null && !(HiddenByOwner?.Invoke(r.transform) ?? false))
                r.enabled = true;
        _hidden.Clear();
        foreach (var l in _hiddenLights)
            if (l != null && !(HiddenByOwner?.Invoke(l.transform) ?? false))
                l.enabled = true;
        _hiddenLights.Clear();
        // The crackle's light goes dark; its particles finish their own lives.
        if (_boltLight != null)
            _boltLight.intensity = 0f;
    }

    /// <summary>
    /// Built lazily as one unparented world-space system with a child point light. Each call moves
    /// it to chest height, lights it at 3 and emits 40 sparks around it.
    /// </summary>
    void BoltAlong()
    {
        if (_bolt == null)
        {
            // Sized for 2000 particles, so a long blink at 40 sparks a frame keeps its sparks.
            _bolt = Particles(null, "LanvevexBlinkbolt", new Color(.55f, .85f, 1f, 1f), .12f, .35f, 1.5f);
            var main = _bolt.main;
            main.maxParticles = 2000;
            _boltLight = new GameObject("Light").AddComponent<Light>();
            _boltLight.transform.SetParent(_bolt.transform, false);
            _boltLight.type = LightType.Point;
            _boltLight.color = new Color(.5f, .8f, 1f);
            _boltLight.range = 6f;
        }
        var at = _body.position + Vector3.up * 1f;
        _bolt.transform.position = at;
        _boltLight!.intensity = 3f;
        var emit = new ParticleSystem.EmitParams();
        for (var i = 0; i < 40; i++)
        {
            emit.position = at
                + UnityEngine.Random.insideUnitSphere * .5f
                + Vector3.up * UnityEngine.Random.Range(-.6f, .6f);
            emit.velocity = UnityEngine.Random.insideUnitSphere * 1.5f;
            emit.startSize = UnityEngine.Random.Range(.04f, .14f);
            _bolt.Emit(emit, 1);
        }
    }

    // The left hand's torch fire: shown while the window is open and the hand
    // sweeps fast enough
    Vector3 _handWas;
    bool _handKnown, _noFlame;
    ParticleSystem? _flame;
    Light? _flameLight;

    const float FlameBefore = 8f,
        FlameAfter = 12f,
        FlameSweep = 2.5f; // m/s the hand must move for the fire to show
    const float FlameRate = 600f,
        SkewerRate = 650f;

    void FlameHand(bool on, float rate, float frame)
    {
        // Measured in the body's own space, so walking or turning does not count as a sweep.
        var now = _leftAttach != null ? _body.InverseTransformPoint(_leftAttach.position) : Vector3.zero;
        // Speed over the last frame. It is zero on the first known frame or when no time has
        // passed. For example, .05 m in 1/60 s gives 3 m/s, above FlameSweep, so the fire shows.
        var speed = _handKnown && Time.deltaTime > 0 ? (now - _handWas).magnitude / Time.deltaTime : 0f;
        _handWas = now;
        // Without a left attach the next frame has no previous point and reads zero speed.
        _handKnown = _leftAttach != null;
        var painted = on && speed >= FlameSweep;
        if (on)
            Plugin.Trace(
                $"skill fx: flame hand frame {frame:0.0} speed {speed:0.0} m/s {(painted ? "on" : "off")}"
            );

        // The fire is built only when first needed. _noFlame stops further attempts once TorchFire
        // has failed.
        if (_flame == null)
        {
            if (!painted || _leftAttach == null || _noFlame)
                return;
            _flame = TorchFire("LanvevexFlameHand");
            if (_flame == null)
            {
                _noFlame = true; // no torch fire to take it from: retry never
                return;
            }
            // Faster and shorter-lived than TorchFire's own 6.8 to 8.8 m/s and .4 to .55 s.
            var fm = _flame.main;
            fm.startSpeed = new ParticleSystem.MinMaxCurve(9f, 11.5f);
            fm.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .4f);
            _flameLight = new GameObject("Light").AddComponent<Light>();
            _flameLight.transform.SetParent(_flame.transform, false);
            _flameLight.transform.localPosition = Vector3.forward * 2f;
            _flameLight.type = LightType.Point;
            _flameLight.color = new Color(1f, .55f, .15f);
            _flameLight.range = 4f;
            _flameLight.intensity = 0f;
        }
        // 15 cm ahead of the hand, pointing along the body's forward and tipped slightly up.
        if (_leftAttach != null)
            _flame.transform.SetPositionAndRotation(
                _leftAttach.position + _body.forward * .15f,
                Quaternion.LookRotation(_body.forward + Vector3.up * .05f)
            );
        var em = _flame.emission;
        // Switching emission off lets flames already out finish rather than vanish.
        em.enabled = painted;
        em.rateOverTime = rate;
        if (painted && !_flame.isPlaying)
            _flame.Play(true);
        // The light eases toward 3 or 0 at 12 per second, so a full change takes a quarter second.
        _flameLight!.intensity = Mathf.MoveTowards(
            _flameLight.intensity,
            painted ? 3f : 0f,
            Time.deltaTime * 12f
        );
    }

    // Dyrnwyn's torch fire, copied whole and reshaped into a forward cone.
    // Null without Dyrnwyn loaded.
    public static ParticleSystem? TorchFire(string name)
    {
        // The fire child inside the torch sword prefab. A null at either step gives null.
        Transform? source = ObjectDB.instance?.GetItemPrefab("SwordDyrnwyn")
            ?.transform.Find("attach/Burny vfx/fx_Torch_Basic");
        if (source == null)
        {
            Plugin.Report("skill fx: no Dyrnwyn torch fire");
            return null;
        }
        // An unparented copy; the caller positions it and owns it.
        var copy = UnityEngine.Object.Instantiate(source.gameObject);
        copy.name = name;
        // The fire object is inactive in the source asset too: the whole
        // chain comes on
        foreach (var t in copy.GetComponentsInChildren<Transform>(true))
            t.gameObject.SetActive(true);
        var ps = copy.GetComponent<ParticleSystem>();

        var main = ps.main;
        // World space, so flames already out stay behind as the emitter moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = new ParticleSystem.MinMaxCurve(6.8f, 8.8f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(.4f, .55f);
        // Velocity limits, over-life velocity and inherited velocity are all off, so start speed
        // and the cone alone shape the flight.
        var lim = ps.limitVelocityOverLifetime;
        lim.enabled = false;
        var vel = ps.velocityOverLifetime;
        vel.enabled = false;
        var inherit = ps.inheritVelocity;
        inherit.enabled = false;
        // Doubles whatever start size the torch had, then lets up to 2000 flames live at once.
        main.startSizeMultiplier *= 2f;
        main.maxParticles = 2000;
        // The flames rise, as the game's do
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-.15f);
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 30f;
        shape.radius = .08f;
        shape.scale = Vector3.one;
        var em = ps.emission;
        em.rateOverTime = 260f;
        em.rateOverDistance = 0f;
        // swelling over each flame's life
        var som = ps.sizeOverLifetime;
        som.enabled = true;
        // Each flame grows from .5 to 2.2 times its start size over its life.
        som.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .5f, 1f, 2.2f));
        return ps;
    }

    public const float RedmaneSpeed = 11f;

    // Flame of the Redmanes' blast: a wide cone of fire ahead of the chest,
    // with its flare
    void RedmaneFlames()
    {
        // Returns at once when no torch fire exists to copy.
        var ps = TorchFire("LanvevexRedmanes");
        if (ps == null)
            return;
        // Faster, wider and denser than TorchFire's defaults, at 1400 flames a second.
        var main = ps.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 13f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, .6f);
        main.startSizeMultiplier *= 2.5f;
        main.maxParticles = 4000;
        var shape = ps.shape;
        shape.angle = 38f;
        shape.radius = .3f;
        var em = ps.emission;
        em.rateOverTime = 1400f;
        // Chest height, half a metre ahead, pointing forward and tipped slightly down.
        ps.transform.SetPositionAndRotation(
            _body.position + Vector3.up * 1.1f + _body.forward * .5f,
            Quaternion.LookRotation(_body.forward - Vector3.up * .05f)
        );
        var flare = new GameObject("Light").AddComponent<Light>();
        flare.transform.SetParent(ps.transform, false);
        flare.transform.localPosition = Vector3.forward * 3f;
        flare.type = LightType.Point;
        flare.color = new Color(1f, .55f, .15f);
        flare.range = 9f;
        flare.intensity = 4f;
        ps.Play();
        // The system and its flare light go to Flare.Make with .35 and 1.
        Flare.Make(ps, flare, .35f, 1f);
    }

    // Hoarfrost Stomp's fan: five rows of ice crystals, each wider and
    // further out, each a little later
    public const float IceFirst = 1.2f,
        IceRow = 1.25f,
        IceRowEvery = .07f,
        IceRise = .12f;

    /// <summary>
    /// Places rows w = 0 to 4, with w + 1 crystals in row w, so at most 15 crystals.
    /// </summary>
    void IceFan()
    {
        // Forward flattened onto the ground, so a tilted body still fans level.
        var dir = Vector3.ProjectOnPlane(_body.forward, Vector3.up).normalized;
        var sideways = Vector3.Cross(Vector3.up, dir);
        for (var w = 0; w < 5; w++)
        {
            // Rows reach 1.2, 2.45, 3.7, 4.95 and 6.2 m, and half-widths grow from .3 by .35 per
            // row, reaching 1.7 m.
            var reach = IceFirst + w * IceRow;
            var half = .3f + w * .35f; // bigger with reach, and a wider taper
            // The middle crystal of each row, i == crystals / 2, is the one flagged in
            // IceCrystal.Make.
            var crystals = 1 + w;
            // For example, row 2 has 3 crystals at about -1, 0 and +1 m across, each within .15 m
            // of that; the middle one, i = 1, is flagged.
            for (var i = 0; i < crystals; i++)
            {
                // evenly along the row, with a little wobble to either side
                var spread = crystals == 1
                    ? 0f
                    : Mathf.Lerp(-half, half, (float)i / (crystals - 1))
                      + UnityEngine.Random.Range(-.15f, .15f);
                // The terrain height found from a point 1 m above the spot, after up to .2 m of
                // random jitter in reach.
                var there = Combat.TerrainAt(
                    _body.position
                    + dir * (reach + UnityEngine.Random.Range(-.2f, .2f))
                    + sideways * spread
                    + Vector3.up
                );
                // no crystal inside anyone standing there
                if (!Physics.CheckSphere(
                    there + Vector3.up * .5f,
                    .5f,
                    Creatures,
                    QueryTriggerInteraction.Ignore
                ))
                    IceCrystal.Make(there, w * IceRowEvery, UnityEngine.Random.Range(.28f, .4f), i == crystals / 2);
            }
        }
    }

    // A prefab's copy reduced to its particles and lights, inactive
    public static GameObject? Stripped(string prefabName)
    {
        // Returns null and reports when the scene has no such prefab.
        var prefab = ZNetScene.instance?.GetPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Report("skill fx: no " + prefabName);
            return null;
        }
        // Copied under an inactive holder, so none of the copy's scripts wake before they are
        // removed.
        var holder = new GameObject("LanvevexStrippedHolder");
        holder.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
        // Everything but transforms, particle systems, their renderers and lights is removed.
        // Unlike Strip, audio is dropped too.
        foreach (var c in copy.GetComponentsInChildren<Component>(true))
            if (c is not (Transform or ParticleSystem or ParticleSystemRenderer or Light))
                UnityEngine.Object.DestroyImmediate(c);
        // Particle objects inactive in the asset are switched on, so the whole effect runs once
        // the copy is.
        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            ps.gameObject.SetActive(true);
        // Handed back inactive and unparented; the caller sets it up and then activates it.
        copy.SetActive(false);
        copy.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(holder);
        return copy;
    }

    // The blob's fog alone, denser and tighter
    static void Fog(string prefab, Vector3 at)
    {
        // Nothing happens if the blob prefab is missing.
        var fog = Stripped(prefab);
        if (fog == null)
            return;
        fog.name = "LanvevexFog";
        fog.transform.position = at;
        foreach (var ps in fog.GetComponentsInChildren<ParticleSystem>(true))
        {
            var em = ps.emission;
            // Only the system named "ooz (1)" keeps emitting; every other system is silenced.
            if (ps.name != "ooz (1)")
            {
                em.enabled = false;
                continue;
            }
            // Each burst is set to 1.8 times its upper count. For example, a burst of 20 becomes
            // 36.
            var bursts = new ParticleSystem.Burst[em.burstCount];
            em.GetBursts(bursts);
            for (var i = 0; i < bursts.Length; i++)
                bursts[i].count = new ParticleSystem.MinMaxCurve(bursts[i].count.constantMax * 1.8f);
            em.SetBursts(bursts);
            var shape = ps.shape;
            // Radius down to 70%, room for three times the particles, and alpha up 30% capped at
            // 1.
            shape.radius *= .7f;
            var main = ps.main;
            main.maxParticles = Mathf.Max(main.maxParticles, 1) * 3;
            var c = main.startColor.color;
            main.startColor = new Color(c.r, c.g, c.b, Mathf.Min(1f, c.a * 1.3f));
        }
        fog.SetActive(true);
        // The fog removes itself after 6 seconds.
        UnityEngine.Object.Destroy(fog, 6f);
    }

    // One straight bolt out of the lightning burst, at once - or after half
    // a second, if its delay is kept
    static void OneBolt(GameObject? burst, bool keepDelay = false)
    {
        // The ring child, if present, sits just above the ground point.
        var ring = burst != null ? burst.transform.Find("poff_ring") : null;
        if (ring != null)
            ring.localPosition = new Vector3(0f, .1f, 0f);
        var lightning = burst != null ? burst.transform.Find("lightning") : null;
        // Without a lightning particle child only the light flash plays.
        if (lightning == null || lightning.GetComponent<ParticleSystem>() is not { } bolt)
        {
            LightFlash.On(burst, 0f);
            return;
        }
        // A zero-angle, narrow shape makes the bolt a single straight line, each lasting .35 s.
        var shape = bolt.shape;
        shape.radius = .05f;
        shape.angle = 0f;
        var main = bolt.main;
        main.startLifetime = .35f;
        var em = bolt.emission;
        var bursts = new ParticleSystem.Burst[em.burstCount];
        em.GetBursts(bursts);
        // The bolt's original delay, its start delay plus its first burst time.
        var delay = main.startDelay.constant + (bursts.Length > 0 ? bursts[0].time : 0f);
        if (keepDelay)
            Plugin.Trace($"skill fx: bolt after {delay:0.00} s");
        // Only the first burst stays, with one bolt at time zero.
        if (bursts.Length > 0)
        {
            bursts[0].count = 1f;
            bursts[0].time = 0f;
            em.SetBursts(new[] { bursts[0] });
        }
        // A kept delay is a fixed half second, not the original one.
        main.startDelay = keepDelay ? .5f : 0f;
        // Otherwise every other system and sound moves earlier by the same delay, to stay in step
        // with the bolt at zero. For example, with a delay of .4, a start delay of .6 becomes .2
        // and a burst at .3 becomes 0.
        if (!keepDelay && delay > 0f)
        {
            // everything else moves up by the bolt's own delay
            foreach (var ps in burst!.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == bolt)
                    continue;
                var m = ps.main;
                m.startDelay = Mathf.Max(0f, m.startDelay.constant - delay);
                var e = ps.emission;
                var b = new ParticleSystem.Burst[e.burstCount];
                e.GetBursts(b);
                for (var i = 0; i < b.Length; i++)
                    b[i].time = Mathf.Max(0f, b[i].time - delay);
                e.SetBursts(b);
            }
            foreach (var sfx in burst.GetComponentsInChildren<ZSFX>(true))
            {
                // The sound's delay is a private field, reached through Harmony's Traverse.
                var field = Traverse.Create(sfx).Field("m_delay");
                Plugin.Trace(
                    $"skill fx: bolt sound {sfx.name} delay {field.GetValue<float>():0.00} less {delay:0.00}"
                );
                field.SetValue(Mathf.Max(0f, field.GetValue<float>() - delay));
            }
        }
        // The flash waits as long as the bolt does.
        LightFlash.On(burst, keepDelay ? .5f : 0f);
    }

    static void SkyBolt(Vector3 at)
    {
        // Only the bolt, its light and its shockwave sound are kept from the area effect.
        var bolt = Visual("fx_himminafl_aoe", at, "lightning", "Point light (1)", "sfx_shockwave (1)");
        OneBolt(bolt);
        Plugin.Trace(
            $"skill fx: sky bolt at {at:F1} ({(bolt != null ? bolt.GetComponentsInChildren<ParticleSystem>().Length + " particle systems" : "none")})"
        );
        // Removed after 6 seconds, sooner than Copy's own 10.
        if (bolt != null)
            UnityEngine.Object.Destroy(bolt, 6f);
    }

    // A copy of a prefab's effect parts, keeping only the named children if
    // any are named
    public static GameObject? Visual(string prefabName, Vector3 at, params string[] keep) =>
        Copy(prefabName, at, false, keep);

    // A copy of a prefab's effect parts and meshes, without the named children
    public static GameObject? Solid(string prefabName, Vector3 at, params string[] drop) =>
        Copy(prefabName, at, true, null, drop);

    /// <summary>
    /// Every copy is a fresh instance of a cached template and destroys itself after ten seconds.
    /// </summary>
    public static GameObject? Copy(string prefabName, Vector3 at, bool meshes, string[]? keep, params string[] drop)
    {
        // The key covers every argument that changes the stripping. For example,
        // "fx_himminafl_aoe|False||sfx_shockwave (1)" names the area effect without meshes, with
        // no kept list and the sound dropped.
        var key = prefabName + "|" + meshes + "|" + (keep != null ? string.Join(",", keep) : "") + "|" + string.Join(",", drop);
        // A template destroyed since it was cached is built again.
        if (!Templates.TryGetValue(key, out var template) || template == null)
        {
            template = Strip(prefabName, meshes, keep, drop);
            if (template == null)
                return null;
            Templates[key] = template;
        }
        // The template's own rotation is kept; copies are placed but not turned.
        var copy = UnityEngine.Object.Instantiate(template, at, template.transform.rotation);
        copy.name = "LanvevexVisual";
        UnityEngine.Object.Destroy(copy, 10f);
        return copy;
    }

    /// <summary>
    /// Builds one cached template: a copy of the prefab under the hidden holder, with everything
    /// but effects, sound and, when asked, meshes removed.
    /// </summary>
    static GameObject? Strip(string prefabName, bool meshes, string[]? keep, string[] drop)
    {
        var prefab = ZNetScene.instance?.GetPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Report("skill fx: no " + prefabName);
            return null;
        }
        // The holder is created on first use and kept inactive, so templates never show or run.
        if (_templateHolder == null)
        {
            _templateHolder = new GameObject("LanvevexVisualTemplates");
            _templateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
        }
        var copy = UnityEngine.Object.Instantiate(prefab, _templateHolder.transform, false);
        // Transforms, particles, lights, audio and sound components stay, and mesh filters and
        // renderers when meshes is set.
        foreach (var c in copy.GetComponentsInChildren<Component>(true))
            if (
                c is not (Transform or ParticleSystem or ParticleSystemRenderer or Light or AudioSource or ZSFX)
                && !(meshes && (c is MeshFilter or MeshRenderer))
            )
                UnityEngine.Object.DestroyImmediate(c);
        // Only direct children are judged. They are hidden rather than destroyed, so later lookups
        // by name still find them.
        foreach (Transform child in copy.transform)
            if (
                (keep != null && keep.Length > 0 && Array.IndexOf(keep, child.name) < 0)
                || Array.IndexOf(drop, child.name) >= 0
            )
                child.gameObject.SetActive(false);
        copy.name = prefabName;
        // Active under an inactive holder, so copies made at the root come out active.
        copy.SetActive(true);
        return copy;
    }

    // Brace smoke off the body's bones
    static readonly string[] SmokeBones =
    {
        "Hips",
        "Spine",
        "Spine1",
        "Spine2",
        "Neck",
        "Head",
        "LeftArm",
        "LeftForeArm",
        "RightArm",
        "RightForeArm",
        "LeftUpLeg",
        "LeftLeg",
        "RightUpLeg",
        "RightLeg",
    };

    /// <summary>
    /// Null until the first braced frame builds it.
    /// </summary>
    List<ParticleSystem>? _smoke;

    void Smoke(bool on)
    {
        if (_smoke == null && !on)
            return;
        if (_smoke == null)
        {
            _smoke = [];
            // Each name takes the first transform called that in the visual model, or in the body
            // when there is none. Missing bones are skipped.
            var all = (_visual != null ? _visual.transform : _body).GetComponentsInChildren<Transform>(
                true
            );
            foreach (var bone in SmokeBones)
            {
                var t = all.FirstOrDefault(x => x.name == bone);
                if (t == null)
                    continue;
                // Local-space smoke parented to each bone, so it moves with the limb.
                var ps = Particles(t, "LanvevexBraceSmoke", new Color(.95f, .96f, 1f, .35f), .22f, .45f, .02f, false);
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = .09f;
                shape.radiusThickness = 0f;
                _smoke.Add(ps);
            }
        }
        foreach (var ps in _smoke)
            if (ps != null)
            {
                var em = ps.emission;
                // On or off by rate alone; the systems stay for the next brace.
                em.rateOverTime = on ? 22f : 0f;
            }
    }

    // Lightning Ram's coat, run down every limb of the body
    static readonly string[][] CoatLimbs =
    {
        new[] { "Hips", "Head" },
        new[] { "LeftArm", "LeftForeArm" },
        new[] { "LeftForeArm", "LeftHand" },
        new[] { "RightArm", "RightForeArm" },
        new[] { "RightForeArm", "RightHand" },
        new[] { "LeftUpLeg", "LeftLeg" },
        new[] { "LeftLeg", "LeftFoot" },
        new[] { "RightUpLeg", "RightLeg" },
        new[] { "RightLeg", "RightFoot" },
    };
    /// <summary>
    /// One coat per limb found. It stays null until Lightning Ram first turns it on.
    /// </summary>
    List<(Transform from, Transform to, Combat.Blade blade, CoatLook look)> _bodyCoat = null!;

    void BodyCoat(bool on)
    {
        // Never built while it is only ever asked to stay off.
        if (_bodyCoat == null && !on)
            return;
        if (_bodyCoat == null)
        {
            _bodyCoat = [];
            var all = (_visual != null ? _visual.transform : _body).GetComponentsInChildren<Transform>(
                true
            );
            foreach (var limb in CoatLimbs)
            {
                var a = all.FirstOrDefault(x => x.name == limb[0]);
                var b = all.FirstOrDefault(x => x.name == limb[1]);
                if (a != null && b != null)
                    _bodyCoat.Add((a, b, new Combat.Blade(), new CoatLook()));
            }
        }
        foreach (var (from, to, blade, look) in _bodyCoat)
        {
            if (from == null || to == null)
                continue;
            // Each limb blade moves every frame even when off, so its coat look can clear.
            blade.Move(from.position, to.position);
            // A body coat is wider, has no glow and no lights, and its lightning is thinned.
            look.Show(on ? Combat.Element.Lightning : Combat.Element.None, blade, anchor: from, width: .14f, body: true);
        }
    }

    /// <summary>
    /// Wall-clock end and strength of the Determination or Royal Knight's Resolve glow.
    /// </summary>
    float _glowUntil;
    float _glowStrength;
    bool _glowSpent; // spent by the next action that is not a skill
    /// <summary>
    /// The blade glow's particles and light, built lazily. _glowOn is the item they hang on.
    /// </summary>
    ParticleSystem? _glowPs;
    Light? _glowLight;
    GameObject? _glowOn;

    /// <summary>
    /// PurpleGlowFor is in seconds; PurpleLead is in action frames before the violet sounds.
    /// </summary>
    const float PurpleGlowFor = 1.2f;
    const float PurpleLead = 5f;
    /// <summary>
    /// Wall-clock time until which the glow is violet.
    /// </summary>
    float _purpleUntil;
    /// <summary>
    /// The tint the glow was built with; a different tint rebuilds it.
    /// </summary>
    Color _glowTint;

    // Determination and Royal Knight's Resolve light the blade for ten
    // seconds, or until the next plain attack is over
    float GlowStrength(Lanvevex.Sim.Player? p, string? skill, bool full, bool fresh, float? boost)
    {
        // The boost maps to glow in steps: above 1.6 gives 1, above 1 gives .5, and anything else
        // gives 0. For example, 1.3 gives .5. The skill timers are left untouched.
        if (boost.HasValue)
            return boost.Value > 1.6f ? 1f : boost.Value > 1f ? .5f : 0f;
        var acting = p?.State == Lanvevex.Sim.StateKind.Act && p.Act.Id.IsAttack;
        // Only the first chain part of a full cast starts the ten seconds.
        if (
            fresh && full
            && (skill == "Determination" || skill == "Royal Knight's Resolve")
            && Lanvevex.Sim.Player.ChainPart(p!.Act.Id) == 1
        )
        {
            // Royal Knight's Resolve glows at full strength, Determination at half.
            _glowStrength = skill == "Royal Knight's Resolve" ? 1f : .5f;
            _glowUntil = Time.time + 10f;
            _glowSpent = false;
        }
        else if (fresh && acting && !Lanvevex.Sim.Player.IsSkill(p!.Act.Id))
            _glowSpent = true;
        else if (_glowSpent && !acting)
            _glowUntil = 0f;
        // For example, Determination at t = 0 and a plain swing from t = 3 to t = 4 end the glow
        // at 4 instead of 10. A fresh skill does not spend it.
        return Time.time < _glowUntil ? _glowStrength : 0f;
    }

    // Motes and a light along the blade, as strong as asked
    void Glow(float strength, Combat.Blade? right, Combat.Blade? left, Color tint)
    {
        // Prefers the right blade, then the left, and needs a live instance to hang on.
        var on = right is { Valid: true } && right.Instance != null ? right
            : left is { Valid: true } && left.Instance != null ? left
            : null;
        // Nothing is built while nothing has been asked.
        if (_glowPs == null && strength <= 0f)
            return;
        var shown = strength > 0f && on != null;
        // Rebuilt when a shown glow moves to another item, when its item has gone, or when the
        // tint changes. Merely hiding it does not rebuild.
        if (
            _glowPs != null
            && (_glowOn != (shown ? on!.Instance : _glowOn)
                || _glowPs.transform.parent == null
                || (shown && tint != _glowTint))
        )
        {
            UnityEngine.Object.Destroy(_glowPs.gameObject);
            _glowPs = null;
        }
        if (_glowPs == null)
        {
            if (!shown)
                return;
            _glowOn = on!.Instance;
            _glowTint = tint;
            // Local space under the item, so the motes ride the weapon.
            _glowPs = Particles(on.Instance!.transform, "LanvevexBladeGlow", tint, .16f, .35f, .03f, false);
            var edge = _glowPs.shape;
            edge.shapeType = ParticleSystemShapeType.SingleSidedEdge;
            edge.radius = .5f;
            _glowLight = new GameObject("LanvevexBladeLight").AddComponent<Light>();
            _glowLight.transform.SetParent(_glowPs.transform, false);
            _glowLight.type = LightType.Point;
            // The light takes the tint scaled so its brightest channel is 1. For example,
            // PurpleGlow (1.3, .45, 2.1) gives about (.62, .21, 1).
            _glowLight.color = new Color(tint.r, tint.g, tint.b) / Mathf.Max(tint.r, tint.g, tint.b);
            _glowLight.range = 2.5f;
        }
        var em = _glowPs.emission;
        // 60 plus 140 times strength per second: 130 at .5 and 200 at 1.
        em.rateOverTime = shown ? 60f + 140f * strength : 0f;
        _glowLight!.enabled = shown;
        if (!shown)
            return;
        // The edge is centred between the blade's ends in item space, and its x axis is turned
        // along the blade, the axis an edge shape lies on.
        var item = on!.Instance!.transform;
        var a = item.InverseTransformPoint(on.A);
        var b = item.InverseTransformPoint(on.B);
        _glowPs.transform.localPosition = (a + b) * .5f;
        if ((b - a).sqrMagnitude > 1e-6f)
            _glowPs.transform.localRotation = Quaternion.FromToRotation(Vector3.right, (b - a).normalized);
        var shape = _glowPs.shape;
        // Half the blade's length divided by the item's x scale, so the edge spans the blade in
        // local units; at least .05. For example, a 1.2 m blade at scale 1 gives .6.
        shape.radius = Mathf.Max((on.B - on.A).magnitude * .5f / Mathf.Max(item.lossyScale.x, .001f), .05f);
        _glowLight.intensity = .8f + 1.6f * strength;
    }

    const float PhantomLead = 16f, // the phantom runs this many frames ahead of the caster
        PhantomAhead = 1.6f, // its lead on the caster, in metres
        PhantomFollowAhead = .5f, // its lead on a chain's later parts
        PhantomReach = 1.4f; // how far short of the target it stops

    /// <summary>
    /// The lock-on target. A null or dead target makes aims and the phantom fall back to the body's
    /// forward direction.
    /// </summary>
    public Character? Target;

    // painted onto the blades
    public Combat.Element Coat;

    /// <summary>
    /// Where the dash began. Every phantom position is an offset from here.
    /// </summary>
    Vector3 _phantomOrigin;
    /// <summary>
    /// The phantom's ground position and heading, applied in LateUpdate.
    /// </summary>
    Vector3 _phantomPos;
    Quaternion _phantomRot;
    GameObject? _phantom;
    /// <summary>
    /// Parallel lists of the body's transforms and the phantom's, paired by position in the lists.
    /// _copyOf maps each body transform to its copy.
    /// </summary>
    Transform[]? _from;
    Transform[]? _to;
    Dictionary<Transform, Transform>? _copyOf;
    /// <summary>
    /// The single material on every phantom renderer. Its colour's alpha drives the fade.
    /// </summary>
    Material? _phantomMat;
    /// <summary>
    /// Start time, for the fade-in.
    /// </summary>
    float _phantomAt;
    /// <summary>
    /// Lead ahead of the origin, and the share of the action's walk the phantom follows.
    /// </summary>
    float _phantomAhead = 1.6f;
    float _phantomTravel = 1f;
    Ribbon? _ribbon;
    /// <summary>
    /// Strike callback for the current melee window, from shoot.
    /// </summary>
    Func<Collider, Vector3, bool>? _phantomStrike;
    /// <summary>
    /// Objects already struck in the current window, so each is struck once per hit.
    /// </summary>
    readonly HashSet<GameObject> _phantomStruck = new();

    // Phantom Slash: a pale copy of the body dashes ahead toward the target,
    // its blade striking what it passes
    void StartPhantom(Lanvevex.Sim.ActionId id)
    {
        // Any earlier phantom goes first.
        EndPhantom();
        if (_visual == null)
            return;
        // Copied inactive, so none of the copy's scripts run before they are removed.
        var holder = new GameObject("LanvevexPhantomHolder");
        holder.SetActive(false);
        var phantom = UnityEngine.Object.Instantiate(_visual, holder.transform, false);
        _from = _visual.GetComponentsInChildren<Transform>(true);
        _to = phantom.GetComponentsInChildren<Transform>(true);
        _copyOf = new Dictionary<Transform, Transform>();
        // Pairs by index, with the copy's hierarchy coming out in the same order as the source it
        // was instantiated from.
        for (var i = 0; i < _from.Length && i < _to.Length; i++)
            _copyOf[_from[i]] = _to[i];
        // Child particle objects are removed whole; the root is kept even if it has one.
        foreach (var ps in phantom.GetComponentsInChildren<ParticleSystem>(true))
            if (ps != null && ps.gameObject != phantom)
                UnityEngine.Object.DestroyImmediate(ps.gameObject);
        // Anything that runs or collides goes; some components only go once
        // those that depend on them are gone
        for (var pass = 0; pass < 3; pass++)
            foreach (var c in phantom.GetComponentsInChildren<Component>(true))
            {
                // Pass 0 removes behaviours, cloth, trail and line renderers. Passes 1 and 2 also
                // take colliders, rigidbodies and joints. A removal refused while something still
                // depends on it is caught and tried again next pass.
                var live = c is Behaviour || c.GetType().Name == "Cloth" || c is TrailRenderer || c is LineRenderer;
                if (c != null && (live || (pass > 0 && (c is Collider || c is Rigidbody || c is Joint))))
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                    catch (Exception) { }
            }
        // The first transform of each name wins when names repeat.
        var byName = new Dictionary<string, Transform>();
        foreach (var t in _to)
            if (t != null && !byName.ContainsKey(t.name))
                byName[t.name] = t;
        // Starts fully clear; Phantom sets the visible colour each frame.
        _phantomMat = Unlit(new Color(1.8f, 1.9f, 2.1f, 0f), false);
        foreach (var r in phantom.GetComponentsInChildren<Renderer>(true))
        {
            // Every slot gets the one material, with at least one slot.
            r.sharedMaterials = Enumerable.Repeat(_phantomMat, Mathf.Max(r.sharedMaterials.Length, 1)).ToArray();
            r.shadowCastingMode = ShadowCastingMode.Off;
            if (r is not SkinnedMeshRenderer skin)
                continue;
            // Kept skinning while off screen, so stale bounds do not cull the dash.
            skin.updateWhenOffscreen = true;
            // bones outside the copy are taken over by the copy's own
            var bones = skin.bones;
            var moved = false;
            for (var i = 0; i < bones.Length; i++)
                if (bones[i] != null && !bones[i].IsChildOf(phantom.transform) && byName.TryGetValue(bones[i].name, out var own))
                {
                    bones[i] = own;
                    moved = true;
                }
            if (moved)
                skin.bones = bones;
            // The root bone is moved to the copy's own the same way.
            if (skin.rootBone != null && !skin.rootBone.IsChildOf(phantom.transform) && byName.TryGetValue(skin.rootBone.name, out var root))
                skin.rootBone = root;
        }
        // Detached with its world pose, then shown only after stripping.
        phantom.transform.SetParent(null, true);
        UnityEngine.Object.Destroy(holder);
        phantom.name = "LanvevexPhantom";
        phantom.SetActive(true);
        _phantom = phantom;
        _phantomAt = Time.time;
        // The phantom's frame starts PhantomLead frames ahead of the caster's.
        _phantomF = PhantomLead;

        _phantomOrigin = _body.position;
        _phantomRot = Quaternion.Euler(0f, _body.eulerAngles.y, 0f);
        // A chain's later parts start close; the first part starts 1.6 m ahead.
        _phantomAhead = Lanvevex.Sim.Player.ChainPart(id) > 1 ? PhantomFollowAhead : PhantomAhead;
        _phantomTravel = 1f;
        // Flattened direction to a live target; zero when there is none.
        var to = Target != null && !Target.IsDead() ? Target.transform.position - _body.position : Vector3.zero;
        to.y = 0;
        if (to.sqrMagnitude > .01f)
        {
            // Toward the target, stopping short of it
            _phantomRot = Quaternion.LookRotation(to);
            // Total distance walked by the action, from its motion at the last frame.
            id.Def().MotionAt(id.Def().Total, out _, out _, out float phantomWalked);
            // For example, a target 6 m off gives stopAt = 4.6, a lead of 1.6 and, with a 5 m
            // walk, travel (4.6 - 1.6) / 5 = .6, so the dash ends 4.6 m out. A target 2 m off
            // gives stopAt .6, a lead of .6 and travel 0.
            var stopAt = to.magnitude - PhantomReach;
            // Between .3 m and the chosen lead.
            _phantomAhead = Mathf.Clamp(stopAt, .3f, _phantomAhead);
            _phantomTravel = phantomWalked > .01f
                ? Mathf.Clamp01((stopAt - _phantomAhead) / phantomWalked)
                : 1f; // no walk to follow: the lead is all there is
        }
        // Placed on the ground found from the origin's height.
        _phantomPos = OnGround(_phantomOrigin + _phantomRot * Vector3.forward * _phantomAhead, _phantomOrigin.y);

        // The blade trail, fed in Phantom and left to fade in EndPhantom.
        _ribbon = new GameObject("LanvevexPhantomTrail").AddComponent<Ribbon>();

        // World-space motes over a body-sized box, shed both per metre travelled and per second.
        var wake = Particles(
            phantom.transform,
            "LanvevexPhantomWake",
            new Color(1.4f, 1.5f, 1.7f, .5f),
            .12f,
            .45f,
            .1f
        );
        var wakeShape = wake.shape;
        wakeShape.shapeType = ParticleSystemShapeType.Box; // the whole body, shoulders to ankles
        wakeShape.position = new Vector3(0, .9f, 0);
        wakeShape.scale = new Vector3(.5f, 1.7f, .35f);
        var wakeEmit = wake.emission;
        wakeEmit.rateOverDistance = 30f;
        wakeEmit.rateOverTime = 20f;

        // Posed at once, so the first rendered frame shows it in place.
        LateUpdate();
    }

    /// <summary>
    /// The phantom's own action frame, read by LateUpdate for the arm pose.
    /// </summary>
    float _phantomF;
    Lanvevex.Sim.ActionId _phantomAct;
    Quaternion[]? _phantomLocal;

    void Phantom(Lanvevex.Sim.Player p, string? skill, bool full, float f, float from,
        Combat.Blade? right, Func<Lanvevex.Sim.Hit, float, Func<Collider, Vector3, bool>?>? shoot)
    {
        // Nothing to move without a dash.
        if (_phantom == null)
            return;
        // It ends as soon as the action is no longer a full Phantom Slash.
        if (!full || skill != "Phantom Slash")
        {
            EndPhantom();
            return;
        }
        var def = p.Act.Id.Def();
        _phantomAct = p.Act.Id;
        // The phantom is PhantomLead frames ahead, and its motion is sampled at that frame,
        // clamped to the action's end.
        _phantomF = f + PhantomLead;
        def.MotionAt(Mathf.Min(_phantomF, def.Total), out var leftSoFar, out _, out var walkedSoFar);
        // The action's sideways and forward motion, scaled by _phantomTravel, plus the lead. For
        // example, a travel of .6 with 2 m walked and .5 m to the left puts it .3 m left and 2.8 m
        // ahead. Height follows the ground from its last height.
        _phantomPos = OnGround(
            _phantomOrigin + _phantomRot * new Vector3(-leftSoFar * _phantomTravel, 0f, walkedSoFar * _phantomTravel + _phantomAhead), _phantomPos.y);
        // fades in at once, and out over the last frames of the action
        var opacity =
            Mathf.Clamp01((Time.time - _phantomAt) / .15f)
            * Mathf.Clamp01((def.Total - 8f - _phantomF) / 12f);
        // Fades in over .15 s, then out over 12 frames that end 8 before the action's total. For
        // example, with a total of 60 the fade starts at phantom frame 40, caster frame 24, and is
        // gone by caster frame 36. Peak alpha is .18.
        _phantomMat!.color = new Color(1.05f, 1.1f, 1.2f, .18f * opacity);

        var hits = def.Hits;
        var bladeOut = false;
        for (var i = 0; i < hits.Length; i++)
        {
            // Only melee hits, Throw 0, are struck by the phantom.
            if (hits[i].Throw != 0)
                continue;
            // The windows are shifted 16 frames earlier, matching the lead. For example, a hit
            // over 20 to 26 strikes over caster frames 4 to 10.
            var at = hits[i].From - PhantomLead;
            var end = hits[i].To - PhantomLead;
            // Crossing a window's start fetches a new callback and forgets who was struck.
            if (from < at && f >= at)
            {
                _phantomStruck.Clear();
                _phantomStrike = shoot?.Invoke(hits[i], 1f);
            }
            // The trail shows from 3 frames before a window to 4 after it.
            bladeOut |= f >= at - 3f && f <= end + 4f;
            // The phantom's blade strikes whoever it passes through, once each
            if (f >= at && f <= end && _phantomStrike != null && PhantomBlade(right, out var a, out var b))
                for (int n = Physics.OverlapCapsuleNonAlloc(
                        a,
                        b,
                        .3f,
                        Overlap,
                        Targets,
                        QueryTriggerInteraction.Ignore
                    ),
                    o = 0;
                    o < n;
                    o++
                )
                {
                    // Each overlap becomes its hit object. The caster, anything already struck and
                    // anything without a Character are skipped. A target is recorded only when the
                    // callback reports a strike.
                    var target = Projectile.FindHitObject(Overlap[o]);
                    if (
                        target != null && target != _body.gameObject && !_phantomStruck.Contains(target)
                        && target.GetComponent<Character>() != null
                        && _phantomStrike(Overlap[o], (a + b) * .5f)
                    )
                        _phantomStruck.Add(target);
                }
        }

        // The trail emits only while the blade is out and the ribbon accepts the new segment.
        if (_ribbon != null)
            _ribbon.Emit = bladeOut && PhantomBlade(right, out var pa, out var pb) && _ribbon.Add(pa, pb);
    }

    // The dash rides the ground: the terrain, every static shape and every built piece
    static readonly int PhantomGround = LayerMask.GetMask("terrain", "static_solid", "piece");

    static Vector3 OnGround(Vector3 at, float lastY)
    {
        // Casts from 1.5 m above the last height down 4.5 m, finding floors from 1.5 m above to 3
        // m below it.
        if (
            Physics.Raycast(
                new Vector3(at.x, lastY + 1.5f, at.z),
                Vector3.down,
                out var hit,
                4.5f,
                PhantomGround,
                QueryTriggerInteraction.Ignore
            )
        )
            at.y = hit.point.y;
        else
            at.y = lastY; // no floor under this step: don't fall on its account
        return at;
    }

    /// <summary>
    /// Maps the right blade into the phantom by carrying its ends from the body's right attach
    /// point to the copy of it.
    /// </summary>
    bool PhantomBlade(Combat.Blade? right, out Vector3 a, out Vector3 b)
    {
        a = b = Vector3.zero;
        if (
            right == null
            || !right.Valid
            || _rightAttach == null
            || _copyOf == null
            || !_copyOf.TryGetValue(_rightAttach, out var to)
            || to == null
        )
            return false;
        a = to.TransformPoint(_rightAttach.InverseTransformPoint(right.A));
        b = to.TransformPoint(_rightAttach.InverseTransformPoint(right.B));
        return true;
    }

    // The phantom's pose, after every animator has written theirs: it copies
    // the body, then takes the caller's arm pose at its own frame
    public void LateUpdate()
    {
        if (_phantom == null)
            return; // no dash going: nothing to follow
        // First a plain copy of every local pose, skipping destroyed bones.
        for (var i = 0; i < _from!.Length; i++)
            if (_from[i] != null && _to![i] != null)
            {
                _to[i].localPosition = _from[i].localPosition;
                _to[i].localRotation = _from[i].localRotation;
            }
        // Keeps the visual model's offset from the body's root.
        _phantom.transform.SetPositionAndRotation(
            _phantomPos + (_visual.transform.position - _body.position),
            _phantomRot
        );
        if (_pose == null || _poseBones == null)
            return;
        // Reallocated only when the bone count changes.
        if (_phantomLocal == null || _phantomLocal.Length != _poseBones.Count)
            _phantomLocal = new Quaternion[_poseBones.Count];
        // False from the pose callback leaves the body's copied pose.
        if (!_pose(_phantomF, _phantomLocal, out var hips, out var rightArm, out var leftArm))
            return;
        for (var i = 0; i < _poseBones.Count; i++)
            if (_poseBones[i] != null && _copyOf!.TryGetValue(_poseBones[i], out var to) && to != null)
                to.localRotation = _phantomLocal[i];
        if (_rightAttach != null && _copyOf!.TryGetValue(_rightAttach, out var ta) && ta != null)
            ta.localRotation = rightArm;
        if (_leftAttach != null && _copyOf!.TryGetValue(_leftAttach, out var tb) && tb != null)
            tb.localRotation = leftArm;
        // The hips come in body space, go to world through the body, and then to the source hips'
        // parent for the copy's local position.
        if (_hips != null && _copyOf!.TryGetValue(_hips, out var th) && th != null && _hips.parent != null)
            th.localPosition = _hips.parent.InverseTransformPoint(_body.TransformPoint(hips));
    }

    /// <summary>
    /// Destroys the phantom and its material and lets the trail fade over .4 s. With nothing
    /// running it only clears the fields.
    /// </summary>
    void EndPhantom()
    {
        if (_phantom != null)
        {
            UnityEngine.Object.Destroy(_phantom);
            UnityEngine.Object.Destroy(_phantomMat);
        }
        // The ribbon stops emitting and is left to remove itself.
        if (_ribbon != null)
        {
            _ribbon.Emit = false;
            _ribbon.DieAfter(.4f);
        }
        _ribbon = null;
        _phantom = null;
        _phantomStrike = null;
    }

    /// <summary>
    /// Tears down everything this object made. The glow, bolt and hand-fire lights are children of
    /// their particle objects and go with them.
    /// </summary>
    public void Destroy()
    {
        EndPhantom();
        if (_smoke != null)
            foreach (var ps in _smoke)
                if (ps != null)
                    UnityEngine.Object.Destroy(ps.gameObject);
        if (_glowPs != null)
            UnityEngine.Object.Destroy(_glowPs.gameObject);
        // Fades any blood ribbons the way BloodBlade does when switched off.
        BloodBlade(0, false, null);
        BloodBlade(1, false, null);
        if (_flame != null)
            UnityEngine.Object.Destroy(_flame.gameObject);
        if (_bolt != null)
            UnityEngine.Object.Destroy(_bolt.gameObject);
        if (_blood != null)
            UnityEngine.Object.Destroy(_blood.gameObject);
        _coatRight.Clear();
        _coatLeft.Clear();
        BodyCoat(false);
    }

    // Bloody Slash: a dark red ribbon along each blade, and blood falling off it
    readonly Ribbon?[] _bloodSlash = new Ribbon[2];
    /// <summary>
    /// One world-space blood spray shared by both hands.
    /// </summary>
    ParticleSystem? _blood;

    /// <summary>
    /// hand 0 is the right blade and 1 the left, each with its own ribbon slot.
    /// </summary>
    void BloodBlade(int hand, bool on, Combat.Blade? b)
    {
        // Off, or no valid blade: the ribbon fades over .3 s and its slot frees.
        if (!on || b == null || !b.Valid)
        {
            if (_bloodSlash[hand] != null)
                _bloodSlash[hand]!.DieAfter(.3f);
            _bloodSlash[hand] = null;
            return;
        }
        // From 35% up the blade to 1.5 m past its tip. For example, a blade from the origin to (0,
        // 1, 0) gives a ribbon from (0, .35, 0) to (0, 2.5, 0).
        var axis = (b.B - b.A).normalized;
        var from = Vector3.Lerp(b.A, b.B, .35f);
        var tail = b.B + axis * 1.5f;
        if (_bloodSlash[hand] == null)
        {
            _bloodSlash[hand] = new GameObject("LanvevexBloodSlash").AddComponent<Ribbon>();
            _bloodSlash[hand]!.Life = .22f;
            _bloodSlash[hand]!.Alpha = 1f;
            _bloodSlash[hand]!.Tint(new Color(.3f, 0f, .01f, 1f));
        }
        _bloodSlash[hand]!.Add(from, tail);

        // Built on first use, with strong gravity so the drops fall.
        if (_blood == null)
        {
            _blood = Particles(null, "LanvevexBlood", new Color(.38f, .01f, .01f, 1f), .12f, .9f, 0f);
            var main = _blood.main;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.6f);
            main.maxParticles = 1500;
        }
        var emit = new ParticleSystem.EmitParams();
        // 30 drops per call per hand along the ribbon's line, flung randomly with a slight lift.
        for (var i = 0; i < 30; i++)
        {
            emit.position = Vector3.Lerp(from, tail, UnityEngine.Random.value);
            emit.velocity = UnityEngine.Random.insideUnitSphere * 1.8f + Vector3.up * .8f;
            emit.startSize = UnityEngine.Random.Range(.06f, .18f);
            _blood.Emit(emit, 1);
        }
    }

    // Once, when a full-length skill begins (a retrigger begins again)
    void Started(Lanvevex.Sim.ActionId id)
    {
        // Only full skills get an opening.
        if (!Lanvevex.Sim.Player.FullSkill(id))
            return;
        var at = _body.position + Vector3.up;
        // Sound plays the first of its names that exists, cut off after 2 seconds.
        switch (SkillOf(id))
        {
            // This guarded case comes before the plain one below, so part 2 gets its own sounds.
            case "Savage Lion's Claw" when Lanvevex.Sim.Player.ChainPart(id) == 2:
                Sound(at, 2f, "sfx_wolf_attack", "sfx_fenring_claw_attack", "sfx_fenring_jump_start");
                break;
            case "Lion's Claw":
            case "Savage Lion's Claw":
                Sound(at, 2f, "sfx_fenring_jump_start", "sfx_battleaxe_swing_wosh");
                break;
            case "Giant Hunt":
                Sound(at, 2f, "sfx_frozenking_attackmelee_double_whoosh_lead",
                    "sfx_battleaxe_swing_wosh");
                break;
            case "Lightning Ram" when id.Kind == Lanvevex.Sim.AttackKind.Skill1:
                Sound(at, 2f, "sfx_boar_alerted", "sfx_boar_idle");
                break;
            case "Stamp" when id.Kind == Lanvevex.Sim.AttackKind.Skill1:
                // The whole named set of the game's sounds plays on the body, with 40 passed
                // along.
                ErSounds.PlayAll(_body.GetComponent<Character>(), "a607_040000", 40f);
                break;
            case "Phantom Slash":
                StartPhantom(id);
                break;
            case "Raptor of the Mists" when Lanvevex.Sim.Player.ChainPart(id) == 2:
                // The burst is scaled by half again if it exists.
                var burst = Fx(_body.position + Vector3.up, "vfx_crow_death");
                if (burst != null)
                    burst.transform.localScale = Vector3.one * 1.5f;
                break;
        }
    }

    // One skill frame's extras: the landing sounds of the melee skills, or a
    // live shot for a bullet, aimed at the lock-on target if there is one
    void Window(
        Lanvevex.Sim.Player p, string skill, Lanvevex.Sim.Hit[] hits, int i,
        Func<Lanvevex.Sim.Hit, float, Func<Collider, Vector3, bool>?>? shoot,
        Combat.Blade? right,
        Vector3? aim
    )
    {
        // Sounds and shots start at chest height, 1 m up.
        var at = _body.position + Vector3.up;
        var h = hits[i];
        // Any hit not marked Throw 3 is melee.
        if (h.Throw != 3)
        {
            // Landing sounds ride the last melee hit only
            if (hits.Skip(i + 1).Any(o => o.Throw != 3))
                return;
            // For example, hits [melee, melee, bullet]: index 0 returns above, and index 1 plays
            // the landing.
            if (skill is "Lion's Claw" or "Savage Lion's Claw")
                Sound(at + _body.forward * 1.5f, 3f, "sfx_seeker_brute_groundslam_impact",
                    "sfx_sledge_iron_hit");
            else if (skill == "Giant Hunt")
                Sound(at + _body.forward, 3f, "sfx_frozenking_attackmelee_single_impact",
                    "sfx_sledge_iron_hit");
            return;
        }
        // The aimed direction and the ring centre are worked out once for whichever case uses
        // them.
        var dir = Aimed(aim);
        var ringCentre = Tip(right) + Vector3.up * RingLift;
        switch (skill)
        {
            case "Storm Blade":
                // The wind starts 1.45 m up and 1 m ahead.
                Shot.Wind(
                    _body.position + Vector3.up * 1.45f + _body.forward,
                    dir,
                    shoot?.Invoke(h, 1f)
                );
                break;
            case "Vacuum Slice":
                Shot.Crescent(_body.position + Vector3.up * 1.1f + _body.forward * .6f, dir,
                    shoot?.Invoke(h, 1f));
                break;
            case "Waves of Darkness":
            {
                // three rings, each with its own sound
                var self = _body.GetComponent<Character>();
                // Each ring and its sound share one offset from ringAt, and the rings reach 3,
                // 4.25 and 5.5.
                float[] ringAt = [0f, .7f, 1.9f],
                    ringReach = [3f, 4.25f, 5.5f];
                int[] ringSound = [440631, 440632, 440633];
                for (var ring = 0; ring < 3; ring++)
                {
                    GroundRing.Make(ringCentre, ringReach[ring], Purple, ringAt[ring], .9f, false);
                    ErSounds.PlayEffect(self, ringSound[ring], ringAt[ring], 3f, ringCentre);
                }
                break;
            }
            case "Poisonous Mist" or "Chilling Mist":
            {
                // The mist centre from Combat, set on the ground.
                var mist = Combat.GroundAt(Combat.MistCentre(_body));
                var poison = skill == "Poisonous Mist";
                var blob = poison ? "vfx_blob_attack" : "vfx_blob_frost_attack";
                Fx(mist, blob);
                if (poison)
                    Fx(mist, "sfx_blob_attack");
                // Repeat.Make reruns Fog at the centre, with 6 for poison where frost passes 4.
                Repeat.Make(where => Fog(blob, where), mist, 1f, poison ? 6 : 4);
                break;
            }
            case "Lightning Slash":
            {
                // The area effect without its shockwave sound, at the strike point Combat picks.
                var bolt = Copy(
                    "fx_himminafl_aoe",
                    Combat.LightningAt(_body, right),
                    false,
                    null,
                    "sfx_shockwave (1)"
                );
                Plugin.Trace(
                    $"skill fx: lightning strike at {Combat.LightningAt(_body, right):F1} (frame {p.Act.F:0.0}, {(bolt != null ? "made" : "none")})"
                );
                // Kept delay, so the bolt lands half a second later.
                OneBolt(bolt, keepDelay: true);
                break;
            }
            case "Piercing Throw":
            {
                // Throwing needs a drop prefab for the right item.
                if (right?.Item?.m_dropPrefab == null)
                    break;
                var from = _body.position + Vector3.up * 1.1f + _body.forward * .4f;
                // The pitch is removed, so the throw flies level toward the target or along the
                // aim.
                var flat = Vector3.ProjectOnPlane(AimFrom(from, aim), Vector3.up).normalized;
                Shot.Thrown(from, flat, right.Item.m_dropPrefab, 30f, 24f, true, new float[1],
                    shoot?.Invoke(h, 1f), Spins(right.Item));
                break;
            }
            case "Scattershot Throw":
            {
                // four weapons in a fan, on the first throw only
                if (right?.Item?.m_dropPrefab == null || Array.FindIndex(hits, o => o.Throw == 3) != i)
                    break;
                // For example, an aim straight ahead sends four copies at -9, -3, 3 and 9 degrees
                // around the vertical. AimFrom keeps the pitch here.
                var from = _body.position + Vector3.up * 1.4f + _body.forward * .4f;
                var aimed = AimFrom(from, aim);
                foreach (var spread in new[] { -9f, -3f, 3f, 9f })
                    Shot.Thrown(from, Quaternion.AngleAxis(spread, Vector3.up) * aimed, right.Item.m_dropPrefab,
                        28f, 16f, false, new[] { -.12f, .12f }, shoot?.Invoke(h, 1f), Spins(right.Item));
                break;
            }
            case "Ice Spear":
            {
                // 1.3 m up and .8 m ahead, with the launch sound there.
                var from = _body.position + Vector3.up * 1.3f + _body.forward * .8f;
                Shot.Ice(from, AimFrom(from, aim), shoot?.Invoke(h, 1f));
                Sound(from, 2f, "sfx_dragon_coldball_launch");
                break;
            }
            case "Flame Spear":
            {
                // The first part passes 14 where the others pass 8.
                var from = _body.position + Vector3.up * 1.2f + _body.forward * 1f;
                Shot.FireSpear(from, AimFrom(from, aim),
                    p.Act.Id.Kind == Lanvevex.Sim.AttackKind.Skill1 ? 14f : 8f, shoot?.Invoke(h, 1f));
                break;
            }
            case "Flame of the Redmanes":
                RedmaneFlames();
                break;
            case "Hoarfrost Stomp":
                IceFan();
                break;
            case "Black Flame Tornado":
            {
                // The small tornado is the heavy kind's hit starting at frame 2.
                var small = p.Act.Id.Kind == Lanvevex.Sim.AttackKind.SkillHeavy && h.From == 2f;
                // A grabbing tornado follows the body and lasts the hit's span. For example, a hit
                // over 30 to 60 lasts 1 s. Otherwise it stands alone for 2 s.
                var grab = !small && Combat.Spinning(p, i);
                var reach = Combat.TornadoRadius(right?.Item);
                if (small)
                    Tornado.Make(Combat.TornadoAt(_body), _body, reach, .45f, false, .45f, .35f);
                else
                    Tornado.Make(
                        Combat.TornadoAt(_body),
                        grab ? _body : null,
                        reach,
                        grab ? (h.To - h.From) / 30f : 2f,
                        !grab,
                        1f,
                        1.2f
                    );
                break;
            }
            case "Blinkbolt: Long-hafted Axe":
                // The full area effect, sound included, with its delay removed.
                OneBolt(Copy("fx_himminafl_aoe", Combat.LightningAt(_body, right), false, null));
                break;
            case "Palm Blast":
                // Combat supplies the ground point and charge; the shockwave is warm gold and
                // faces forward.
                Combat.PalmBlast(_body, right, p.Act.Id.Kind, out var ground, out var charge);
                Shockwave.Make(ground, charge,
                    new Color(2.8f, 2f, .6f, .3f), _body.forward);
                break;
        }
    }

    /// <summary>
    /// Only box and rectangle shapes take a length; other shapes and a null system are left as they
    /// are.
    /// </summary>
    static void SetShapeLength(ParticleSystem? ps, float length)
    {
        if (ps == null)
            return;
        var shape = ps.shape;
        var scale = shape.scale;
        if (shape.shapeType == ParticleSystemShapeType.Box) // the box runs along z
            shape.scale = new Vector3(scale.x, scale.y, length);
        else if (shape.shapeType == ParticleSystemShapeType.Rectangle) // the rectangle runs along y
            shape.scale = new Vector3(scale.x, length, scale.z);
    }

    // A short burst of flame along a direction, with its flare
    static void Burst(Vector3 at, Vector3 dir, Color color, float reach)
    {
        // One-shot flame cone, removed after 1.5 s.
        var go = new GameObject("LanvevexBurst");
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(dir));

        var ps = Particles(go.transform, "Flame", color, .45f, .5f, 0f);
        // Stopped and cleared first, so the looping setup from Particles can be changed to a
        // single burst.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = false;
        // Two bursts, 70 at once and 40 a tenth of a second later, at 1.5 to 3 times the reach per
        // second.
        main.duration = .3f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(reach * 1.5f, reach * 3f);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-.3f);
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 25f;
        shape.radius = .3f;
        var em = ps.emission;
        em.SetBursts(
            [
                new ParticleSystem.Burst(0f, 70),
                new ParticleSystem.Burst(.1f, 40),
            ]
        );
        var som = ps.sizeOverLifetime;
        som.enabled = true;
        som.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .6f, 1f, 1.6f));
        ps.Play();

        var flare = new GameObject("Light").AddComponent<Light>();
        flare.transform.SetParent(go.transform, false);
        flare.transform.localPosition = Vector3.forward * reach * .5f;
        flare.type = LightType.Point;
        // For example, a flame colour of (2, 1, .5) gives a light of (1, .5, .25).
        flare.color = new Color(color.r, color.g, color.b) / Mathf.Max(color.r, color.g, color.b); // the flare's own hue at full
        flare.range = reach * 2f;
        flare.intensity = 2.5f;
        // The flare ends after .35 s; the flames keep their own lives.
        UnityEngine.Object.Destroy(flare, .35f);
        UnityEngine.Object.Destroy(go, 1.5f);
    }

    /// <summary>
    /// The ground under the right blade's tip, or under a point 1.5 m ahead without a valid blade.
    /// </summary>
    Vector3 Tip(Combat.Blade? right) =>
        Combat.GroundAt(
            right is { Valid: true } ? right.B : _body.position + _body.forward * 1.5f
        );

    // Thrown axes spin
    static bool Spins(ItemDrop.ItemData? item) =>
        item != null && item.m_shared.m_skillType == Skills.SkillType.Axes;

    /// <summary>
    /// The left-hand copy and the item it copies, so a change of item rebuilds it.
    /// </summary>
    GameObject? _leftCopy;
    ItemDrop.ItemData? _leftCopyOf;

    /// <summary>
    /// Keeps, builds or removes the left-hand copy to match item. Null removes it.
    /// </summary>
    void LeftCopy(ItemDrop.ItemData? item)
    {
        var copyable = item?.m_dropPrefab != null && _leftAttach != null;
        // A different item, or nothing copyable, removes the old copy.
        if (_leftCopy != null && (!copyable || item != _leftCopyOf))
        {
            UnityEngine.Object.Destroy(_leftCopy);
            _leftCopy = null;
        }
        // An existing copy of the same item is kept as it is.
        if (!copyable || _leftCopy != null)
            return;
        // The item-stand form of the drop prefab; none means no copy.
        var detached = ItemStand.GetAttachPrefab(item!.m_dropPrefab!);
        if (detached == null)
            return;
        _leftCopy = UnityEngine.Object.Instantiate(
            ItemStand.GetAttachGameObject(detached),
            _leftAttach,
            false
        );
        _leftCopy.name = "LanvevexLeftCopy";
        _leftCopy.transform.localPosition = Vector3.zero;
        _leftCopy.transform.localRotation = Quaternion.identity;
        // Colliders are removed so the copy touches nothing.
        foreach (var c in _leftCopy.GetComponentsInChildren<Collider>())
            UnityEngine.Object.Destroy(c);
        _leftCopyOf = item;
    }

    // Straight at a live target, else along the aim
    Vector3 AimFrom(Vector3 from, Vector3? aim) =>
        Target != null && !Target.IsDead() ? (Target.GetCenterPoint() - from).normalized : Aimed(aim);

    // Forward, tipped up or down by the aim's pitch, at most 45 degrees
    Vector3 Aimed(Vector3? aim)
    {
        var forward = _body.forward;
        if (!aim.HasValue)
            return forward;
        // Pitch from the aim's height, in degrees, capped at ±45. For example, an aim of (0, .5,
        // .866) gives 30, and the negative turn about the body's right tips forward up by 30
        // degrees.
        var pitch = Mathf.Clamp(
            Mathf.Asin(Mathf.Clamp(aim.Value.normalized.y, -1f, 1f)) * Mathf.Rad2Deg,
            -45f,
            45f
        );
        return Quaternion.AngleAxis(-pitch, _body.right) * forward;
    }

    // The first of the named prefabs that exists
    public static GameObject? Fx(Vector3 at, params string[] names) => Fx(at, Quaternion.identity, names);

    /// <summary>
    /// Tries each name in turn and instantiates the first prefab found.
    /// </summary>
    public static GameObject? Fx(Vector3 at, Quaternion rot, params string[] names)
    {
        foreach (var name in names)
        {
            var prefab = ZNetScene.instance?.GetPrefab(name);
            if (prefab != null)
                return UnityEngine.Object.Instantiate(prefab, at, rot);
        }
        // Reports once per first name, then stays quiet.
        if (Missing.Add(names[0]))
            Plugin.Report("skill fx: none of " + string.Join(", ", names) + " found");
        return null;
    }

    // One clip of the first named sound that exists, played at a point and
    // faded out after at most maxSeconds
    public static void Sound(Vector3 at, float maxSeconds, params string[] names)
    {
        // A name counts only when its prefab has a sound component with at least one clip.
        foreach (var name in names)
        {
            var prefab = ZNetScene.instance?.GetPrefab(name);
            var sfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
            var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            if (sfx == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0)
                continue;
            var go = new GameObject("LanvevexSound " + name);
            go.transform.position = at;
            var audio = go.AddComponent<AudioSource>();
            // Mixer group, volume, distances and falloff come from the prefab's own source when it
            // has one.
            if (source != null)
            {
                audio.outputAudioMixerGroup = source.outputAudioMixerGroup;
                audio.volume = source.volume;
                audio.minDistance = source.minDistance;
                audio.maxDistance = source.maxDistance;
                audio.rolloffMode = source.rolloffMode;
                if (source.rolloffMode == AudioRolloffMode.Custom)
                    audio.SetCustomCurve(
                        AudioSourceCurveType.CustomRolloff,
                        source.GetCustomCurve(AudioSourceCurveType.CustomRolloff)
                    );
            }
            // Fully 3D, with reverb zones bypassed.
            audio.spatialBlend = 1f;
            audio.bypassReverbZones = true;
            audio.reverbZoneMix = 0f;
            // A random clip, at a random pitch in the sound's own range.
            audio.clip = sfx.m_audioClips[UnityEngine.Random.Range(0, sfx.m_audioClips.Length)];
            audio.pitch = UnityEngine.Random.Range(sfx.m_minPitch, sfx.m_maxPitch);
            audio.Play();
            // Faded after the shorter of maxSeconds and the clip's played length. For example, a 3
            // s clip at pitch 1.2 plays 2.5 s, and with maxSeconds 2 it fades at 2. Pitch is
            // floored at .1 in that division.
            go.AddComponent<FadeOut>()
                .Begin(audio, Mathf.Min(maxSeconds, audio.clip.length / Mathf.Max(audio.pitch, .1f)));
            return;
        }
        if (Missing.Add(names[0]))
            Plugin.Report("skill sound: none of " + string.Join(", ", names) + " found");
    }

    /// <summary>
    /// Shared by every Unlit and Particles call, each built on first need.
    /// </summary>
    static Texture2D? _soft;
    static Shader? _unlit;
    static Material? _particles;

    // A soft round dot, for particles
    static Texture2D Soft()
    {
        // A 64 by 64 white disc with alpha (1 - d) squared, where d is the distance from the
        // centre over 32. For example, alpha is near 1 at the centre and 0 in the corners.
        if (_soft != null)
            return _soft;
        _soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var d = new Vector2(x - 32f + .5f, y - 32f + .5f).magnitude / 32f;
                var a = Mathf.Clamp01(1f - d);
                _soft.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        _soft.Apply();
        return _soft;
    }

    /// <summary>
    /// A new material on each call, owned by the caller, on the cached Sprites/Default shader.
    /// </summary>
    public static Material Unlit(Color tint, bool soft)
    {
        if (!_unlit)
            _unlit = Shader.Find("Sprites/Default");
        var mat = new Material(_unlit) { color = tint };
        if (soft)
            mat.mainTexture = Soft();
        return mat;
    }

    // A looping particle system that emits nothing by itself, fading each
    // particle in and out
    public static ParticleSystem Particles(
        Transform? parent,
        string name,
        Color color,
        float size,
        float life,
        float speed,
        bool world = true
    )
    {
        // The caller's parent, or the root when parent is null.
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before configuring, then played with a rate of zero; callers set a
        // rate or call Emit.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // World space leaves particles behind as the parent moves; local space carries them along.
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * .7f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(size * .6f, size);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, speed);
        main.startColor = color;
        main.maxParticles = 400;
        var em = ps.emission;
        em.rateOverTime = 0f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();
        // Alpha rises from 0 to full by 15% of each life and fades to 0 at its end.
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = fade;
        var renderer = ps.GetComponent<ParticleSystemRenderer>();
        // Every system made here shares one soft white material, and the start colour tints it.
        if (!_particles)
            _particles = Unlit(Color.white, true);
        renderer.sharedMaterial = _particles;
        ps.Play();
        return ps;
    }

    // An element's coat along a blade: the effects of the game's own
    // elemental weapons, copied and stretched along it
    class CoatLook
    {
        /// <summary>
        /// The coat's effects and optional glow, the object they hang on, and the element shown.
        /// </summary>
        GameObject? _fx;
        GameObject? _glow;
        GameObject? _on;
        Combat.Element _shown;

        /// <summary>
        /// Returns whether the coat is shown. An anchor takes precedence over the blade's instance
        /// as host.
        /// </summary>
        public bool Show(Combat.Element coat, Combat.Blade? b, Transform? anchor = null, float width = .04f, bool body = false)
        {
            // Needs an element, a valid blade, and either an anchor or a blade instance.
            var shown = coat != Combat.Element.None && b != null && b.Valid && (anchor != null || b.Instance != null);
            var on = shown ? anchor ?? b!.Instance!.transform : null;
            // Hiding, or a change of element or host, clears it for a rebuild.
            if ((_fx != null || _glow != null) && (!shown || coat != _shown || _on != on!.gameObject))
                Clear();
            if (!shown)
                return false;
            // Built once per element and host; later calls only lay it along the blade.
            if (_fx == null)
            {
                _shown = coat;
                _on = on!.gameObject;
                _fx = new GameObject("LanvevexCoat");
                _fx.transform.SetParent(on, false);
                Plugin.Trace($"skill fx: {coat} coat on {on.name}");
                // Lightning's glow is at half strength.
                var strength = coat == Combat.Element.Lightning ? .5f : 1f;
                // No glow on a body coat, frost or poison. An anchored coat glows along the line
                // first; an unanchored one glows over the item's largest mesh and falls back to
                // the line when it has no mesh.
                _glow = !body && coat != Combat.Element.Frost && coat != Combat.Element.Poison
                    ? Glow(on, Combat.ElementColour(coat), anchor != null ? _fx.transform : null, strength)
                        ?? Glow(on, Combat.ElementColour(coat), _fx.transform, strength)
                    : null;
                // Each element copies its parts from one of the game's elemental weapons.
                var source = coat switch
                {
                    Combat.Element.Fire or Combat.Element.BlackFire => "SwordDyrnwyn",
                    Combat.Element.Frost => "MaceSilver",
                    Combat.Element.Lightning => "AtgeirHimminAfl",
                    Combat.Element.Poison => "AxeJotunBane",
                    _ => null,
                };
                var item = source != null ? ObjectDB.instance?.GetItemPrefab(source) : null;
                // Child paths of the effect parts copied from that weapon.
                var parts = coat switch
                {
                    Combat.Element.BlackFire => new[] { "attach/Burny vfx" },
                    Combat.Element.Fire => new[] { "attach/Burny vfx", "attach/Point Light" },
                    Combat.Element.Frost => new[] { "attach/effects" },
                    Combat.Element.Lightning => new[]
                    {
                        "attach/equiped/Lighting",
                        "attach/equiped/Lighting (1)",
                        "attach/equiped/Sparcs",
                        "attach/Point light",
                    },
                    Combat.Element.Poison => new[]
                    {
                        "attach/poison drip",
                        "attach/poison drip swing",
                        "attach/Glow",
                        "attach/Point light",
                    },
                    _ => new string[0],
                };
                foreach (var path in parts)
                {
                    // a body coat carries no lights
                    if (body && path.EndsWith("Point light"))
                        continue;
                    var part = item != null ? item.transform.Find(path) : null;
                    if (part == null)
                        continue;
                    var copy = UnityEngine.Object.Instantiate(part.gameObject, _fx.transform, false);
                    copy.name = part.name;
                    // Poison's non-cone systems become a thin box one unit long, with double rate
                    // and room.
                    if (coat == Combat.Element.Poison)
                        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var shape = ps.shape;
                            if (shape.shapeType == ParticleSystemShapeType.Cone)
                                continue;
                            shape.shapeType = ParticleSystemShapeType.Box;
                            shape.scale = new Vector3(.06f, .06f, 1f);
                            shape.position = Vector3.zero;
                            shape.rotation = Vector3.zero;
                            var em = ps.emission;
                            em.rateOverTimeMultiplier *= 2f;
                            em.rateOverDistanceMultiplier *= 2f;
                            var main = ps.main;
                            main.maxParticles *= 2;
                        }
                    // Every frost system becomes a thin box, with four times the rate and room.
                    if (coat == Combat.Element.Frost)
                        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var shape = ps.shape;
                            shape.shapeType = ParticleSystemShapeType.Box;
                            shape.scale = new Vector3(.08f, .08f, 1f);
                            shape.position = Vector3.zero;
                            var em = ps.emission;
                            em.rateOverTimeMultiplier *= 4f;
                            var main = ps.main;
                            main.maxParticles *= 4;
                        }
                    // Black fire reuses the torch fire, and Whiten lets its particles be tinted.
                    if (coat == Combat.Element.BlackFire)
                    {
                        // the fire whitened, with black smoke rising through it
                        Whiten(copy);
                        // Dark local smoke named Black rises through the box; the layout below
                        // stretches it too.
                        var black = Particles(_fx.transform, "Black", new Color(.03f, .01f, .01f, .9f), .22f, .5f, .4f);
                        var shape = black.shape;
                        shape.shapeType = ParticleSystemShapeType.Box;
                        shape.scale = new Vector3(.06f, .06f, 1f);
                        var main = black.main;
                        main.gravityModifier = -.4f;
                        var em = black.emission;
                        em.rateOverTime = 70f;
                    }
                    if (coat == Combat.Element.Lightning)
                    {
                        foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var em = ps.emission;
                            // At least 12 times the rate, floored at 45 for Sparcs and 14 for the
                            // rest, then halved on the body. For example, a rate of 2 gives
                            // max(24, 14) = 24, or 12 on the body.
                            em.rateOverTimeMultiplier =
                                Mathf.Max(em.rateOverTimeMultiplier * 12f, ps.name == "Sparcs" ? 45f : 14f)
                                * (body ? .5f : 1f);
                            var bursts = new ParticleSystem.Burst[em.burstCount];
                            em.GetBursts(bursts);
                            // Bursts are six times larger, or three times on the body.
                            for (var i = 0; i < bursts.Length; i++)
                                bursts[i].count = new ParticleSystem.MinMaxCurve(
                                    bursts[i].count.constantMax * (body ? 3f : 6f)
                                );
                            em.SetBursts(bursts);
                            var main = ps.main;
                            // Twenty times the room, at least 300.
                            main.maxParticles = Mathf.Max(main.maxParticles * 20, 300);
                            // The sparks fall behind in world space.
                            if (ps.name == "Sparcs")
                                main.simulationSpace = ParticleSystemSimulationSpace.World;
                            // The arcs become a box as wide as width, so limb coats are thicker.
                            if (ps.name.StartsWith("Lighting"))
                            {
                                var shape = ps.shape;
                                shape.shapeType = ParticleSystemShapeType.Box;
                                shape.scale = new Vector3(width, width, 1f);
                            }
                        }
                        // Lights at half intensity.
                        foreach (var light in copy.GetComponentsInChildren<Light>(true))
                            light.intensity *= .5f;
                    }
                }
            }
            // Laid along the blade, from its middle
            var a = on!.InverseTransformPoint(b!.A);
            // The coat sits at the blade's middle with its z axis along the blade, so a unit-long
            // box stretched to the length spans it.
            var e = on.InverseTransformPoint(b.B);
            var length = (e - a).magnitude;
            _fx.transform.localPosition = (a + e) * .5f;
            if (length > .001f)
                _fx.transform.localRotation = Quaternion.LookRotation((e - a) / length);
            // Each copied part is centred. Where its shape is a box or rectangle, it is stretched
            // to the blade's length.
            foreach (Transform part in _fx.transform)
            {
                switch (part.name)
                {
                    case "effects":
                    case "Black":
                        part.localPosition = Vector3.zero;
                        part.localRotation = Quaternion.identity;
                        foreach (var ps in part.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            if (ps.transform != part)
                            {
                                ps.transform.localPosition = Vector3.zero;
                                ps.transform.localRotation = Quaternion.identity;
                            }
                            SetShapeLength(ps, length);
                        }
                        break;
                    case "Sparcs":
                        part.localPosition = Vector3.zero;
                        // Turning 90 degrees about x lays the part's y axis along the blade, the
                        // axis a rectangle shape lengthens on.
                        part.localRotation = Quaternion.Euler(90f, 0f, 0f);
                        SetShapeLength(part.GetComponent<ParticleSystem>(), length);
                        break;
                    case "Burny vfx":
                    case "Glow vfx":
                        part.localPosition = Vector3.zero;
                        part.localRotation = Quaternion.identity;
                        SetShapeLength(part.GetComponent<ParticleSystem>(), length);
                        foreach (var ps in part.GetComponentsInChildren<ParticleSystem>(true))
                            if (ps.transform != part && (ps.name == "fx_Torch_Basic" || part.name == "Glow vfx"))
                                SetShapeLength(ps, length);
                        break;
                    case "poison drip":
                    case "poison drip swing":
                    case "Glow":
                    case "Lighting":
                    case "Lighting (1)":
                        part.localPosition = Vector3.zero;
                        part.localRotation = Quaternion.identity;
                        SetShapeLength(part.GetComponent<ParticleSystem>(), length);
                        break;
                    // Lights and unnamed parts are only centred.
                    default:
                        part.localPosition = Vector3.zero;
                        break;
                }
            }
            return true;
        }

        public void Clear()
        {
            if (_fx != null)
                UnityEngine.Object.Destroy(_fx);
            // The glow may hang under the item's mesh rather than under _fx, so it is removed on
            // its own.
            if (_glow != null)
                UnityEngine.Object.Destroy(_glow);
            _fx = _glow = null;
        }

        // The upgrader's glow, in the element's colour: over the item's
        // largest mesh, or along a line when one is given
        static GameObject? Glow(Transform item, Color colour, Transform? along = null, float strength = 1f)
        {
            // Copies the upgrade glow from the SwordGold_FrostFire item. Null when that item, or a
            // mesh or line to spread over, is missing.
            var source = ObjectDB.instance?.GetItemPrefab("SwordGold_FrostFire")?.transform.Find("attach/UpgraderGlow");
            // The mesh renderer with the largest bounds and a mesh, used only when no line is
            // given.
            var mesh = along != null
                ? null
                : item.GetComponentsInChildren<MeshRenderer>()
                    .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null)
                    .OrderByDescending(r => r.bounds.size.sqrMagnitude)
                    .FirstOrDefault();
            if (source == null || (mesh == null && along == null))
                return null;
            // Parented to the line, or to the chosen mesh; the name "Glow vfx" lets Show stretch
            // it along the blade.
            var glow = UnityEngine.Object.Instantiate(source.gameObject, along != null ? along : mesh!.transform, false);
            glow.name = along != null ? "Glow vfx" : "LanvevexCoatGlow";
            glow.transform.localPosition = Vector3.zero;
            glow.transform.localRotation = Quaternion.identity;
            glow.transform.localScale = Vector3.one;
            // The colour is scaled so its brightest channel is 1. For example, (2, 1, .5) gives
            // (1, .5, .25).
            var max = Mathf.Max(colour.r, colour.g, colour.b, .001f);
            var tint = new Color(colour.r / max, colour.g / max, colour.b / max);
            foreach (var ps in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.transform.localPosition = Vector3.zero;
                var shape = ps.shape;
                if (mesh != null)
                {
                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    shape.meshRenderer = mesh;
                }
                else
                {
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.scale = new Vector3(.05f, .05f, 1f);
                    shape.rotation = Vector3.zero;
                }
                var main = ps.main;
                // Double alpha, at least .6, and three times the room.
                main.startColor = new Color(tint.r, tint.g, tint.b, Mathf.Max(main.startColor.color.a * 2f, .6f));
                main.maxParticles *= 3;
                var em = ps.emission;
                // Rate times 3 and the strength, so lightning at .5 gets 1.5 times.
                em.rateOverTimeMultiplier *= 3f * strength;
            }
            foreach (var light in glow.GetComponentsInChildren<Light>(true))
            {
                // Lights are tinted and scaled by the strength too.
                light.color = tint;
                light.intensity *= strength;
            }
            Plugin.Trace(
                $"skill fx: coat glow on {(mesh != null ? mesh.name : "the left hand")}, {glow.GetComponentsInChildren<ParticleSystem>(true).Length} particle systems, active {glow.activeInHierarchy}"
            );
            return glow;
        }
    }
}
