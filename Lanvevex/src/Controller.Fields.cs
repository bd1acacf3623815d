using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Lanvevex.Sim;

namespace Lanvevex;

/// <summary>
/// Lanvevex keeps the player's body on the server's feet and conducts its
/// own mesh. A stagger no longer freezes the experience, because the body is
/// staggered but the player is not.
/// </summary>
public partial class Controller : MonoBehaviour
{
    /// <summary>For the runbook's log tap.</summary>
    public readonly List<string> Log = new();
    public string Why = "";
    private readonly Bindings _bindings = new();
    private readonly PhysicsLevel _level = new();
    private readonly Combat _combat = new();
    /// <summary>
    /// One blade per hand, each keeping its own state.
    /// </summary>
    private readonly Combat.Blade _rightBlade = new();
    private readonly Combat.Blade _leftBlade = new();
    /// <summary>
    /// A set because only membership matters. Unlike _hiddenLights, it keeps nothing about the
    /// prior state to restore. Adding an object twice leaves one entry.
    /// </summary>
    private readonly HashSet<GameObject> _hidden = new();
    /// <summary>
    /// Every authored light we switch off, with the state they came in. Dictionary and not HashSet because
    /// the restore must put back what was there — some are already off and must stay off.
    /// </summary>
    private readonly Dictionary<GameObject, Behaviour[]> _hiddenLights = new();
    /// <summary>The rest position for each piece of weapon metal.</summary>
    private readonly Dictionary<GameObject, Vector3> _poleRest = new();
    /// <summary>
    /// -1 marks that no hit has been recorded yet.
    /// </summary>
    private int _windHit = -1;
    /// <summary>
    /// -1 stands for no frame yet, so the first comparison against a frame number of zero or above
    /// always sees a new frame.
    /// </summary>
    private int _posedFrame = -1;
    /// <summary>The last synchronous step, so a frame the tap put through is not fed again.</summary>
    private int _stepFrame = -1;
    private readonly Quaternion[] _leftArmShown = new Quaternion[3];
    /// <summary>The last firing, so a fist held past the end of it cannot start a second one.</summary>
    private float _lastDodgeRoll = -1f;
    /// <summary>
    /// -1 means no count has been seen yet, so the first reading always differs from it.
    /// </summary>
    private int _seenParries = -1;
    // Right-stick tap detection state
    private bool _stickCentred = true;
    // ── Attunement catch state ──
    private float _meterBefore = -1f;      // flow meter reading before block hit
    /// <summary>
    /// Starting far in the past makes any "started lately" test read as long expired. At time 0 the
    /// elapsed time is already 100 seconds.
    /// </summary>
    private float _pickupStart = -100f;    // when the attunement pickup anim started
    private float _feedStart = -100f;      // when the attunement feed anim started

    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Vector3> HeadLookDir =
        AccessTools.FieldRefAccess<CharacterAnimEvent, Vector3>("m_headLookDir");

    /// <summary>The character's root motion.</summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> RootMotion =
        AccessTools.FieldRefAccess<Character, Vector3>("m_rootMotion");

    /// <summary>The body's velocity, as MoveTo built it for the step just taken.</summary>
    private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

    /// <summary>Character's score for the worst height between touches; the fall system's input.</summary>
    private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

    /// <summary>The character's "running" flag that the rest of the game already reads.</summary>
    private static readonly AccessTools.FieldRef<Character, bool> Running =
        AccessTools.FieldRefAccess<Character, bool>("m_running");

    /// <summary>When the body last touched the ground per the game's own test, which the jump is checked against.</summary>
    private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch =
        AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    /// <summary>Counting down from the last jump.</summary>
    private static readonly AccessTools.FieldRef<Character, float> JumpTimer =
        AccessTools.FieldRefAccess<Character, float>("m_jumpTimer");
    private static readonly AccessTools.FieldRef<Character, Vector3> PushForce =
        AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
    /// <summary>
    /// The ground-contact flags Character.FixedUpdate writes and the rest of Character reads.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> HasGroundContact =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
    private static readonly AccessTools.FieldRef<Character, Vector3> ContactNormal =
        AccessTools.FieldRefAccess<Character, Vector3>("m_groundContactNormal");
    private static readonly AccessTools.FieldRef<Character, Vector3> ContactPoint =
        AccessTools.FieldRefAccess<Character, Vector3>("m_groundContactPoint");
    private static readonly AccessTools.FieldRef<Character, Collider> LowestContact =
        AccessTools.FieldRefAccess<Character, Collider>("m_lowestContactCollider");
    private static readonly AccessTools.FieldRef<Character, bool> Sliding =
        AccessTools.FieldRefAccess<Character, bool>("m_sliding");
    private static readonly AccessTools.FieldRef<Character, bool> WallRunning =
        AccessTools.FieldRefAccess<Character, bool>("m_wallRunning");

    /// <summary>The two hands Humanoid actually reads.</summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

    /// <summary>The weapon instances VisEquipment hangs off the body's hand joints.</summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

    /// <summary>
    /// TakeInput is the game's own answer to "should the player be able to type": open text fields, dialogue
    /// and chat, and the menu.
    /// </summary>
    private static readonly Func<PlayerController, bool, bool> TakeInput =
        AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(
            AccessTools.Method(typeof(PlayerController), "TakeInput"));

    /// <summary>Every live Controller; BeforeCloth fans out to each one.</summary>
    private static readonly List<Controller> All = new();

    /// <summary>
    /// Keys come from fixed strings through GetStableHashCode rather than string.GetHashCode, which
    /// .NET does not promise to keep the same between runs.
    /// </summary>
    private static readonly int StateKey = "eh_pose".GetStableHashCode();
    private static readonly int DataKey = "eh_data".GetStableHashCode();
    /// <summary>The item hashes VisEquipment actually holds.</summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> RightQuality =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftQuality =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemQuality");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LeftVariant =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemVariant");
    /// <summary>
    /// Hashed once from fixed strings like StateKey, with separate keys for the coat and its item.
    /// </summary>
    private static readonly int CoatKey = "eh_coat".GetStableHashCode();
    private static readonly int CoatItemKey = "eh_coat_item".GetStableHashCode();
    /// <summary>
    /// Math.Abs keeps the skill id non-negative. A hash of -731 gives 731, the same id as a hash of
    /// 731.
    /// </summary>
    private static readonly int ScytheSkill = Math.Abs("Scythes".GetStableHashCode());
    private static readonly int ThrowingSkill = Math.Abs("Throwing".GetStableHashCode());

    /// <summary>
    /// Static, so one cache serves every Controller, and an entry is found by its string key alone.
    /// </summary>
    private static readonly Dictionary<string, SkinnedPair> SkinnedCache = new();

    /// <summary>Progress of the motion split of a skinned pair; see SplitPair.</summary>
    private sealed class PairSplit
    {
        public GameObject Instance;
        public Vector3[] R0, L0;
        public float[] DriftR, DriftL;
        public float Next;
    }

    /// <summary>
    /// A struct, so a value read out of SkinnedCache is a copy. Changing its fields leaves the
    /// cache untouched until the value is stored back under its key.
    /// </summary>
    private struct SkinnedPair
    {
        public Vector3 AxisRight;
        public Vector3 AxisLeft;
        public Vector3 OffsetRight;
        public Vector3 OffsetLeft;
        public Vector2 RangeRight;
        public Vector2 RangeLeft;
        public float RadiusRight;
        public float RadiusLeft;
    }

    private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailTip =
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");
    /// <summary>Tip distance along the pole, by weapon name.</summary>
    private static readonly Dictionary<string, float> PoleTip = new()
    {
        { "Halberd", 1.87f }, { "Banished Knight's Halberd", 1.9f }, { "Short Spear", 1.66f }, { "Smithscript Spear", 1.66f },
        { "Great Spear", 2.26f }, { "Guardian's Swordspear", 1.84f }, { "Cross-Naginata", 2f },
        { "Spear of the Impaler", 2.2f }, { "Messmer Soldier's Spear", 2.3f }, { "Swift Spear", 1.7f },
        { "Lucerne", 1.9f }, { "Golem's Halberd", 2.2f },
    };
    /// <summary>
    /// Public and static, so a change here applies to every Controller at once. Vector3.down is (0,
    /// -1, 0).
    /// </summary>
    public static Vector3 LeftBladeAxis = Vector3.down;
    public static Vector3 ShieldFaceAxis = Vector3.forward;
    /// <summary>
    /// AccessTools.Method gives null when no method by that name is found, and calling Invoke on
    /// that null throws. Invoke takes its arguments as an object array.
    /// </summary>
    private static readonly MethodInfo AttachBackItem =
        AccessTools.Method(typeof(VisEquipment), "AttachBackItem");
    private static readonly MethodInfo TriggerEquipEffect =
        AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBack =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBack =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
    /// <summary>
    /// Four slots, one per corner. It is static and shared, so its contents hold only until the
    /// next call that fills them.
    /// </summary>
    private static readonly Vector3[] HudCorners = new Vector3[4];

    /// <summary>
    /// The one delegate handed to MagicaCloth for the whole mod: writes every live Controller's pose
    /// before the cloth simulation reads it.
    /// </summary>
    private static readonly MagicaCloth2.MagicaManager.UpdateMethod BeforeCloth = () =>
    {
        // WritePose must not add to or remove from All while this loop runs. Changing a List<T>
        // during foreach makes the enumerator throw InvalidOperationException on its next step.
        foreach (Controller c in All) c.WritePose();
    };

    /// <summary>
    /// Static, so it spans every Controller. A trail maps to one owner at a time.
    /// </summary>
    private static readonly Dictionary<MeleeWeaponTrail, Controller> TrailOwners = new();
    /// <summary>
    /// A scratch list shared by every Controller. Its contents are valid only within the call that
    /// filled them.
    /// </summary>
    private static readonly List<MeleeWeaponTrail> TrailScratch = new();

    /// <summary>StopEmote is the game's own way of ending an emote.</summary>
    private static readonly Action<Character> StopEmote =
        AccessTools.MethodDelegate<Action<Character>>(AccessTools.Method(typeof(Character), "StopEmote"));

    /// <summary>The player's stamina and its regen delay.</summary>
    private static readonly AccessTools.FieldRef<Player, float> StaminaField =
        AccessTools.FieldRefAccess<Player, float>("m_stamina");
    private static readonly AccessTools.FieldRef<Player, float> RegenTimer =
        AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");

    /// <summary>
    /// Called through reflection like AttachBackItem, so it is null if Player has no method by this
    /// name.
    /// </summary>
    private static readonly MethodInfo OnSneaking =
        AccessTools.Method(typeof(Player), "OnSneaking");

    /// <summary>The terrain state Character keeps for snow and ice.</summary>
    private static readonly AccessTools.FieldRef<Character, Heightmap.Biome> LastBiome =
        AccessTools.FieldRefAccess<Character, Heightmap.Biome>("m_lastBiome");
    private static readonly AccessTools.FieldRef<Character, Heightmap> LastHeightmap =
        AccessTools.FieldRefAccess<Character, Heightmap>("m_lastHeightmap");
    private static readonly AccessTools.FieldRef<Character, Vector3> LastGroundHeight =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundHeight");
    private static readonly AccessTools.FieldRef<Character, Vector3> LastDeepSnowWalkPos =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastDeepSnowWalkPos");
    private static readonly AccessTools.FieldRef<Character, Vector3> LastSnowPieceRemove =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastSnowPieceRemove");
    private static readonly AccessTools.FieldRef<Character, bool> IceShoes =
        AccessTools.FieldRefAccess<Character, bool>("m_iceShoes");
    private static readonly AccessTools.FieldRef<Character, bool> Skating =
        AccessTools.FieldRefAccess<Character, bool>("m_skating");

    /// <summary>Snow, ice and wind, off the game's own tests.</summary>
    private static readonly int SnowPieceMask =
        LayerMask.GetMask("piece", "piece_nonsolid", "item", "terrain");
    /// <summary>
    /// Holds at most 32 colliders, so a query that fills it cannot report more than 32 hits. It is
    /// static, so every Controller shares it.
    /// </summary>
    private static readonly Collider[] SnowPieces = new Collider[32];
    private static readonly int SlipperyMask =
        LayerMask.GetMask("static_solid", "Default");
    /// <summary>Every live Vagon.</summary>
    private static readonly System.Reflection.FieldInfo Vagons =
        AccessTools.Field(typeof(Vagon), "m_instances");
    /// <summary>The dodge's stamina cost.</summary>
    private static readonly MethodInfo DodgeStamina =
        AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");

    // Weapon-specific unique skills, by item prefab name.
    private static readonly Dictionary<string, string> UniqueSkills = new()
    {
        { "AtgeirBlackmetal", "Black Flame Tornado" },
        { "AtgeirHimminAfl", "Thunderbolt" },
        { "MaceSilver", "Hoarfrost Stomp" },
        { "AxeBerzerkrLightning", "Blinkbolt: Twinaxe" }
    };

    private static readonly int ParryKey = "eh_parry".GetStableHashCode();
    private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    private static readonly int GhostLayers = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
    /// <summary>
    /// Hashed once here so the animator parameter is looked up by int instead of hashing the string
    /// on every call.
    /// </summary>
    private static readonly int GuardianPowerState = Animator.StringToHash("gpower");
    private static readonly AccessTools.FieldRef<Player, string> EmoteState =
        AccessTools.FieldRefAccess<Player, string>("m_emoteState");
}
