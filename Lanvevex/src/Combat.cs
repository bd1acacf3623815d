/*
 * Turns the sim's attack windows into real hits on the game's characters and objects, and plays
 * the swing sounds and weapon trails that go with them. AfterTick is the per-tick entry point. It
 * first runs the timed work queued by earlier ticks (delayed waves, tornadoes, reaching waves,
 * clouds, bleeding, frame bullets), then calls Swings for sounds and trails, then sweeps each open
 * window through Window, which overlaps the sim's capsules and the held blades and passes every
 * collider to Strike. Strike builds the game's HitData from the weapon, scales it by motion value,
 * boost and element, and swaps the attacker's current attack while Damage runs. Scratch state such
 * as _hitThisWindow, _overlap, _asSkill, _asBullet, _launching and _pendingElement is set just
 * before Strike and reset after it. Per-action state is keyed to _actSerial, which Swings bumps
 * when a new action starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Lanvevex.Anim;
using Lanvevex.Sim;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lanvevex
{
    /// <summary>
    /// The Elden Ring attack animation drives real player damage: every attack window of the sim
    /// sweeps its capsules and the held blades, thrown hits leave as projectiles, weapon skills
    /// deliver their bullets, clouds, tornadoes and elemental coats, and each window plays the
    /// weapon's trails and swing sounds.
    /// </summary>
    public class Combat
    {
        /// <summary>
        /// Shared 32-slot buffer for the non-allocating overlap queries of Window, SkillBullet,
        /// Slam, QuakeAt, Pending and Tornadoes. Colliders past the 32nd in one query are not seen,
        /// and the contents are valid only until the next query.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[32];
        /// <summary>Characters already struck during this blade's window.</summary>
        private readonly HashSet<GameObject> _hitThisWindow = new HashSet<GameObject>();
        /// <summary>
        /// Swings compares the current frame with this to tell whether the same action continues;
        /// -1 makes every window that opens at frame 0 or later count as crossed on the next tick.
        /// </summary>
        private float _lastF = -1f; // sim action frame of the previous tick
        /// <summary>
        /// -1 means no trail is running; Swings switches the trails off once the frame reaches this
        /// value, the action serial moves on, or a blink starts.
        /// </summary>
        private float _trailUntil = -1f; // sim action frame at which its blades' trail ends
        /// <summary>
        /// Set by Strike to the struck object's name, the damage factor and the total damage, for
        /// display and logs.
        /// </summary>
        public string LastHit = "";

        /// <summary>
        /// Both means each window picks its own blade through EarlyOwner, or sweeps both blades
        /// when the two hands hold the same item.
        /// </summary>
        public enum Swinging { Right, Left, Both }

        /// <summary>
        /// BlackFire only gives a trail colour; AddElement has no case for it, nor for Blood, whose
        /// effect comes from the bleed ticks.
        /// </summary>
        public enum Element { None, Fire, Lightning, Poison, Frost, Blood, BlackFire }

        /// <summary>
        /// A held weapon's line in world space, from base A to tip B, kept together with the
        /// previous tick's line so a window can sweep the space between the two poses.
        /// </summary>
        public class Blade
        {
            public ItemDrop.ItemData Item;
            public GameObject Instance; // the held visual; null for unarmed
            /// <summary>
            /// A is the base end and B the tip end; Window lerps each from its previous value, and
            /// the tip is what Beyond lengthens.
            /// </summary>
            public Vector3 A, B;
            public Vector3 PrevA, PrevB;
            public bool Valid, PrevValid;
            /// <summary>
            /// Window uses the largest of this, the hit's radius and 0.05 m as the capsule radius.
            /// </summary>
            public float Radius;

            /// <summary>
            /// Call once per tick per pose: the old line becomes the previous one, so calling twice
            /// in a tick leaves the sweep only the last step.
            /// </summary>
            public void Move(Vector3 a, Vector3 b)
            {
                // The previous pose keeps its own validity, so the first Move after Clear gives
                // Valid true but PrevValid false.
                PrevA = A; PrevB = B; PrevValid = Valid;
                A = a; B = b;
                Valid = true;
            }

            /// <summary>
            /// After Clear the next sweep has no previous pose, and Window then tests only the
            /// current line (t = 1).
            /// </summary>
            public void Clear()
            {
                Valid = PrevValid = false;
            }
        }

        /// <summary>
        /// Motion and guard scales taken when a detached hit is made (thrown projectile, wave,
        /// tornado, shot), so the hit keeps them when it lands later. Strike treats a non-null
        /// Thrown as a detached hit: no adrenaline, no special's hit effect, no kick values and no
        /// slam point.
        /// </summary>
        public sealed class Thrown
        {
            public float Motion;
            public float Guard;
        }

        /// <summary>
        /// One effect prefab to play for a swing, with pitch and volume multipliers.
        /// </summary>
        private struct SwingPart
        {
            public EffectList.EffectData Effect;
            public float Pitch;
            public float Volume;
            /// <summary>
            /// Play disables network init and calls Deepen only for changed parts, and remote
            /// playback plays only these.
            /// </summary>
            public bool Changed => Pitch != 1f || Volume != 1f;
        }

        /// <summary>The sim's capsules the windows of the last tick were swept with.</summary>
        public readonly List<(Vector3 A, Vector3 B)> ErCapsules = new List<(Vector3, Vector3)>();

        /// <summary>Whether a window was swept on the last tick.</summary>
        public bool Live;

        /// <summary>The share of a swing's adrenaline each of its hits gives.</summary>
        private float _share = 1f;

        /// <summary>
        /// Window sets this to the radius of the last window it swept, alongside ErCapsules.
        /// </summary>
        public float Radius = 0.05f;

        /// <summary>
        /// Action counter bumped by Swings whenever a new action or air attack starts. _hitsSerial,
        /// _trailSerial, _boostSerial and _specialStarted are compared with it to detect a new
        /// action.
        /// </summary>
        private int _actSerial;
        /// <summary>
        /// The action seen by the previous Swings call; with _lastAir and _lastF it decides whether
        /// this tick continues the same swing.
        /// </summary>
        private ActionId _lastAct;
        private bool _lastAir;
        /// <summary>
        /// The _actSerial under which the current trail was started; a trail from another serial is
        /// stopped.
        /// </summary>
        private int _trailSerial;
        /// <summary>
        /// Terrain hit effects play once per action; AfterTick clears this when the serial changes.
        /// </summary>
        private bool _terrainEffectDone;
        /// <summary>
        /// An area weapon's impact sound plays once per action; cleared with the serial as well.
        /// </summary>
        private bool _impactDone;
        /// <summary>
        /// Set by Swings whenever a window opens, naming the action, frame, window span and weapon.
        /// </summary>
        public string SwingLog;
        /// <summary>
        /// For 20 frames after a throw window opens its hand counts as empty (ThrownHands); at 30
        /// frames a second that is about two thirds of a second.
        /// </summary>
        public const float ThrowReturnFrames = 20f;
        /// <summary>
        /// When set, Throw aims straight at this point and ThunderboltAt lands on it instead of
        /// using the player's facing.
        /// </summary>
        public static Vector3? AimAt;
        /// <summary>
        /// Degrees taken off the attack's launch angle when the Smithscript Axe is thrown.
        /// </summary>
        private const float AxeLift = 6f;
        public const string ThrownSpin = "lanvevex.thrownspin";
        /// <summary>
        /// Set by Swings when an air attack resumes after a jump landing; AfterTick consumes it
        /// once to carry the struck targets into windows 15 and 16.
        /// </summary>
        private bool _resumedSwing;
        /// <summary>
        /// Set by Swings when a jump landing starts a new strike; AfterTick then copies what air
        /// windows 15 and 16 struck into every window of the landing attack.
        /// </summary>
        private bool _airCarried;
        /// <summary>
        /// When true, a window that struck nothing logs the distance of nearby characters from its
        /// capsules and blades.
        /// </summary>
        public static bool Debug;
        /// <summary>
        /// Static, set from the Kick skill by both AfterTick and Swings. While set, Item returns
        /// the unarmed weapon, Window sweeps widened spheres and no blades, and Strike uses the
        /// kick's stagger and force.
        /// </summary>
        private static bool _kicking;
        /// <summary>
        /// Stagger multiplier of a kick, on top of the unarmed secondary attack's own multiplier.
        /// </summary>
        private const float KickStagger = 2.5f;
        /// <summary>
        /// A kick's sphere radius is the capsule's half length plus radius, times this.
        /// </summary>
        private const float KickReach = 1.15f;
        /// <summary>
        /// Length of the pull vector a Gravitas bullet passes to Strike; the pull speed comes from
        /// it.
        /// </summary>
        private const float GravitasPull = 3f;
        /// <summary>
        /// Highest enemy adrenaline multiplier among characters struck in the current window. Zero
        /// means no enemy was struck, and Window then skips Adrenaline.
        /// </summary>
        private float _adrenalineMult;
        /// <summary>
        /// Unarmed hits give twice the adrenaline.
        /// </summary>
        private const float FistAdrenaline = 2f;
        /// <summary>
        /// Blinkbolt: Twinaxe's Skill2 windows deal 0.9 of their motion value.
        /// </summary>
        private const float TwinaxeSpin = 0.9f;
        /// <summary>
        /// Each target a Vacuum Slice or Piercing Throw shot strikes leaves 0.7 of the damage for
        /// the next: 1, 0.7, 0.49 and so on.
        /// </summary>
        private const float VacuumThrough = 0.7f;
        /// <summary>
        /// Also the frame of the Black Flame Tornado entry in FrameBullets, so the quick tornado
        /// comes at frame 2 of a SkillHeavy.
        /// </summary>
        public const float QuickTornadoFrame = 2f;
        public const float QuickTornadoTall = 0.45f;
        /// <summary>
        /// How long a quick tornado lasts, in seconds.
        /// </summary>
        public const float QuickTornadoLast = 0.45f;
        public const float QuickTornadoPuffs = 0.35f;
        /// <summary>
        /// The action of the previous FrameBulletsDue call; a frame bullet counts as crossed only
        /// within the same action.
        /// </summary>
        private ActionId _bulletAct;
        /// <summary>
        /// Radius of a mist cloud, used both by its pulses and by BulletShape for the two mist
        /// skills.
        /// </summary>
        public const float MistRadius = 3f;
        /// <summary>
        /// A mist cloud is centred this far ahead of the player and one metre up (MistCentre).
        /// </summary>
        public const float MistAhead = 3f;
        public const float MistLast = 3.5f;
        /// <summary>
        /// A chilling mist pulses four times and a poisonous one PoisonPulses times, each pulse one
        /// second after the last.
        /// </summary>
        public const int MistPulses = 4;
        /// <summary>
        /// Seconds of poison a cloud pulse keeps on a character; Boost also uses it as how long a
        /// boost may be stored.
        /// </summary>
        public const float PoisonFor = 10f;
        /// <summary>
        /// Seconds of frost a chilling cloud pulse keeps on a character.
        /// </summary>
        public const float ChillFor = 3f;
        /// <summary>
        /// Frost from an ordinary frost hit lasts at least one second; Ice Spear and Hoarfrost
        /// Stomp set their own times exactly.
        /// </summary>
        private const float FrostHitFor = 1f;
        private const float IceSpearFor = 3f;
        private const float HoarfrostFor = 5f;
        public const int PoisonPulses = 6;
        /// <summary>
        /// Each poison pulse deals the weapon's total damage times the hit's motion value times
        /// 0.25; for 80 damage and Mv 1.2 that is 24 per pulse.
        /// </summary>
        private const float PoisonShare = 0.25f;
        /// <summary>
        /// Seconds from a Lightning Slash bullet to its bolt, which Pending then strikes as a
        /// lightning wave.
        /// </summary>
        public const float BoltDelay = 0.5f;
        /// <summary>
        /// How long a slam tornado lasts in seconds; a spinning one lasts its window's length
        /// instead.
        /// </summary>
        public const float TornadoLast = 2f;
        /// <summary>
        /// Seconds between a slam tornado's strikes: lasting 2 s it strikes at 0, 0.5, 1.0 and 1.5
        /// s, four strikes in all, each at SlamShare of the motion value.
        /// </summary>
        public const float SlamEvery = 0.5f;
        /// <summary>
        /// Seconds between the strikes of a spinning or quick tornado.
        /// </summary>
        public const float SpinEvery = 0.3f;
        /// <summary>
        /// Motion and guard share of each tornado strike; four slam strikes at 0.36 add up to 1.44
        /// of the hit.
        /// </summary>
        private const float SlamShare = 0.36f;
        private const float SpinShare = 0.81f;
        private const float QuickShare = 0.11f;
        /// <summary>
        /// Tornadoes stand one metre ahead of the player, both where they are dropped and when they
        /// follow the player.
        /// </summary>
        public const float TornadoAhead = 1f;
        /// <summary>
        /// A thunderbolt without an aim point lands this many metres ahead.
        /// </summary>
        public const float ThunderboltAhead = 7f;
        /// <summary>
        /// Characters heavier than this, in Rigidbody mass, or taller than LaunchMaxHeight metres,
        /// or bosses, are never launched.
        /// </summary>
        private const float LaunchMaxMass = 120f;
        private const float LaunchMaxHeight = 3f;
        /// <summary>
        /// True while a launching tornado strikes; Strike then launches each character only once
        /// per tornado through _thrownUp and only TornadoThrow metres high.
        /// </summary>
        private bool _launching;
        private const float TornadoThrow = 1.5f;
        /// <summary>
        /// Time until which an unspent boost may still be used; once a swing spends it,
        /// _boostSerial binds it to that action instead.
        /// </summary>
        private float _boostUntil;
        /// <summary>
        /// Keep and Add pairs feed Split: physical damage is multiplied by Keep and the physical
        /// total times Add is added as the element. With the default pair 100 slash stays 100 and
        /// 10 lightning is added; with fire 100 slash becomes 105 plus 5 fire.
        /// </summary>
        public const float ElementKeep = 1f;
        public const float ElementAdd = 0.1f;
        public const float FireKeep = 1.05f;
        public const float FireAdd = 0.05f;
        /// <summary>
        /// Blood keeps 0.6 of the physical damage; its Add goes to AddElement, which has no Blood
        /// case.
        /// </summary>
        private const float BloodKeep = 0.6f;
        private const float BloodAdd = 0.6f;
        /// <summary>
        /// Default coat length for CoatWith, in seconds.
        /// </summary>
        public const float CoatFor = 40f;
        /// <summary>
        /// A bleeding character loses this share of its maximum health each second, or
        /// BossBleedShare for anything Boss counts as a boss.
        /// </summary>
        private const float BleedShare = 0.05f;
        private const float BossBleedShare = 0.005f;
        /// <summary>
        /// A blood hit keeps its target bleeding for five seconds from that hit, ticking once a
        /// second.
        /// </summary>
        private const float BleedFor = 5f;
        private Element _coat;
        /// <summary>
        /// Element a queued wave forces onto its hits, set by Pending around its strikes and reset
        /// to None after.
        /// </summary>
        private Element _pendingElement;
        private float _coatUntil;
        /// <summary>
        /// The weapon the coat belongs to; only hits with this item get the coat, and BoostHeld
        /// drops the coat once it leaves the hand.
        /// </summary>
        private ItemDrop.ItemData _coatItem;
        private const string BloodMist = "fx_bloodweapon_hit";
        /// <summary>
        /// The weapon a boost belongs to, or null when the boost is not bound to one.
        /// </summary>
        private ItemDrop.ItemData _boostItem;
        /// <summary>
        /// The first point a window's own strike touched this window; Window consumes it for the
        /// shockwave and then clears it.
        /// </summary>
        private Vector3? _slamAt;
        /// <summary>
        /// True only while AfterTick's ground windows run Window, so only those can set the slam
        /// point.
        /// </summary>
        private bool _windowStrike;
        /// <summary>
        /// ZDO key carrying the model prefab name a borrowed throw shows, read back by
        /// ShowThrownModel.
        /// </summary>
        public const string ThrownModel = "lanvevex.thrown";
        /// <summary>
        /// Name of the pivot object the thrown model hangs under; ShowThrownModel finds it to know
        /// the model is already built.
        /// </summary>
        private const string ModelName = "LanvevexThrownModel";
        /// <summary>
        /// A thrown weapon's reach is 0.4 of its model's longest dimension; TornadoRadius divides
        /// it back out.
        /// </summary>
        private const float ThrownReachShare = 0.4f;
        private const float SlamDrop = 2.5f;
        /// <summary>
        /// Name of the extra tip trail that TipTrail adds to a blade; Trails handles that trail
        /// apart from the weapon's own ones.
        /// </summary>
        private const string SkillTip = "LanvevexSkillTip";

        /// <summary>
        /// What each window index struck during this action. Ground windows use 0 to n-1, the air
        /// attack's right and left windows 15 and 16, its later landing blows 20 plus the hit
        /// index, and frame bullets 100 plus their table index. The entry's existence also marks
        /// that a throw, special trigger, bullet or quake already ran.
        /// </summary>
        private readonly Dictionary<int, HashSet<GameObject>> _struck = new Dictionary<int, HashSet<GameObject>>();
        /// <summary>
        /// The blade each window index is swept by, fixed at the window's first sweep so a paired
        /// window does not switch hands mid-swing.
        /// </summary>
        private readonly Dictionary<int, Blade> _owners = new Dictionary<int, Blade>();
        /// <summary>
        /// The serial whose struck sets are current; AfterTick resets them when _actSerial moves
        /// past it.
        /// </summary>
        private int _hitsSerial = -1;
        /// <summary>
        /// The action frame FrameBulletsDue saw on the previous tick, so it can tell when a bullet
        /// frame is crossed.
        /// </summary>
        private float _bulletF = -1f;
        /// <summary>
        /// Clouds: next pulse time, centre, element, poison per pulse, pulses left, radius.
        /// </summary>
        private readonly List<(float, Vector3, Element, float, int, float)> _clouds = new List<(float, Vector3, Element, float, int, float)>();
        private readonly Collider[] _cloudOverlap = new Collider[64];
        private readonly HashSet<Character> _inCloud = new HashSet<Character>();
        /// <summary>
        /// Queued waves: time due, centre, radius, hit, weapon, forced element.
        /// </summary>
        private readonly List<(float, Vector3, float, ActiveHit, ItemDrop.ItemData, Element)> _pending = new List<(float, Vector3, float, ActiveHit, ItemDrop.ItemData, Element)>();
        /// <summary>
        /// Tornadoes: next strike time, end time, dropped centre, radius, follows the player, hit,
        /// weapon, seconds between strikes, launches.
        /// </summary>
        private readonly List<(float, float, Vector3, float, bool, ActiveHit, ItemDrop.ItemData, float, bool)> _tornadoes = new List<(float, float, Vector3, float, bool, ActiveHit, ItemDrop.ItemData, float, bool)>();
        /// <summary>
        /// Reaching waves: time due, collider, hit, weapon, skill name, and the set of objects the
        /// whole wave already struck, shared by all its entries.
        /// </summary>
        private readonly List<(float, Collider, ActiveHit, ItemDrop.ItemData, string, HashSet<GameObject>)> _reaching = new List<(float, Collider, ActiveHit, ItemDrop.ItemData, string, HashSet<GameObject>)>();
        /// <summary>
        /// Characters already launched by the current slam tornado; cleared when a new slam tornado
        /// starts.
        /// </summary>
        private readonly HashSet<Character> _thrownUp = new HashSet<Character>();
        /// <summary>
        /// Damage multiplier of a gesture's boost; 1 means no boost.
        /// </summary>
        private float _boost = 1f;
        /// <summary>
        /// -1 while the boost is unspent; once a strike spends it, the boost holds only for that
        /// action's serial.
        /// </summary>
        private int _boostSerial = -1;
        /// <summary>
        /// Bleeding characters: time the bleed ends and time of the next tick.
        /// </summary>
        private readonly Dictionary<Character, (float, float)> _bleeding = new Dictionary<Character, (float, float)>();
        /// <summary>
        /// Copy of the bleeding keys so Bleeding can change the dictionary while walking them.
        /// </summary>
        private readonly List<Character> _bled = new List<Character>();
        /// <summary>
        /// Window indices that sent the shockwave this action, or -1 for GroundSlam's; any entry
        /// stops further shockwaves until the action changes.
        /// </summary>
        private readonly HashSet<int> _slammed = new HashSet<int>();
        /// <summary>
        /// The serial of the action whose special start effect has already played.
        /// </summary>
        private int _specialStarted = -1;
        /// <summary>
        /// The last area struck: centre, radius and Time.time; the time starts at -10 so nothing
        /// counts as recent at start.
        /// </summary>
        public (Vector3, float, float) AoeShown = (Vector3.zero, 0f, -10f);
        /// <summary>
        /// Blades whose trails Swings switched on; StopTrails switches them off and clears the
        /// list.
        /// </summary>
        private readonly List<Blade> _trailed = new List<Blade>();
        /// <summary>
        /// Swing parts already played in this action, keyed as window times 64 plus part index, so
        /// a window with more than 64 parts would collide with the next window's keys.
        /// </summary>
        private readonly HashSet<int> _sounded = new HashSet<int>();

        /// <summary>
        /// Every layer a weapon may strike or touch: world geometry, pieces, characters, hitboxes
        /// and vehicles.
        /// </summary>
        private static readonly int AttackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        /// <summary>
        /// Layers that count as ground for slams, throw origins and GroundAt.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
        /// <summary>
        /// Static because ThrownImpact runs from the projectile's hit with no Combat instance;
        /// entries of destroyed projectiles are pruned whenever a new one is added.
        /// </summary>
        private static readonly Dictionary<Projectile, Action<Collider, Vector3>> PendingSlams = new Dictionary<Projectile, Action<Collider, Vector3>>();
        /// <summary>
        /// Thrown projectiles of tamed-only weapons, checked by ThrownTarget; destroyed ones are
        /// pruned on each throw.
        /// </summary>
        private static readonly HashSet<Projectile> TamedOnlyThrows = new HashSet<Projectile>();
        /// <summary>
        /// Time.time of the last Strike made while a skill action runs; starts at -10.
        /// </summary>
        public static float LastSkillBlow = -10f;
        /// <summary>
        /// Skill, attack kind, bullet frame and early frame. A bullet fires when the action frame
        /// crosses its frame, or earlier from its early frame while the blade's tip is within 0.35
        /// m of the ground. Entries whose early frame equals their frame fire only on the crossing.
        /// </summary>
        public static readonly (string skill, AttackKind kind, float frame, float early)[] FrameBullets =
        {
            ("Lightning Slash", AttackKind.Skill1, 59f, 47f),
            ("Poisonous Mist", AttackKind.Skill1, 52f, 52f),
            ("Chilling Mist", AttackKind.Skill1, 52f, 52f),
            ("Blinkbolt: Long-hafted Axe", AttackKind.Skill2, 30f, 30f),
            ("Black Flame Tornado", AttackKind.SkillHeavy, QuickTornadoFrame, QuickTornadoFrame),
        };
        /// <summary>
        /// Terrain and static geometry only, without the pieces and default layer of GroundMask.
        /// </summary>
        private static readonly int TerrainMask = LayerMask.GetMask("terrain", "static_solid");
        /// <summary>
        /// Launch sets this private field of the launched character to 1 before throwing it up.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
        /// <summary>
        /// Launched characters: launch time and upward speed; LaunchSpeed derives the speed still
        /// left.
        /// </summary>
        public static readonly Dictionary<Character, (float, float)> Launched = new Dictionary<Character, (float, float)>();
        /// <summary>
        /// Reach of each thrown model, cached by drop prefab name.
        /// </summary>
        private static readonly Dictionary<string, float> ThrownReaches = new Dictionary<string, float>();
        /// <summary>
        /// Effect events of each special's clip, cached by clip name, empty results included.
        /// </summary>
        private static readonly Dictionary<string, AnimationEvent[]> ClipEffectsOf = new Dictionary<string, AnimationEvent[]>();
        /// <summary>
        /// Strike swaps these private fields of the attacker for the span of Damage and restores
        /// them after.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> CurrentSecondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        /// <summary>
        /// Trails made by AddTrail with their base transform, blade and base fraction;
        /// FollowAddedTrails keeps them on the blade line and drops destroyed ones.
        /// </summary>
        private static readonly List<(MeleeWeaponTrail, Transform, Blade, float)> Added = new List<(MeleeWeaponTrail, Transform, Blade, float)>();
        /// <summary>
        /// Trail colours and lifetime, written by Trails and TipTrail.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColours = AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> TrailLife = AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime");
        /// <summary>
        /// Each trail's colours as first seen, so tints are always made from the originals and
        /// switching off a tint restores them.
        /// </summary>
        private static readonly Dictionary<MeleeWeaponTrail, Color[]> OwnColours = new Dictionary<MeleeWeaponTrail, Color[]>();
        /// <summary>
        /// Components above 1 give an HDR colour brighter than white.
        /// </summary>
        private static readonly Color LorettaCyan = new Color(0.3f, 1.1f, 3.2f, 1f);
        /// <summary>
        /// The trail's rendered object, whose renderer DarkTrail swaps materials on.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, GameObject> TrailObject = AccessTools.FieldRefAccess<MeleeWeaponTrail, GameObject>("m_trailObject");
        /// <summary>
        /// Unlit copies of trail materials, one per original material.
        /// </summary>
        private static readonly Dictionary<Material, Material> DarkMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Each trail's original material, restored when it is not dark.
        /// </summary>
        private static readonly Dictionary<MeleeWeaponTrail, Material> OwnMaterials = new Dictionary<MeleeWeaponTrail, Material>();
        /// <summary>
        /// Point lists Trails clears when it switches a trail on.
        /// </summary>
        private static readonly FieldInfo TrailPoints = AccessTools.Field(typeof(MeleeWeaponTrail), "m_points");
        private static readonly FieldInfo TrailSmoothed = AccessTools.Field(typeof(MeleeWeaponTrail), "m_smoothedPoints");
        /// <summary>
        /// Trails lowers this to at most 0.0001, so a point is added for even tiny moves.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> TrailStep = AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("m_minVertexDistanceSqr");
        /// <summary>
        /// Fields AddTrail copies from the iron sword's trail onto a new trail so it looks the
        /// same.
        /// </summary>
        private static readonly string[] TrailLooks = { "_emitTime", "_material", "_lifeTime", "_colors", "_sizes", "_minVertexDistance", "_maxVertexDistance", "_maxAngle", "subdivisions" };
        /// <summary>
        /// Peak time of each sound prefab, cached by Peak.
        /// </summary>
        private static readonly Dictionary<GameObject, float> PeakOf = new Dictionary<GameObject, float>();
        /// <summary>
        /// Peak time of each audio clip, cached by ClipPeakTime.
        /// </summary>
        private static readonly Dictionary<AudioClip, float> ClipPeak = new Dictionary<AudioClip, float>();
        /// <summary>
        /// AudioClip.GetData looked up by reflection; Invoke returns its bool result, which
        /// ClipPeakTime checks.
        /// </summary>
        private static readonly MethodInfo GetData = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Pose buffer for 64 bones; EarlyOwner samples only rigs with no more bones than that.
        /// </summary>
        private static readonly ErPose HiltPose = new ErPose(64);
        /// <summary>
        /// ZSFX private fields: Deepen multiplies the volume and pitch modifiers and SkipInto sets
        /// the delay to -1.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSFX, float> VolumeModifier = AccessTools.FieldRefAccess<ZSFX, float>("m_volumeModifier");
        private static readonly AccessTools.FieldRef<ZSFX, float> PitchModifier = AccessTools.FieldRefAccess<ZSFX, float>("m_pitchModifier");
        private static readonly AccessTools.FieldRef<ZSFX, float> Delay = AccessTools.FieldRefAccess<ZSFX, float>("m_delay");

        /// <summary>Whose arms swing the weapons, decided by the stick each attack was committed with.</summary>
        public static Swinging WhichHand(Sim.Player p)
        {
            // Only a one-handed grip can swing the left hand or both; any other grip swings the
            // right.
            if (p.Grip != Grip.OneHand) return Swinging.Right;
            // An air attack swings both only when it is paired, otherwise the right.
            if (p.AirAttackState is AirAttack air) return air.Paired ? Swinging.Both : Swinging.Right;
            // Outside an action, such as while walking, the right hand counts.
            if (p.State != StateKind.Act) return Swinging.Right;
            return HandFor(p, p.Act.Id);
        }

        /// <summary>The hand whose weapon swings the blade currently driving an action.</summary>
        public static Swinging HandFor(Sim.Player p, ActionId id)
        {
            // Non-attack actions such as rolls count as the right hand.
            if (p.Grip != Grip.OneHand || !id.IsAttack) return Swinging.Right;
            // This relies on the AttackKind order. Left-hand kinds lie between LeftLight1 and
            // LeftLight6, and paired kinds between PairedLight1 and PairedJumpLandShort. Reordering
            // the enum changes which hand swings.
            if (id.Kind >= AttackKind.LeftLight1 && id.Kind <= AttackKind.LeftLight6) return Swinging.Left;
            if (id.Kind >= AttackKind.PairedLight1 && id.Kind <= AttackKind.PairedJumpLandShort) return Swinging.Both;
            return Swinging.Right;
        }

        /// <summary>
        /// A pair item, or a right hand with no item (unarmed), sweeps both blades whatever stick
        /// committed the attack.
        /// </summary>
        private static Swinging Hand(Sim.Player p, Blade right)
        {
            return right.Item != null && !Hands.IsPair(right.Item) ? WhichHand(p) : Swinging.Both;
        }

        /// <summary>Fire the trails of whichever blades a remote player's strikes came from (DummyPlayer puppets).</summary>
        public void RemoteTrails(Player vp, Sim.Player p, Blade right, Blade left)
        {
            // Remote puppets strike nothing; only Swings runs, with remote set, so only the sound
            // parts with changed pitch or volume play.
            var h = Hand(p, right);
            Swings(vp, p, h == Swinging.Left ? left : right, h == Swinging.Both ? left : null, remote: true);
        }

        /// <summary>
        /// The order matters: queued timed work runs before Swings, and Swings runs before the
        /// windows because it bumps the action serial that the struck-set reset checks.
        /// </summary>
        public void AfterTick(Player vp, Sim.Player p, Blade right, Blade left, List<string> log)
        {
            // Reset each tick; Window sets it again when any window sweeps.
            Live = false;
            // Set before the queued strikes too, so during a Kick they also use the unarmed
            // weapon.
            _kicking = Kicking(p);
            Pending(vp, p, log);
            Tornadoes(vp, p, log);
            Reaching(vp, p, log);
            Clouds(vp);
            Bleeding(vp);
            // Frame bullets use the right blade whatever hand swings.
            FrameBulletsDue(vp, p, right, log);

            // Cleared before this tick's windows add their capsules.
            ErCapsules.Clear();
            var hand = Hand(p, right);
            Swings(vp, p, hand == Swinging.Left ? left : right, hand == Swinging.Both ? left : null);

            // A new action: its struck sets, owners and once-per-action flags start afresh.
            if (_actSerial != _hitsSerial)
            {
                _hitsSerial = _actSerial;
                // What the air half of an attack struck stays struck in every window of its ground half.
                var carried = new HashSet<GameObject>();
                // Indices 15 and 16 are the air attack's right and left windows.
                foreach (var idx in new[] { 15, 16 })
                    if (_airCarried && _struck.TryGetValue(idx, out var hit)) carried.UnionWith(hit);
                _airCarried = false;
                _struck.Clear();
                // Only when a ground action runs; every hit index of the landing attack gets a
                // copy, so targets the air half struck are skipped there.
                if (carried.Count > 0 && p.State == StateKind.Act)
                    for (var i = 0; i < p.Act.Id.Def().Hits.Length; i++) _struck[i] = new HashSet<GameObject>(carried);
                _owners.Clear();
                _terrainEffectDone = false;
                _impactDone = false;
                // A new action may send its shockwave again.
                _slammed.Clear();
            }

            // An air attack resumed after a ground action keeps what the earlier windows struck.
            if (_resumedSwing)
            {
                // Consumed once per resumption.
                _resumedSwing = false;
                var carried = new HashSet<GameObject>();
                // Every window's struck targets are merged, and go only into air windows that have
                // no set yet.
                foreach (var h in _struck.Values) carried.UnionWith(h);
                foreach (var idx in new[] { 15, 16 })
                {
                    if (carried.Count > 0 && !_struck.ContainsKey(idx)) _struck[idx] = new HashSet<GameObject>(carried);
                }
            }

            // An air attack sweeps its own window plus any blows of the attack it lands into, then
            // returns.
            if (p.AirAttackState is AirAttack airAtk)
            {
                // landing is the first hit index of the landing attack swept during the air
                // attack, and negative when there is none; ground is that attack's definition.
                var landing = Sim.Player.LaterBlow(airAtk, out var ground);
                // Example: a landing attack of three hits with landing index 1 and one hand gives
                // 1 / (2 + 1) = 1/3 per window; swung with both hands it gives 1/4.
                _share = 1f / ((landing >= 0 ? ground.Hits.Length - landing : 0) + (hand == Swinging.Both ? 2 : 1));
                // The landing condition sits in the loop test, so a negative landing runs no
                // iteration.
                for (var i = landing; landing >= 0 && i < ground.Hits.Length; i++)
                {
                    // Index 20 plus the hit index keeps these windows apart from the air window
                    // and from the ground action's own indices.
                    if (p.AirBlowHit(i) is { } hit) Window(vp, p, hit, 20 + i, hand, right, left, log);
                }

                // The air attack's own window, swept by both blades when the attack it lands into swings both.
                if (p.ActiveHitNow() is not { } throwHit) return;
                // The landing attack's hit bitmask decides below whether each blade gets its own
                // window.
                var landingAttack = airAtk.Moveset.Attack(Sim.Player.LandingOf(airAtk));
                // landingHits is the landing attack's hit bitmask. x & (x - 1) is non-zero only when
                // more than one bit is set. Example: 0b101 & 0b100 = 0b100.
                var landingHits = landingAttack != null ? Sim.Player.SwingHits(landingAttack) : 0u;
                // With both blades valid and a landing attack of two or more hits, the right blade
                // sweeps window 15 and the left window 16; the non-short-circuit | runs both
                // Window calls even when the first strikes.
                if (hand == Swinging.Both && right.Valid && left.Valid && (landingHits & (landingHits - 1)) != 0
                        ? Window(vp, p, throwHit, 15, Swinging.Right, right, left, log) | Window(vp, p, throwHit, 16, Swinging.Left, right, left, log)
                        : Window(vp, p, throwHit, 15, hand, right, left, log))
                    p.MarkHit();
                // An air attack never reaches the ground windows below.
                return;
            }

            // Ground windows run only during attack actions.
            if (p.State != StateKind.Act || !p.Act.Id.IsAttack) return;
            var hits = p.Act.Id.Def().Hits;
            var n = hits.Length;
            // Each window gets an equal share of a swing's adrenaline: a four-hit attack gives
            // 0.25 per hit, and the Max guards an attack with no hits.
            _share = 1f / Mathf.Max(n, 1);
            for (var i = 0; i < n; i++)
            {
                // Windows the sim has already marked as landed in its bitmask are skipped.
                if ((p.Act.Landed & (1 << i)) != 0) continue;
                // Null when there is nothing to sweep for this window on this tick.
                var hit = p.WindowHit(i);
                if (hit == null) continue;
                // The last window of a quake skill is a ground quake instead of a sweep.
                if (Quake(p, hits, i)) { QuakeAt(vp, p, hit, i, hand == Swinging.Left ? left : right, log); continue; }
                // A skill's bullet is delivered once and never strikes as the window too.
                if (hits[i].Throw == 3) { SkillBullet(vp, p, hit, i, hand == Swinging.Left ? left : right, log); continue; }
                // Twinaxe's Skill2 windows hit with 0.9 of their motion value; a copy is made so
                // the attack definition is not changed.
                if (SkillName(p) == "Blinkbolt: Twinaxe" && Sim.Player.AsFirst(p.Act.Id.Kind) == AttackKind.Skill2)
                    hit = new ActiveHit { Attack = hit.Attack, Mv = hit.Mv * TwinaxeSpin, GuardDamage = hit.GuardDamage, Stop = hit.Stop, Radius = hit.Radius, SweepA = hit.SweepA, SweepB = hit.SweepB };
                // Only these windows may set a slam point; finally resets the flag even if Window
                // throws.
                _windowStrike = true;
                try { Window(vp, p, hit, i, hand, right, left, log); }
                finally { _windowStrike = false; }
            }

            // After the windows, because both calls read state the windows set this tick.
            SpecialStart(vp, p, hand == Swinging.Left ? left : right, log);
            // GroundSlam does nothing once a window has sent a shockwave this action.
            GroundSlam(vp, p, hits, hand == Swinging.Left ? left : right, log);
        }

        /// <summary>
        /// An area weapon's shockwave for an attack whose windows struck nothing: it lands where the
        /// blade touches the ground, or where it is once the last window is well over.
        /// </summary>
        private void GroundSlam(Player vp, Sim.Player p, Hit[] hits, Blade blade, List<string> log)
        {
            // An area weapon slams here only when no shockwave ran yet this action, the blade is
            // valid, the attack slams and nothing is thrown.
            var item = Item(vp, blade);
            if (hits.Length == 0 || _slammed.Count > 0 || blade == null || !blade.Valid
                    || !Slams(item) || !Slamming(p) || Throws(p)) return;
            var last = hits[hits.Length - 1];
            // Not before the first window opens.
            if (p.Act.F < hits[0].From) return;
            // A little wider than the blade so a tip just above the ground counts as touching.
            var r = Mathf.Max(blade.Radius, 0.05f) + 0.05f;
            // Up to six frames after the last window it waits for the blade to touch the ground;
            // past that it slams wherever the tip is. With a last window ending at frame 40 the
            // slam waits until frame 46.
            if (p.Act.F <= last.To + 6f &&
                !Physics.CheckCapsule(blade.A, blade.B, r, GroundMask, QueryTriggerInteraction.Ignore)) return;
            var slamAt = blade.B;
            // -1 marks GroundSlam's own shockwave and stops any further one this action.
            _slammed.Add(-1);
            // The shockwave strikes with the last window's values.
            var area = new ActiveHit { Attack = p.Act.Id.Moveset.Info.Attack, Mv = last.Mv, GuardDamage = last.GuardDamage, Stop = last.Stop, Radius = last.Radius };
            // Cleared so nothing is excluded from the shockwave.
            _hitThisWindow.Clear();
            Slam(vp, p, item, area, slamAt, area.Stop * 0.5f, log);
        }

        /// <summary>Whether a thrown tamed-only weapon may strike a target; null when the projectile is not one.</summary>
        public static bool? ThrownTarget(Projectile projectile, IDestructible target)
        {
            // Null lets the caller keep its own targeting for projectiles that are not tamed-only
            // throws.
            if (!TamedOnlyThrows.Contains(projectile)) return null;
            return target is Character character && character.IsTamed();
        }

        /// <summary>Runs the shockwave a thrown area weapon carries where it lands.</summary>
        public static void ThrownImpact(Projectile projectile, Collider collider, Vector3 point)
        {
            if (projectile != null && PendingSlams.TryGetValue(projectile, out var slam))
            {
                // Removed before running, so a second impact of the same projectile does nothing.
                PendingSlams.Remove(projectile);
                slam(collider, point);
            }
        }

        private static bool IsThrow(Sim.Player p, int index)
        {
            // In an air attack, indices 0, 15 and 16 all mean the air window.
            if (p.AirAttackState is AirAttack air)
                return (index == 0 || index == 15 || index == 16) && air.Def.Throw != 0;
            var hits = p.State == StateKind.Act && p.Act.Id.IsAttack ? p.Act.Id.Def().Hits : null;
            // Throw 1 throws the right weapon and 2 the left; Throw 3 marks a skill bullet, not a
            // throw.
            return hits != null && index < hits.Length && (hits[index].Throw == 1 || hits[index].Throw == 2);
        }

        private static bool Throws(Sim.Player p)
        {
            if (p.AirAttackState is AirAttack air) return air.Def.Throw != 0;
            return p.State == StateKind.Act && p.Act.Id.IsAttack
                   && p.Act.Id.Def().Hits.Any(h => h.Throw == 1 || h.Throw == 2);
        }

        /// <summary>Which hands are empty because their weapon is in flight.</summary>
        public static (bool, bool) ThrownHands(Sim.Player p)
        {
            if (p.AirAttackState is AirAttack air)
            {
                // Example: an air throw opening at frame 10 leaves its hand empty from frame 10 up
                // to 30.
                var away = air.Def.Throw != 0 && air.F >= air.Def.From && air.F < air.Def.From + ThrowReturnFrames;
                return (away && air.Def.Throw == 1, away && air.Def.Throw == 2);
            }
            if (p.State != StateKind.Act || !p.Act.Id.IsAttack) return (false, false);
            var right = false;
            var left = false;
            var skill = SkillName(p);
            // Bullet hits (Throw 3) also empty a hand, but only for the full Piercing Throw and
            // Scattershot Throw skills.
            var skillThrow = Sim.Player.FullSkill(p.Act.Id) && (skill == "Piercing Throw" || skill == "Scattershot Throw");
            foreach (var h in p.Act.Id.Def().Hits)
            {
                if (!(h.Throw == 1 || h.Throw == 2 || h.Throw == 3 && skillThrow)) continue;
                // Each throw empties its hand only for ThrowReturnFrames after its window opens.
                if (p.Act.F < h.From || p.Act.F >= h.From + ThrowReturnFrames) continue;
                right |= h.Throw == 1 || h.Throw == 3;
                // Scattershot Throw's bullets empty both hands, Piercing Throw's only the right.
                left |= h.Throw == 2 || h.Throw == 3 && skill == "Scattershot Throw";
            }
            return (right, left);
        }

        private static Vector3 ThrowOrigin(Player vp, Vector3 toward)
        {
            // 1.3 m up from the feet.
            var chest = vp.transform.position + Vector3.up * 1.3f;
            toward.y = 0f;
            // Half a metre ahead along the flat aim, or along the facing when the aim is nearly
            // vertical.
            var ahead = chest + (toward.sqrMagnitude > 0.0001f ? toward.normalized : vp.transform.forward) * 0.5f;
            // When geometry lies between chest and that point, the throw starts at the chest
            // instead.
            return Physics.Linecast(chest, ahead, GroundMask, QueryTriggerInteraction.Ignore) ? chest : ahead;
        }

        /// <summary>
        /// Throws the weapon as its projectile attack; a weapon without one flies as a flint spear's
        /// projectile wearing the weapon's own model.
        /// </summary>
        private bool Throw(Player vp, Sim.Player p, ActiveHit hit, ItemDrop.ItemData weapon, List<string> log)
        {
            // A secondary attack with a projectile is the weapon's throw and wins over the primary
            // attack.
            var attack = weapon?.m_shared.m_secondaryAttack != null && weapon.m_shared.m_secondaryAttack.m_attackProjectile != null
                ? weapon.m_shared.m_secondaryAttack
                : weapon?.m_shared.m_attack;
            // A weapon with no projectile borrows the flint spear's thrown projectile.
            var borrowed = weapon != null && attack?.m_attackProjectile == null;
            if (borrowed)
            {
                var spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
                attack = spear != null ? spear.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack : null;
            }
            // false leaves the window to be swept as an ordinary melee window.
            if (attack?.m_attackProjectile == null) return false;

            // The name comes from the weapon of the swing's moveset, not from the item thrown.
            var name = ErData.Weapons[SwingMoveset(p).Weapon].Name;
            Vector3 origin, dir;
            // Aimed throws start toward the aim point and fly straight at it.
            if (AimAt.HasValue)
            {
                origin = ThrowOrigin(vp, AimAt.Value - vp.transform.position);
                dir = (AimAt.Value - origin).normalized;
            }
            else
            {
                var aim = vp.GetAimDir(vp.transform.position);
                origin = ThrowOrigin(vp, aim);
                var angle = attack.m_launchAngle - (name == "Smithscript Axe" ? AxeLift : 0f);
                // The aim is rotated about its horizontal side axis by the launch angle; a zero
                // angle leaves it as is.
                dir = angle != 0f ? Quaternion.AngleAxis(angle, Vector3.Cross(Vector3.up, aim)) * aim : aim;
            }

            var go = Object.Instantiate(attack.m_attackProjectile, origin, Quaternion.LookRotation(dir));
            // The ZDO carries the model name and spin kind so every client's ShowThrownModel can
            // rebuild the weapon's look on the projectile.
            if (borrowed && weapon.m_dropPrefab != null)
            {
                var zdo = go.GetComponent<ZNetView>()?.GetZDO();
                zdo?.Set(ThrownModel, weapon.m_dropPrefab.name);
                // Spin kind 1 is the axe, 2 the hammer, 0 no spin.
                zdo?.Set(ThrownSpin, name == "Smithscript Axe" ? 1 : name == "Smithscript Hammer" ? 2 : 0);
                ShowThrownModel(go.GetComponent<Projectile>());
            }

            // Random skill factor times the hit's motion scale times the damage setting.
            var factor = vp.GetRandomSkillFactor(weapon.m_shared.m_skillType) * MotionScale(p, hit) * Settings.DamageScale.Value;
            // The status effect goes on when its chance is 1 or more, or when a random roll falls
            // under it.
            var chance = weapon.m_shared.m_attackStatusEffectChance;
            var data = new HitData
            {
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_pushForce = weapon.m_shared.m_attackForce * attack.m_forceMultiplier * factor * Settings.WeaponKnockbackScale.Value,
                m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_staggerMultiplier = attack.m_staggerMultiplier * GuardScale(p, hit) * Settings.PoiseScale.Value,
                m_skillLevel = vp.GetSkillLevel(weapon.m_shared.m_skillType),
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_skill = weapon.m_shared.m_skillType,
                m_skillRaiseAmount = attack.m_raiseSkillAmount,
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = weapon.GetDamage(),
                m_statusEffectHash = weapon.m_shared.m_attackStatusEffect != null
                                     && (chance >= 1f || UnityEngine.Random.Range(0f, 1f) < chance)
                    ? weapon.m_shared.m_attackStatusEffect.NameHash() : 0,
            };
            data.SetAttacker(vp);
            data.m_damage.Modify(factor);
            data.m_healthReturn = attack.m_attackHealthReturnHit;
            data.m_eitrAdd = attack.m_attackEitrAdd;
            data.m_variant = weapon.m_shared.m_hitVariant >= 0 ? weapon.m_shared.m_hitVariant : (short)0;
            // Example: 60 of 100 health with 0.01 per missing point multiplies damage by 1 + 40 ×
            // 0.01 = 1.4.
            if (attack.m_damageMultiplierPerMissingHP > 0f)
                data.m_damage.Modify(1f + (vp.GetMaxHealth() - vp.GetHealth()) * attack.m_damageMultiplierPerMissingHP);
            // Example: 60% health with a multiplier of 0.5 gives 1 + 0.4 × 0.5 = 1.2.
            if (attack.m_damageMultiplierByTotalHealthMissing > 0f)
                data.m_damage.Modify(1f + (1f - vp.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing);
            // Status effects adjust the hit before it is handed to the projectile.
            vp.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref data);

            // A consumed spear leaves the inventory; a stack throws one of its items.
            var spent = (Settings.ThrowSpears.Value || weapon.m_shared.m_maxStackSize > 1) && attack.m_consumeItem && !IsHarpoon(weapon) && !borrowed;
            var item = weapon;
            // A stack hands the projectile a clone holding one item, and the stack itself loses
            // one below.
            if (spent && weapon.m_stack > 1)
            {
                item = weapon.Clone();
                item.m_stack = 1;
            }

            var projectile = go.GetComponent<Projectile>();
            var velocity = dir * attack.m_projectileVel;
            // An aimed throw raises its upward speed by half the projectile's gravity times the
            // flight time, capped at 2 s. At 20 m/s over 10 m with gravity 5 that adds 1.25 m/s.
            if (AimAt.HasValue && projectile != null && attack.m_projectileVel > 0f)
                velocity.y += 0.5f * projectile.m_gravity * Mathf.Min(Vector3.Distance(AimAt.Value, origin) / attack.m_projectileVel, 2f);
            // Smithscript axes and hammers flying on the borrowed projectile get a ray radius at
            // least as large as their model's reach.
            if (borrowed && projectile != null && (name == "Smithscript Axe" || name == "Smithscript Hammer"))
                projectile.m_rayRadius = Mathf.Max(projectile.m_rayRadius, ThrownReach(weapon));
            // The item is passed only when it is spent.
            go.GetComponent<IProjectile>()?.Setup(vp, velocity, attack.m_attackHitNoise, data, spent ? item : null, null);
            if (projectile != null && attack.m_spawnOnHit != null && attack.m_spawnOnHitChance > 0f)
            {
                projectile.m_spawnOnHit = attack.m_spawnOnHit;
                projectile.m_spawnOnHitChance = attack.m_spawnOnHitChance;
            }

            // Destroyed projectiles are dropped first.
            TamedOnlyThrows.RemoveWhere(k => k == null);
            if (weapon.m_shared.m_tamedOnly && projectile != null) TamedOnlyThrows.Add(projectile);

            // Area weapons carry their shockwave to the point of impact, only on charged throws
            // when the setting asks for that.
            if (Slams(weapon) && projectile != null && (!Settings.SledgeAoeChargedOnly.Value || Charged(p)))
            {
                // Scales are taken now, since the impact comes after the action may have changed.
                var thrown = new Thrown { Motion = MotionScale(p, hit), Guard = GuardScale(p, hit) };
                foreach (var gone in PendingSlams.Keys.Where(k => k == null).ToList()) PendingSlams.Remove(gone);
                PendingSlams[projectile] = (collider, at) =>
                {
                    // The window's pending slam point is saved here and restored after, so an
                    // impact does not disturb it.
                    var slamAt = _slamAt;
                    _hitThisWindow.Clear();
                    var struck = collider != null ? Projectile.FindHitObject(collider) : null;
                    // The object the projectile hit directly is pre-marked so the shockwave does
                    // not strike it a second time.
                    if (struck != null) _hitThisWindow.Add(struck);
                    var slamLog = new List<string>();
                    Slam(vp, p, weapon, hit, at, hit.Stop * 0.5f, slamLog, thrown);
                    _slamAt = slamAt;
                    // The impact's log lines are traced on their own, since no tick log is open
                    // then.
                    slamLog.ForEach(Plugin.Trace);
                };
            }

            // The attack's trigger, trail start and start effects play at the throw origin facing
            // the throw.
            var rotation = Quaternion.LookRotation(dir);
            attack.m_triggerEffect.Create(origin, rotation, null, 1f, -1, vp.GetZDOID());
            attack.m_trailStartEffect.Create(origin, rotation, null, 1f, -1, vp.GetZDOID());
            attack.m_startEffect.Create(origin, rotation, null, 1f, -1, vp.GetZDOID());

            if (spent)
            {
                Controller.Local?.SyncInstantly();
                // A stack loses one item; a single item is unequipped and removed.
                if (weapon.m_shared.m_maxStackSize > 1 && weapon.m_stack > 1) weapon.m_stack--;
                else
                {
                    vp.UnequipItem(weapon, false);
                    vp.GetInventory().RemoveItem(weapon);
                }
            }

            log.Add(string.Format("throw: {0} at {1:0} m/s, radius {2:0.00} m, x{3:0.00} ({4:0}){5}",
                attack.m_attackProjectile.name, attack.m_projectileVel, projectile != null ? projectile.m_rayRadius : (float?)null,
                factor, data.GetTotalDamage(), spent ? ", spear thrown away" : ""));
            CombatLog.Dealt($"{p.Act.Id} → thrown {weapon.m_shared.m_name} (x{factor:0.00}, on impact)", data.GetTotalDamage());
            return true;
        }

        /// <summary>
        /// One window of a strike: the sim's swept capsules, then the held blades from their previous
        /// pose to this one, then the weapon's shockwave where the window first struck.
        /// </summary>
        private bool Window(Player vp, Sim.Player p, ActiveHit hit, int index, Swinging hand, Blade right, Blade left, List<string> log)
        {
            // The owner is chosen once per window index and kept.
            if (!_owners.TryGetValue(index, out var owner))
            {
                // Maps the index to a hit of the attack: 20 plus i gives i, 15 and 16 give the air
                // window 0. Index 22 means hit 2 of the landing attack.
                var window = index >= 20 ? index - 20 : index >= 15 ? 0 : index;
                owner = hand == Swinging.Both ? EarlyOwner(p, p.AirAttackState.HasValue, p.Act.Id, window, right, left)
                    : hand == Swinging.Left ? left : right;
                _owners[index] = owner;
            }
            // First sweep of this window in this action: the special trigger plays for window 0,
            // and a throw window throws.
            if (!_struck.TryGetValue(index, out var struck))
            {
                _struck[index] = struck = new HashSet<GameObject>();
                if (index == 0) SpecialTrigger(vp, p, hit, Item(vp, owner), log);
                if (IsThrow(p, index) && Throw(vp, p, hit, Item(vp, owner), log))
                {
                    // The player's own object in the struck set marks a thrown window, so every
                    // later sweep of it returns false at once.
                    struck.Add(vp.gameObject);
                    // A thrown air window marks the air attack as having hit.
                    if (p.AirAttackState.HasValue) p.MarkHit();
                }
            }
            if (struck.Contains(vp.gameObject)) return false;

            // Starting from what the window already struck makes each target struck at most once
            // per window across ticks.
            _hitThisWindow.Clear();
            _hitThisWindow.UnionWith(struck);
            // Reset per window; Strike raises it for each enemy struck.
            _adrenalineMult = 0f;
            var any = false;
            // Hit stop and the target's freeze use half the hit's stop.
            var stop = hit.Stop * 0.5f;
            var radius = Mathf.Max(hit.Radius, 0.05f, owner != null ? owner.Radius : 0f);
            Live = true;
            Radius = radius;
            // Only the last of the five sweep capsules is recorded.
            ErCapsules.Add((Space.ToUnity(hit.SweepA[4]), Space.ToUnity(hit.SweepB[4])));
            for (var j = 0; j < 5; j++)
            {
                var a = Space.ToUnity(hit.SweepA[j]);
                var b = Space.ToUnity(hit.SweepB[j]);
                var mid = (a + b) * 0.5f;
                // A kick sweeps a sphere around the capsule's midpoint: a 0.8 m capsule with
                // radius 0.1 gives (0.4 + 0.1) × 1.15 = 0.575 m.
                var n = _kicking
                    ? Physics.OverlapSphereNonAlloc(mid, ((b - a).magnitude * 0.5f + radius) * KickReach, _overlap, AttackMask, QueryTriggerInteraction.Ignore)
                    : Physics.OverlapCapsuleNonAlloc(a, b, radius, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                // The sim's capsules strike with the owner's item.
                for (var q = 0; q < n; q++) any |= Strike(vp, p, Item(vp, owner), hit, _overlap[q], mid, stop, log);
            }

            // When both hands hold the same item, unarmed included, both blades sweep the window.
            var pair = hand == Swinging.Both && Item(vp, right) == Item(vp, left);
            // A kick sweeps no blades.
            foreach (var blade in _kicking ? new Blade[0] : pair ? new[] { right, left } : new[] { owner })
            {
                if (blade == null || !blade.Valid) continue;
                var r = Mathf.Max(hit.Radius, 0.05f, blade.Radius);
                var beyond = Beyond(p);
                for (var x = 0; x < 5; x++)
                {
                    // Five steps at t = 0, 0.25, 0.5, 0.75 and 1 between the previous and the
                    // current pose; without a previous pose all five test the current line.
                    var t = blade.PrevValid ? x / 4f : 1f;
                    var baseAt = Vector3.Lerp(blade.PrevA, blade.A, t);
                    var tipAt = Vector3.Lerp(blade.PrevB, blade.B, t);
                    // Bloody Slash lengthens the tip by BloodReach; a zero-length line stays
                    // unchanged.
                    tipAt += (tipAt - baseAt).normalized * beyond;
                    var n = Physics.OverlapCapsuleNonAlloc(baseAt, tipAt, r, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                    for (var q = 0; q < n; q++) any |= Strike(vp, p, Item(vp, blade), hit, _overlap[q], (baseAt + tipAt) * 0.5f, stop, log);
                }
            }

            var weapon = Item(vp, owner);
            // The shockwave goes once per action, at the first point this window struck, and not
            // during throws.
            if (_slamAt.HasValue && _slammed.Count == 0 && Slams(weapon) && Slamming(p) && !Throws(p) && _slammed.Add(index))
                any |= Slam(vp, p, weapon, hit, _slamAt.Value, stop, log);
            // Cleared each window, so a later window starts without a slam point.
            _slamAt = null;
            // Adrenaline is given once per window, only when an enemy was struck.
            if (_adrenalineMult > 0f) Adrenaline(vp, p, weapon);
            // What this window struck stays struck for the rest of the action.
            struck.UnionWith(_hitThisWindow);
            if (any && Settings.HitStop.Value) p.HitStop = stop;
            // A window that struck nothing logs who stood near.
            if (Debug && !any) log.Add($"window {index} f={p.Act.F:0.0}: {Nearest(vp, hit, right, left)}");
            return any;
        }

        private static float Beyond(Sim.Player p)
        {
            // The full Bloody Slash reaches 1.5 m beyond the tip; anything else adds nothing.
            return SkillName(p) == "Bloody Slash" && Sim.Player.FullSkill(p.Act.Id) ? BloodReach : 0f;
        }

        private static string Nearest(Player vp, ActiveHit hit, Blade right, Blade left)
        {
            var near = new List<string>();
            foreach (var c in Character.GetAllCharacters())
            {
                // Only characters within 4 m are listed.
                if (c == vp || Vector3.Distance(c.transform.position, vp.transform.position) > 4f) continue;
                var centre = c.GetCenterPoint();
                var er = float.MaxValue;
                var held = float.MaxValue;
                for (var i = 0; i < 5; i++)
                    er = Mathf.Min(er, SegmentDistance(Space.ToUnity(hit.SweepA[i]), Space.ToUnity(hit.SweepB[i]), centre));
                foreach (var blade in new[] { right, left })
                    if (blade != null && blade.Valid) held = Mathf.Min(held, SegmentDistance(blade.A, blade.B, centre));
                near.Add($"{c.name} centre: ER capsule {er:0.00} m, hands/items {held:0.00} m");
            }
            return near.Count > 0 ? string.Join("; ", near) : "nobody near";
        }

        private static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            // The point is projected onto the segment and clamped to its ends; a segment shorter
            // than 1e-4 m counts as its first point.
            var t = ab.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(a + ab * t, p);
        }

        public static Blade Nearer(Blade right, Blade left, Vector3 point)
        {
            // With one blade invalid the other is returned, and the right one when both are
            // invalid.
            if (left == null || !left.Valid) return right;
            if (right == null || !right.Valid) return left;
            // Otherwise the blade whose midpoint is nearer wins, the right one on a tie.
            return Vector3.Distance(point, (left.A + left.B) * 0.5f) < Vector3.Distance(point, (right.A + right.B) * 0.5f) ? left : right;
        }

        private static ItemDrop.ItemData Item(Player vp, Blade b)
        {
            // A kick always uses the unarmed weapon; a null blade or empty hand falls back to it
            // too, and null comes back only when there is no unarmed weapon.
            var item = _kicking ? null : b?.Item;
            if (item != null) return item;
            return vp.m_unarmedWeapon != null ? vp.m_unarmedWeapon.m_itemData : null;
        }

        public static string SkillName(Sim.Player p)
        {
            // Null outside an action or for a skill index outside the skill table.
            if (p == null || p.State != StateKind.Act || p.Act.Id.Skill < 0 || p.Act.Id.Skill >= ErData.Skills.Length) return null;
            return ErData.Skills[p.Act.Id.Skill].Name;
        }

        private static bool Kicking(Sim.Player p)
        {
            return SkillName(p) == "Kick";
        }

        /// <summary>Deals one weapon hit to whatever owns the collider, as the game's own attack would.</summary>
        private bool Strike(Player vp, Sim.Player p, ItemDrop.ItemData weapon, ActiveHit hit, Collider collider, Vector3 bladeMid,
            float stop, List<string> log, Thrown thrown = null, bool slam = false, Vector3? pull = null)
        {
            // The collider is resolved to the object that takes damage.
            var struck = Projectile.FindHitObject(collider);
            // Nothing without a weapon or owner, not the player and not anything this window
            // already struck.
            if (weapon == null || struck == null || struck == vp.gameObject || _hitThisWindow.Contains(struck)) return false;
            var character = struck.GetComponent<Character>();
            if (character != null)
            {
                // An enemy is anything hostile, or anything with an AI that can be provoked.
                var enemy = BaseAI.IsEnemy(vp, character) || character.GetBaseAI() != null && character.GetBaseAI().IsAggravatable();
                // Tamed-only weapons strike only tamed characters; other weapons strike enemies,
                // and players only when both sides have PvP on.
                if (weapon.m_shared.m_tamedOnly
                        ? !character.IsTamed()
                        : !enemy && (!character.IsPlayer() || !vp.IsPVPEnabled() || !character.IsPVPEnabled()))
                    return false;
                // A dodge-invincible character is skipped when the weapon is dodgeable.
                if (weapon.m_shared.m_dodgeable && character.IsDodgeInvincible()) return false;
                // Only direct window strikes feed adrenaline.
                if (enemy && thrown == null) _adrenalineMult = Mathf.Max(_adrenalineMult, character.m_enemyAdrenalineMultiplier);
            }

            // ClosestPoint supports only these collider types and convex meshes; for any other the
            // blade's midpoint is used.
            var convex = collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
                         || collider is MeshCollider mesh && mesh.convex;
            var point = convex ? collider.ClosestPoint(bladeMid) : bladeMid;
            // ClosestPoint gives back the same point when it lies inside the collider; a character
            // is then struck at its bounds centre.
            if (point == bladeMid && character != null) point = collider.bounds.center;
            // The slam point comes only from window strikes, and during a skill only from the slam
            // skills.
            if (thrown == null && _windowStrike
                    && (p.State != StateKind.Act || !Sim.Player.IsSkill(p.Act.Id) || SlamSkill(p)))
                _slamAt = _slamAt ?? point;

            // An area weapon's impact sound plays once per action on its first strike, but not
            // while it is slamming, when the shockwave plays its own.
            if (thrown == null && weapon.m_shared.m_attack?.m_attackType == Attack.AttackType.Area && !Slamming(p) && !_impactDone)
            {
                _impactDone = true;
                foreach (var list in new[] { weapon.m_shared.m_triggerEffect, AreaAttack(weapon).m_triggerEffect })
                    Impact(list)?.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
            }

            var attack = weapon.m_shared.m_attack;
            var destructible = struck.GetComponent<IDestructible>();
            // Objects that cannot take damage are not counted as struck; terrain plays the
            // hit-terrain effects once per action.
            if (destructible == null)
            {
                if (!_terrainEffectDone && struck.GetComponent<Heightmap>() != null)
                {
                    _terrainEffectDone = true;
                    weapon.m_shared.m_hitTerrainEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
                    attack?.m_hitTerrainEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
                }
                return false;
            }
            if (character == null && weapon.m_shared.m_tamedOnly) return false;

            // Marked before damage, so another collider of the same object in this window is
            // skipped.
            _hitThisWindow.Add(struck);
            weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
            // A running special plays its own hit effect instead of the attack's.
            var effects = (thrown == null ? SpecialOf(p, weapon) : null) ?? attack;
            effects?.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());

            var skill = weapon.m_shared.m_skillType;
            // A kick uses the unarmed weapon's secondary attack for damage, force and stagger.
            var kick = _kicking && thrown == null ? weapon.m_shared.m_secondaryAttack : null;
            // A kick's multiplier wins over a detached hit's scale, which wins over the window's
            // motion scale.
            var motion = kick != null ? kick.m_damageMultiplier : thrown != null ? thrown.Motion : MotionScale(p, hit);
            // BoostNow spends a stored boost on this action.
            var factor = vp.GetRandomSkillFactor(skill) * motion * Settings.DamageScale.Value * BoostNow();
            var data = new HitData
            {
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_skillLevel = vp.GetSkillLevel(skill),
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_pushForce = weapon.m_shared.m_attackForce * factor * (kick != null ? kick.m_forceMultiplier : 1f)
                              * PushScale(weapon, slam) * Settings.WeaponKnockbackScale.Value,
                m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_staggerMultiplier = (kick != null
                                          ? kick.m_staggerMultiplier * KickStagger
                                          : (attack != null ? attack.m_staggerMultiplier : 1f) * (thrown != null ? thrown.Guard : GuardScale(p, hit)))
                                      * Settings.PoiseScale.Value,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_blockable = weapon.m_shared.m_blockable && !PiercesGuard(p),
                m_skill = skill,
                m_skillRaiseAmount = attack != null ? attack.m_raiseSkillAmount : 1f,
                m_damage = weapon.GetDamage(),
                m_point = point,
                m_dir = (point - vp.transform.position).normalized,
                m_hitCollider = collider,
                m_hitType = HitData.HitType.PlayerHit,
            };
            data.SetAttacker(vp);
            data.m_damage.Modify(factor);

            // Heavy attacks take their bonuses from the secondary attack when the weapon has one.
            var source = Heavy(p) && weapon.m_shared.m_secondaryAttack != null ? weapon.m_shared.m_secondaryAttack : attack;
            if (weapon.m_shared.m_attackStatusEffect != null
                    && (weapon.m_shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.Range(0f, 1f) < weapon.m_shared.m_attackStatusEffectChance))
                data.m_statusEffectHash = weapon.m_shared.m_attackStatusEffect.NameHash();
            data.m_variant = weapon.m_shared.m_hitVariant >= 0 ? weapon.m_shared.m_hitVariant : (short)0;
            if (source != null && kick == null)
            {
                data.m_healthReturn = source.m_attackHealthReturnHit;
                data.m_eitrAdd = source.m_attackEitrAdd;
                if (source.m_damageMultiplierPerMissingHP > 0f)
                    data.m_damage.Modify(1f + (vp.GetMaxHealth() - vp.GetHealth()) * source.m_damageMultiplierPerMissingHP);
                if (source.m_damageMultiplierByTotalHealthMissing > 0f)
                    data.m_damage.Modify(1f + (1f - vp.GetHealthPercentage()) * source.m_damageMultiplierByTotalHealthMissing);
                // The source's spawn-on-hit appears at the struck object when its chance roll
                // passes.
                if (source.m_spawnOnHit != null && source.m_spawnOnHitChance > 0f && UnityEngine.Random.Range(0f, 1f) < source.m_spawnOnHitChance)
                {
                    Object.Instantiate(source.m_spawnOnHit, struck.transform.position, struck.transform.rotation)
                        .GetComponentInChildren<IProjectile>()?.Setup(vp, vp.transform.forward, -1f, null, weapon, null);
                    log.Add("spawn on hit: " + source.m_spawnOnHit.name);
                }
            }
            // The weapon's own spawn-on-hit appears only for the first object struck in the
            // window, since the struck set was just added to.
            if (weapon.m_shared.m_spawnOnHit != null && _hitThisWindow.Count == 1)
                Object.Instantiate(weapon.m_shared.m_spawnOnHit, point, Quaternion.identity).GetComponent<IProjectile>()
                    ?.Setup(vp, Vector3.zero, source != null ? source.m_attackHitNoise : 30f, null, weapon, null);
            // Status effects change the damage first, then Elemental splits what remains.
            vp.GetSEMan().ModifyAttack(skill, ref data);
            Elemental(p, weapon, ref data, character);

            // Gravitas pulls along minus the player's facing: speed is the root of 200 times the
            // pull length, capped at 30 m/s. A pull of 3 gives about 24.5 m/s, and a 50 kg body
            // gets a push of about 490.
            if (pull.HasValue && character != null)
            {
                var flat = pull.Value;
                flat.y = 0f;
                // A character without a Rigidbody counts as 50.
                var mass = character.GetComponent<Rigidbody>()?.mass ?? 50f;
                var speed = Mathf.Min(Mathf.Sqrt(200f * flat.magnitude), 30f);
                data.m_dir = flat.normalized;
                data.m_pushForce = speed * mass / 2.5f;
            }

            // The game reads the attacker's current attack while it takes the damage.
            var heavy = Heavy(p);
            var savedAttack = CurrentAttack(vp);
            var savedSecondary = CurrentSecondary(vp);
            // A clone, so pointing it at the weapon does not change the item's shared attack.
            var current = (heavy && weapon.m_shared.m_secondaryAttack != null ? weapon.m_shared.m_secondaryAttack : attack)?.Clone();
            if (current != null) AttackWeapon(current) = weapon;
            CurrentAttack(vp) = current;
            CurrentSecondary(vp) = heavy;
            // A launching tornado launches each character once per tornado, at the tornado height;
            // otherwise Launch itself decides by skill.
            if (!_launching || _thrownUp.Add(character)) Launch(p, character, _launching, _launching ? TornadoThrow : 3f);
            if (p.State == StateKind.Act && Sim.Player.IsSkill(p.Act.Id)) LastSkillBlow = Time.time;
            // finally puts the attacker's own attack back even if Damage throws.
            try { destructible.Damage(data); }
            finally
            {
                CurrentAttack(vp) = savedAttack;
                CurrentSecondary(vp) = savedSecondary;
            }

            if (character != null && data.m_healthReturn > 0f) vp.Heal(data.m_healthReturn, true);
            if (character != null && data.m_eitrAdd > 0f) vp.AddEitr(data.m_eitrAdd);
            // Frost keeps the frost effect on: exactly 3 s for Ice Spear and 5 s for Hoarfrost
            // Stomp, at least 1 s for other hits.
            if (data.m_damage.m_frost > 0f && character != null)
            {
                var frostSkill = _asSkill ?? SkillName(p);
                var exactly = frostSkill == "Ice Spear" || frostSkill == "Hoarfrost Stomp";
                Linger(character, SEMan.s_statusEffectFrost,
                    frostSkill == "Ice Spear" ? IceSpearFor : frostSkill == "Hoarfrost Stomp" ? HoarfrostFor : FrostHitFor, exactly);
            }
            // A kick staggers a blocking humanoid.
            if (_kicking && character is Humanoid humanoid && humanoid.IsBlocking())
            {
                character.Stagger(data.m_dir);
                log.Add("kick: guard broken");
            }
            // Durability drains per object struck, not per swing.
            if (weapon.m_shared.m_useDurability)
                weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            // Characters raise the skill 1.5 times as much as objects do.
            vp.RaiseSkill(skill, (attack != null ? attack.m_raiseSkillAmount : 1f) * (character != null ? 1.5f : 1f));
            vp.AddNoise(attack != null ? attack.m_attackHitNoise : 30f);
            if (character != null && Settings.HitStop.Value) character.FreezeFrame(stop);

            LastHit = $"{struck.name} x{factor:0.00} ({data.GetTotalDamage():0})";
            CombatLog.Dealt($"{(p.State == StateKind.Act ? p.Act.Id.ToString() : "air attack")} → {struck.name.Replace("(Clone)", "")} ({weapon.m_shared.m_name}, x{factor:0.00})",
                data.GetTotalDamage());
            log.Add("Hit " + LastHit);
            return true;
        }

        private void Adrenaline(Player vp, Sim.Player p, ItemDrop.ItemData weapon)
        {
            // Skill actions give no adrenaline.
            if (weapon == null || p.State == StateKind.Act && Sim.Player.IsSkill(p.Act.Id)) return;
            // The larger of the primary and secondary attack's adrenaline; a weapon without a
            // primary attack counts as 1.
            var gain = Mathf.Max(weapon.m_shared.m_attack?.m_attackAdrenaline ?? 1f, weapon.m_shared.m_secondaryAttack?.m_attackAdrenaline ?? 0f);
            var kind = p.AirAttackState is AirAttack air ? Sim.Player.LandingOf(air)
                : p.State == StateKind.Act ? p.Act.Id.Kind : default(AttackKind);
            // Charged and guard counter hits count fully, other heavy hits 0.7 and light hits 0.4.
            var weight = Charged(p) || kind == AttackKind.GuardCounter ? 1f : Heavy(p) ? 0.7f : 0.4f;
            CombatLog.AdrenalineReason = (p.State == StateKind.Act ? p.Act.Id.ToString() : "air attack") + " hit (" + weapon.m_shared.m_name + ")";
            var fists = weapon.m_shared.m_skillType == Skills.SkillType.Unarmed ? FistAdrenaline : 1f;
            // Rounded to a tenth before the enemy and share factors: gain 2, a heavy hit 0.7 and a
            // greataxe 1.3 give round(18.2)/10 = 1.8, and half a swing's share makes it 0.9.
            vp.AddAdrenaline(Mathf.Round(gain * weight * fists * SlowBonus(weapon) * 10f) / 10f * _adrenalineMult * _share);
        }

        private static float SlowBonus(ItemDrop.ItemData weapon)
        {
            // The weapon's menu name is looked up in the class groups, each group listing its name
            // first and its members after.
            var menu = Settings.MenuName(Controller.MovesetClass(weapon));
            switch (Settings.ErClassGroups.FirstOrDefault(g => g.Skip(1).Contains(menu))?[0])
            {
                case "Colossal Swords":
                case "Colossal Weapons":
                    return 3f;
                case "Greataxes":
                case "Great Hammers":
                case "Great Spears":
                case "Halberds":
                case "Reapers":
                case "Heavy Thrusting Swords":
                    return 1.3f;
                default:
                    return 1f;
            }
        }

        /// <summary>The capsule a skill's bullet sweeps: its radius and its length ahead of the player.</summary>
        public static bool BulletShape(string skill, out float radius, out float length)
        {
            // A length of zero makes the capsule a sphere at its start.
            switch (skill)
            {
                case "Palm Blast": radius = 1.5f; length = 5f; break;
                case "Stormcaller": radius = 2.5f; length = 0f; break;
                case "Storm Assault": radius = 2.2f; length = 0f; break;
                case "Storm Stomp": radius = 2.4f; length = 0f; break;
                case "Gravitas": radius = 7f; length = 0f; break;
                case "Waves of Darkness": radius = 3f; length = 0f; break;
                case "Flaming Strike": radius = 0.8f; length = 3.2f; break;
                case "Lightning Slash": radius = 2f; length = 0f; break;
                case "Chilling Mist":
                case "Poisonous Mist": radius = MistRadius; length = 0f; break;
                case "Flame of the Redmanes": radius = 2.2f; length = 3.5f; break;
                case "Hoarfrost Stomp": radius = 1.8f; length = 6f; break;
                case "Flame Skewer": radius = 1f; length = 3f; break;
                case "Thunderbolt": radius = 1.5f; length = 0f; break;
                case "Black Flame Tornado": radius = 2f; length = 0f; break;
                case "Blinkbolt: Long-hafted Axe": radius = 2.5f; length = 0f; break;
                default:
                    radius = length = 0f;
                    return false;
            }
            return true;
        }

        private static void BulletScale(string skill, out float damage, out float stagger)
        {
            // Damage and stagger multipliers applied to the bullet's motion value and guard
            // damage; any other skill gets 1 for both.
            damage = skill == "Storm Stomp" ? 0.3f
                : skill == "Gravitas" || skill == "Blinkbolt: Long-hafted Axe" ? 0.6f
                : skill == "Hoarfrost Stomp" ? 2.5f : 1f;
            stagger = skill == "Storm Stomp" ? 40f
                : skill == "Storm Assault" ? 4f
                : skill == "Stormcaller" ? 1.5f : 1f;
        }

        /// <summary>The strike a skill's shot deals to each collider it meets; each one struck weakens the next for piercing skills.</summary>
        public Func<Collider, Vector3, bool> ShotStrike(Player vp, Sim.Player p, ItemDrop.ItemData item, Hit h, float stagger)
        {
            // Guard damage is scaled by the caller's stagger.
            var hit = new ActiveHit { Attack = p.Act.Id.Moveset.Info.Attack, Mv = h.Mv, GuardDamage = h.GuardDamage * stagger, Stop = h.Stop, Radius = h.Radius };
            // Scattershot Throw with anything but knives deals half.
            if (SkillName(p) == "Scattershot Throw" && (item == null || item.m_shared.m_skillType != Skills.SkillType.Knives))
                hit.Mv *= 0.5f;
            // Shared by every collider the shot meets, so each piercing strike weakens the later
            // ones.
            var thrown = new Thrown { Motion = MotionScale(p, hit), Guard = GuardScale(p, hit) };
            var log = new List<string>();
            var skill = SkillName(p);
            // Piercing skills leave 0.7 after each struck target; others keep full strength.
            var through = skill == "Vacuum Slice" || skill == "Piercing Throw" ? VacuumThrough : 1f;
            return (collider, at) =>
            {
                // Each call clears the struck set, so nothing is remembered between colliders
                // here.
                _hitThisWindow.Clear();
                log.Clear();
                // Set so Elemental and the frost timing read the shot's skill and treat it as a
                // bullet.
                _asSkill = skill;
                _asBullet = true;
                bool struck;
                try { struck = item != null && Strike(vp, p, item, hit, collider, at, hit.Stop * 0.5f, log, thrown); }
                finally
                {
                    _asSkill = null;
                    _asBullet = false;
                }
                if (struck) thrown.Motion *= through;
                Plugin.Report("shot: " + collider.name + " (" + LayerMask.LayerToName(collider.gameObject.layer) + ") "
                              + (struck ? "struck" : "not struck") + " " + string.Join("; ", log));
                return struck;
            };
        }

        /// <summary>Whether a frame bullet is due: its frame was crossed, or its early frame passed while the blade is near the ground.</summary>
        public static bool BulletDue((string, AttackKind, float, float) b, float from, float f, Blade blade)
        {
            // A crossing needs the previous frame before and the current frame at or after the
            // bullet frame, so a first tick with from = -1 counts. Lightning Slash fires on
            // passing frame 59, or from frame 47 while the tip is under 0.35 m above the ground.
            return from < b.Item3 && f >= b.Item3
                   || b.Item4 < b.Item3 && f >= b.Item4 && f < b.Item3 && blade != null && blade.Valid
                      && blade.B.y - GroundAt(blade.B).y < 0.35f;
        }

        private void FrameBulletsDue(Player vp, Sim.Player p, Blade blade, List<string> log)
        {
            var attacking = p.State == StateKind.Act && p.Act.Id.IsAttack;
            // The previous frame counts only in the same action with the frame not gone back;
            // otherwise -1.
            var from = attacking && p.Act.Id.Equals(_bulletAct) && p.Act.F >= _bulletF ? _bulletF : -1f;
            _bulletAct = attacking ? p.Act.Id : default;
            _bulletF = attacking ? p.Act.F : -1f;
            var skill = attacking ? SkillName(p) : null;
            if (skill == null) return;
            for (var i = 0; i < FrameBullets.Length; i++)
            {
                var b = FrameBullets[i];
                if (b.Item1 != skill || b.Item2 != p.Act.Id.Kind || !BulletDue(b, from, p.Act.F, blade)) continue;
                var hits = p.Act.Id.Def().Hits;
                // The bullet strikes with the last hit's values, or defaults when the attack has
                // no hits.
                var last = hits.Length != 0 ? hits[hits.Length - 1] : null;
                var hit = new ActiveHit
                {
                    Attack = p.Act.Id.Moveset.Info.Attack,
                    Mv = last != null ? last.Mv : 1f,
                    GuardDamage = last != null ? last.GuardDamage : 1f,
                    Stop = last != null ? last.Stop : 0.08f,
                    Radius = last != null ? last.Radius : 0.1f,
                };
                // Index 100 plus the table entry, so SkillBullet delivers each frame bullet once
                // per action.
                SkillBullet(vp, p, hit, 100 + i, blade, log);
            }
        }

        private void Clouds(Player vp)
        {
            // Walked backwards so RemoveAt keeps the remaining indices right.
            for (var i = _clouds.Count - 1; i >= 0; i--)
            {
                var cloud = _clouds[i];
                if (Time.time < cloud.Item1) continue;
                _inCloud.Clear();
                // Sphere of the cloud's own radius around its centre.
                var n = Physics.OverlapSphereNonAlloc(cloud.Item2, cloud.Item6, _cloudOverlap, AttackMask, QueryTriggerInteraction.Ignore);
                for (var j = 0; j < n; j++)
                {
                    var c = _cloudOverlap[j].GetComponentInParent<Character>();
                    // Each living enemy once per pulse, even when it has several colliders in the
                    // cloud.
                    if (c == null || c == vp || c.IsDead() || !BaseAI.IsEnemy(vp, c) || !_inCloud.Add(c)) continue;
                    var data = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = (c.transform.position - cloud.Item2).normalized,
                        m_hitType = HitData.HitType.PlayerHit,
                        m_blockable = false,
                        m_dodgeable = false,
                        m_pushForce = 0f,
                        m_staggerMultiplier = 0f,
                    };
                    data.SetAttacker(vp);
                    // Poison clouds deal their pulse damage and keep poison on for 10 s; frost
                    // clouds deal nothing and keep frost on for 3 s.
                    if (cloud.Item3 == Element.Poison)
                    {
                        data.m_damage.m_poison = cloud.Item4;
                        c.Damage(data);
                        Linger(c, SEMan.s_statusEffectPoison, PoisonFor);
                    }
                    else Linger(c, SEMan.s_statusEffectFrost, ChillFor);
                }
                if (_inCloud.Count > 0) Plugin.Trace($"cloud: {cloud.Item3} on {_inCloud.Count}");
                // The next pulse comes a second later, so six pulses span about five seconds.
                cloud.Item1++;
                cloud.Item5--;
                if (cloud.Item5 <= 0) _clouds.RemoveAt(i);
                else _clouds[i] = cloud;
            }
        }

        /// <summary>Keeps a status effect on a character for at least the given seconds (exactly, if asked).</summary>
        private static void Linger(Character ch, int hash, float seconds, bool exactly = false)
        {
            var view = ch.GetComponent<ZNetView>();
            var seman = ch.GetSEMan();
            // Only the owner of the character changes its status effects.
            if (view == null || !view.IsOwner() || seman == null) return;
            // Characters immune to frost never get the frost effect.
            if (hash == SEMan.s_statusEffectFrost && ch.GetDamageModifiers().m_frost == HitData.DamageModifier.Immune) return;
            // Frost is added when missing; other effects are only lengthened when already present.
            var effect = seman.GetStatusEffect(hash) ?? (hash == SEMan.s_statusEffectFrost ? seman.AddStatusEffect(hash, false, 0, 0f, -1) : null);
            // An effect already lasting at least as long is left alone unless exactly is asked.
            if (effect == null || !exactly && effect.m_ttl > 0f && effect.GetRemaningTime() >= seconds) return;
            effect.m_ttl = seconds;
            effect.ResetTime();
            if (effect is SE_Poison)
            {
                var poison = Traverse.Create(effect);
                var left = poison.Field("m_damageLeft").GetValue<float>();
                // Poison's remaining damage is spread over the new whole seconds: 30 left over 10
                // s gives 3 per hit, and the Max keeps the divisor at least 1.
                poison.Field("m_damagePerHit").SetValue(left / Mathf.Max(1f, Mathf.Floor(seconds)));
            }
        }

        public static void PalmBlast(Transform body, Blade palm, AttackKind kind, out Vector3 centre, out float radius)
        {
            // Charged palm blasts sit 1.2 m beyond the palm with radius 1.8; others 0.8 m with
            // radius 1.
            var charged = kind == AttackKind.SkillHeavy || kind == AttackKind.SkillHeavyWeak;
            // Without a valid palm the blast starts 1.2 m up and 0.3 m ahead of the body.
            var at = palm != null && palm.Valid ? palm.B : body.position + Vector3.up * 1.2f + body.forward * 0.3f;
            centre = at + body.forward * (charged ? 1.2f : 0.8f);
            radius = charged ? 1.8f : 1f;
        }

        public static Vector3 LightningAt(Transform body, Blade blade)
        {
            // On the ground under the blade's tip, or 1.5 m ahead when the blade is invalid.
            return GroundAt(blade != null && blade.Valid ? blade.B : body.position + body.forward * 1.5f);
        }

        public static Vector3 MistCentre(Transform body)
        {
            return body.position + Vector3.up * 1f + body.forward * MistAhead;
        }

        public float Boosting
        {
            get
            {
                // Zero when there is no boost or it has lapsed: an unspent boost lasts until its
                // time, a spent one only during the action that spent it.
                if (_boost <= 1f || !(_boostSerial >= 0 ? _boostSerial == _actSerial : Time.time <= _boostUntil)) return 0f;
                return _boost;
            }
        }

        /// <summary>A skill's bullet: struck once, shaped by the skill, or left behind as a cloud, tornado, wave or bolt.</summary>
        private void SkillBullet(Player vp, Sim.Player p, ActiveHit hit, int index, Blade blade, List<string> log)
        {
            // Once per index; the entry is made before the checks, so a partial skill or an
            // unshaped one also counts as delivered.
            if (_struck.ContainsKey(index) || p.Act.Id.Skill < 0) return;
            _struck[index] = new HashSet<GameObject>();
            var skill = ErData.Skills[p.Act.Id.Skill].Name;
            if (!Sim.Player.FullSkill(p.Act.Id) || !BulletShape(skill, out var radius, out var length)) return;
            // The bullet runs from 0.9 m up, straight ahead for its length.
            var start = vp.transform.position + Vector3.up * 0.9f;
            var end = start + vp.transform.forward * length;
            BulletScale(skill, out var damage, out var stagger);
            if (skill == "Palm Blast")
            {
                PalmBlast(vp.transform, blade, p.Act.Id.Kind, out start, out radius);
                end = start;
            }
            if (skill == "Lightning Slash")
            {
                // Lightning Slash's bolt lands where the blade meets the ground and coats the
                // weapon with lightning.
                start = end = LightningAt(vp.transform, blade) + Vector3.up * 0.5f;
                CoatWith(Element.Lightning, Item(vp, blade));
            }
            if (skill == "Thunderbolt") start = end = ThunderboltAt(vp.transform) + Vector3.up * 0.5f;
            if (skill == "Blinkbolt: Long-hafted Axe") start = end = LightningAt(vp.transform, blade) + Vector3.up * 0.5f;
            // Flame Skewer delivers only its first bullet hit.
            if (skill == "Flame Skewer" && Array.FindIndex(p.Act.Id.Def().Hits, h => h.Throw == 3) != index) return;

            if (skill == "Black Flame Tornado")
            {
                var hits = p.Act.Id.Def().Hits;
                // Frame bullets use indices of 100 and up, which marks the quick tornado.
                var quick = index >= 100;
                var spin = !quick && Spinning(p, index);
                var item = Item(vp, blade);
                var r = TornadoRadius(item);
                var at = TornadoAt(vp.transform);
                // A spinning tornado lasts its window at 30 frames a second: frames 20 to 35 give
                // 0.5 s.
                var last = quick ? QuickTornadoLast : spin ? (hits[index].To - hits[index].From) / 30f : TornadoLast;
                var share = quick ? QuickShare : spin ? SpinShare : SlamShare;
                var scaled = new ActiveHit { Attack = hit.Attack, Mv = hit.Mv * share, GuardDamage = hit.GuardDamage * share, Stop = hit.Stop, Radius = hit.Radius };
                if (quick)
                {
                    // A quick tornado follows the player and never launches.
                    _tornadoes.Add((Time.time, Time.time + last, at, r, true, scaled, item, SpinEvery, false));
                    log.Add($"bullet: {skill} quick tornado at {at:F1}, {r:0.0} m, {last:0.0} s");
                    return;
                }
                // A new slam tornado may launch everything again.
                if (!spin) _thrownUp.Clear();
                // Only slam tornadoes launch; spinning ones follow the player.
                _tornadoes.Add((Time.time, Time.time + last, at, r, spin, scaled, item, spin ? SpinEvery : SlamEvery, !spin));
                log.Add($"bullet: {skill} tornado {(spin ? "round the player" : "at " + at.ToString("F1"))}, {r:0.0} m, {last:0.0} s");
                return;
            }

            if (skill == "Poisonous Mist" || skill == "Chilling Mist")
            {
                var item = Item(vp, blade);
                // Without a weapon the cloud counts 20 total damage.
                var total = item != null ? item.GetDamage().GetTotalDamage() : 20f;
                var poison = skill == "Poisonous Mist";
                // A chilling cloud also stores the damage, but its pulses deal none.
                _clouds.Add((Time.time, MistCentre(vp.transform), SkillElement(skill), total * hit.Mv * PoisonShare,
                    poison ? PoisonPulses : MistPulses, MistRadius));
                // Both mists coat the weapon with their element.
                CoatWith(SkillElement(skill), item);
                log.Add($"bullet: {skill} cloud at {MistCentre(vp.transform):F1}");
                return;
            }

            // The bullet's motion value and guard damage scaled by BulletScale.
            var shaped = new ActiveHit { Attack = hit.Attack, Mv = hit.Mv * damage, GuardDamage = hit.GuardDamage * stagger, Stop = hit.Stop, Radius = hit.Radius };
            if (skill == "Lightning Slash")
            {
                // The bolt strikes later as a lightning wave.
                _pending.Add((Time.time + BoltDelay, start, radius, shaped, Item(vp, blade), Element.Lightning));
                log.Add($"bullet: {skill} bolt due in {BoltDelay} s");
                return;
            }

            Vector3? pull = null;
            if (skill == "Gravitas" || skill == "Waves of Darkness")
            {
                // Gravitas delivers only its first bullet hit.
                if (skill == "Gravitas" && Array.FindIndex(p.Act.Id.Def().Hits, h => h.Throw == 3) != index) return;
                // Both skills centre on the ground under the blade's tip, or 1.5 m ahead.
                start = end = GroundAt(blade != null && blade.Valid ? blade.B : vp.transform.position + vp.transform.forward * 1.5f) + Vector3.up * 0.5f;
                if (skill == "Gravitas") pull = -vp.transform.forward * GravitasPull;
                else
                {
                    // Waves of Darkness strikes here and adds two wider waves, at 0.7 s with 4.25
                    // m and at 1.9 s with 5.5 m.
                    _pending.Add((Time.time + 0.7f, start, 4.25f, shaped, Item(vp, blade), Element.None));
                    _pending.Add((Time.time + 1.9f, start, 5.5f, shaped, Item(vp, blade), Element.None));
                }
            }

            _hitThisWindow.Clear();
            var stop = hit.Stop * 0.5f;
            var n = Physics.OverlapCapsuleNonAlloc(start, end, radius, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
            // These waves travel: each collider is struck once the wave reaches it, and the shared
            // set keeps every object to one strike.
            if (skill == "Flame of the Redmanes" || skill == "Hoarfrost Stomp")
            {
                // Struck as the wave reaches each collider, by its distance ahead of the player.
                var reached = new HashSet<GameObject>();
                for (var i = 0; i < n; i++)
                {
                    var flat = Vector3.ProjectOnPlane(_overlap[i].bounds.center - vp.transform.position, Vector3.up);
                    var ahead = Mathf.Max(0f, Vector3.Dot(flat, vp.transform.forward));
                    // Hoarfrost at 4.7 m ahead: (4.7 − 1.2) / 1.25 × 0.07 + 0.12 ≈ 0.32 s;
                    // Redmanes at 6 m: 5.5 / 11 = 0.5 s.
                    var delay = skill == "Hoarfrost Stomp"
                        ? Mathf.Max(0f, ahead - 1.2f) / 1.25f * 0.07f + 0.12f
                        : Mathf.Max(0f, ahead - 0.5f) / 11f;
                    _reaching.Add((Time.time + delay, _overlap[i], shaped, Item(vp, blade), skill, reached));
                }
                log.Add($"bullet: {skill} radius {radius:0.0} m, {n} colliders, struck as it reaches them");
                return;
            }

            // Set so Elemental treats these strikes as the skill's bullet.
            _asBullet = true;
            try
            {
                // A thunderbolt strikes only the nearest character.
                var thunder = skill == "Thunderbolt";
                if (thunder)
                {
                    var centre = start;
                    // Nearest colliders first, by bounds centre.
                    Array.Sort(_overlap, 0, n, Comparer<Collider>.Create((x, y) =>
                        (x.bounds.center - centre).sqrMagnitude.CompareTo((y.bounds.center - centre).sqrMagnitude)));
                }
                // A thunderbolt stops at its first struck target.
                for (var i = 0; i < n && (!thunder || _hitThisWindow.Count <= 0); i++)
                {
                    // Colliders not belonging to a character are skipped for the thunderbolt.
                    if (thunder && _overlap[i].GetComponentInParent<Character>() == null) continue;
                    Strike(vp, p, Item(vp, blade), shaped, _overlap[i], (start + end) * 0.5f, stop, log, null, false, pull);
                }
            }
            finally { _asBullet = false; }
            // Recorded so the bullet's struck set holds the struck targets.
            _struck[index].UnionWith(_hitThisWindow);
            log.Add($"bullet: {skill} radius {radius:0.0} m, {_hitThisWindow.Count} struck");
        }

        private void Pending(Player vp, Sim.Player p, List<string> log)
        {
            // Each queued wave strikes once when due and is removed.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var wave = _pending[i];
                if (Time.time < wave.Item1) continue;
                _pending.RemoveAt(i);
                _hitThisWindow.Clear();
                var n = Physics.OverlapSphereNonAlloc(wave.Item2, wave.Item3, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                // The wave's element is forced on its strikes and cleared in finally.
                _pendingElement = wave.Item6;
                try
                {
                    // Scales are taken from the current sim state when the wave lands.
                    for (var j = 0; j < n; j++)
                        Strike(vp, p, wave.Item5, wave.Item4, _overlap[j], wave.Item2, wave.Item4.Stop * 0.5f, log,
                            new Thrown { Motion = MotionScale(p, wave.Item4), Guard = GuardScale(p, wave.Item4) });
                }
                finally { _pendingElement = Element.None; }
                log.Add($"wave: radius {wave.Item3:0.0} m, {_hitThisWindow.Count} struck");
            }
        }

        public static float TornadoRadius(ItemDrop.ItemData item)
        {
            // Reach divided by the share gives the model's longest dimension: 1.5 m gives max(1.2,
            // 1.5) + 0.75 = 2.25 m. No weapon also gives 2.25, and a weapon without a drop prefab
            // 1.95.
            return Mathf.Max(1.2f, item != null ? ThrownReach(item) / ThrownReachShare : 1.5f) + 0.75f;
        }

        private void Reaching(Player vp, Sim.Player p, List<string> log)
        {
            for (var i = _reaching.Count - 1; i >= 0; i--)
            {
                var reach = _reaching[i];
                if (Time.time < reach.Item1) continue;
                _reaching.RemoveAt(i);
                // A collider destroyed since it was queued is skipped.
                if (reach.Item2 == null) continue;
                _hitThisWindow.Clear();
                // Objects the wave already struck through other colliders are excluded.
                _hitThisWindow.UnionWith(reach.Item6);
                _asSkill = reach.Item5;
                _asBullet = true;
                try
                {
                    Strike(vp, p, reach.Item4, reach.Item3, reach.Item2, reach.Item2.bounds.center, reach.Item3.Stop * 0.5f, log,
                        new Thrown { Motion = MotionScale(p, reach.Item3), Guard = GuardScale(p, reach.Item3) });
                }
                finally
                {
                    _asSkill = null;
                    _asBullet = false;
                }
                // Shared with the wave's other entries.
                reach.Item6.UnionWith(_hitThisWindow);
            }
        }

        /// <summary>Whether a skill's first bullet hit is a spin round the player: the skill has more than one.</summary>
        public static bool Spinning(Sim.Player p, int index)
        {
            // Only the first bullet of a Skill1 with more than one bullet spins.
            var hits = p.Act.Id.Def().Hits;
            return p.Act.Id.Kind == AttackKind.Skill1
                   && Array.FindIndex(hits, h => h.Throw == 3) == index
                   && hits.Count(h => h.Throw == 3) > 1;
        }

        public static Vector3 TornadoAt(Transform body)
        {
            // Ground under a point one metre up and TornadoAhead ahead.
            return GroundAt(body.position + body.forward * TornadoAhead + Vector3.up);
        }

        private void Tornadoes(Player vp, Sim.Player p, List<string> log)
        {
            for (var i = _tornadoes.Count - 1; i >= 0; i--)
            {
                var t = _tornadoes[i];
                if (Time.time < t.Item1) continue;
                // A following tornado is recentred ahead of the player at each strike; a dropped
                // one stays put.
                var at = (t.Item5 ? vp.transform.position + vp.transform.forward * TornadoAhead : t.Item3) + Vector3.up;
                _hitThisWindow.Clear();
                // A capsule from one metre up to three metres up.
                var n = Physics.OverlapCapsuleNonAlloc(at, at + Vector3.up * 2f, t.Item4, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                _asSkill = "Black Flame Tornado";
                _asBullet = true;
                // Whether this tornado's strikes launch.
                _launching = t.Item9;
                try
                {
                    for (var j = 0; j < n; j++)
                        Strike(vp, p, t.Item7, t.Item6, _overlap[j], at, 0f, log,
                            new Thrown { Motion = MotionScale(p, t.Item6), Guard = GuardScale(p, t.Item6) });
                }
                finally
                {
                    _asSkill = null;
                    _asBullet = false;
                    _launching = false;
                }
                if (_hitThisWindow.Count > 0) log.Add($"tornado: {_hitThisWindow.Count} burnt");
                // The next strike comes one interval later; the tornado ends once that reaches its
                // end time.
                t.Item1 += t.Item8;
                if (t.Item1 >= t.Item2) _tornadoes.RemoveAt(i);
                else _tornadoes[i] = t;
            }
        }

        public static Vector3 ThunderboltAt(Transform body)
        {
            // The aim point when there is one, else seven metres ahead.
            return GroundAt(AimAt ?? body.position + body.forward * ThunderboltAhead + Vector3.up);
        }

        public static Vector3 TerrainAt(Vector3 at)
        {
            // Casts down from a metre above for eight metres against terrain and static geometry
            // only; a miss returns the point unchanged.
            return Physics.Raycast(at + Vector3.up * 1f, Vector3.down, out var ground, 8f, TerrainMask, QueryTriggerInteraction.Ignore)
                ? ground.point : at;
        }

        public static Vector3 GroundAt(Vector3 at)
        {
            // Like TerrainAt but also lands on pieces and the default layer.
            return Physics.Raycast(at + Vector3.up * 1f, Vector3.down, out var ground, 8f, GroundMask, QueryTriggerInteraction.Ignore)
                ? ground.point : at;
        }

        private static bool Quake(Sim.Player p, Hit[] hits, int i)
        {
            // Only the last window of a full skill: Earthshaker's second chain part or Ground
            // Slam's heavy.
            return i == hits.Length - 1 && Sim.Player.FullSkill(p.Act.Id)
                   && (SkillName(p) == "Earthshaker" && Sim.Player.ChainPart(p.Act.Id) == 1
                       || SkillName(p) == "Ground Slam" && p.Act.Id.Kind == AttackKind.SkillHeavy);
        }

        private void QuakeAt(Player vp, Sim.Player p, ActiveHit hit, int index, Blade blade, List<string> log)
        {
            if (_struck.ContainsKey(index)) return;
            _struck[index] = new HashSet<GameObject>();
            // Ground Slam quakes under the player; Earthshaker under the blade's tip, or 1.5 m
            // ahead.
            var at = SkillName(p) == "Ground Slam" ? vp.transform.position
                : blade != null && blade.Valid ? blade.B : vp.transform.position + vp.transform.forward * 1.5f;
            at = GroundAt(at);
            SkillFx.Fx(at, vp.transform.rotation, new[] { "vfx_troll_groundslam", "vfx_sledge_iron_hit" });
            SkillFx.Fx(at, new[] { "vfx_RockDestroyed_large", "vfx_RockDestroyed" });
            SkillFx.Fx(at, new[] { "sfx_rock_destroyed", "sfx_sledge_iron_hit" });
            _hitThisWindow.Clear();
            // A 3 m sphere half a metre above the ground point.
            var n = Physics.OverlapSphereNonAlloc(at + Vector3.up * 0.5f, 3f, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++) Strike(vp, p, Item(vp, blade), hit, _overlap[i], at, hit.Stop * 0.5f, log);
            _struck[index].UnionWith(_hitThisWindow);
            var weapon = Item(vp, blade);
            // An area weapon adds its shockwave, counted in the slam set.
            if (Slams(weapon) && !Throws(p) && _slammed.Add(index)) Slam(vp, p, weapon, hit, at, hit.Stop * 0.5f, log);
            AoeShown = (at, 3f, Time.time);
            log.Add($"quake: {SkillName(p)} at {at:F1}, {_hitThisWindow.Count} struck");
        }

        /// <summary>A launched character's upward speed, while it still rises.</summary>
        public static float? LaunchSpeed(Character c)
        {
            if (!Launched.TryGetValue(c, out var launch)) return null;
            // Speed now is v0 + g t: launched at 7.67 m/s with g = −9.81, it has 2.77 m/s left
            // after 0.5 s and drops out after about 0.78 s.
            var speed = launch.Item2 + Physics.gravity.y * (Time.time - launch.Item1);
            if (speed <= 0f)
            {
                Launched.Remove(c);
                return null;
            }
            return speed;
        }

        private static bool PiercesGuard(Sim.Player p)
        {
            var skill = SkillName(p);
            // Only full skills pierce guard.
            if (skill == null || !Sim.Player.FullSkill(p.Act.Id)) return false;
            var kind = p.Act.Id.Kind;
            return skill == "Impaling Thrust" || skill == "Piercing Fang"
                   || skill == "Square Off" && (kind == AttackKind.SkillLight || kind == AttackKind.SkillHeavy);
        }

        /// <summary>Throws a light enough, locally owned character up to the given height.</summary>
        private static void Launch(Sim.Player p, Character character, bool force = false, float upTo = 3f)
        {
            var skill = SkillName(p);
            // Never players; without force only full Giant Hunt, or Stamp's heavy.
            if (character == null || character.IsPlayer()
                || !force && (!Sim.Player.FullSkill(p.Act.Id)
                              || skill != "Giant Hunt" && (skill != "Stamp" || p.Act.Id.Kind != AttackKind.SkillHeavy)))
                return;
            var body = character.GetComponent<Rigidbody>();
            // Only bodies this client owns and simulates can be launched.
            if (character.GetComponent<ZNetView>()?.IsOwner() != true || body == null || body.isKinematic)
            {
                Plugin.Report($"launch: {character.name} not launched (owner {character.GetComponent<ZNetView>()?.IsOwner()}, body {body != null})");
                return;
            }
            var height = character.GetComponent<CapsuleCollider>()?.height * character.transform.lossyScale.y ?? 0f;
            // Bosses, heavy bodies and tall bodies stay down.
            if (character.IsBoss() || body.mass > LaunchMaxMass || height > LaunchMaxHeight)
            {
                Plugin.Report($"launch: {character.name} too big (mass {body.mass:0}, {height:0.0} m{(character.IsBoss() ? ", boss" : "")})");
                return;
            }
            LastGroundTouch(character) = 1f;
            // Entries older than three seconds or of destroyed characters are dropped.
            foreach (var gone in Launched.Where(l => l.Key == null || Time.time - l.Value.Item1 > 3f).Select(l => l.Key).ToList())
                Launched.Remove(gone);
            // Lifted 0.15 m first so the body starts clear of the ground.
            body.position += Vector3.up * 0.15f;
            var velocity = body.linearVelocity;
            // sqrt(2 g h): 3 m gives about 7.67 m/s and the tornado's 1.5 m about 5.42 m/s.
            var speed = Mathf.Sqrt(2f * -Physics.gravity.y * upTo);
            Launched[character] = (Time.time, speed);
            body.linearVelocity = new Vector3(velocity.x, speed, velocity.z);
            Plugin.Report($"launch: {character.name} up at {body.linearVelocity.y:0.0} m/s");
        }

        public static Element SkillElement(string skill)
        {
            switch (skill)
            {
                case "Flaming Strike":
                    return Element.Fire;
                case "Lightning Slash":
                    return Element.Lightning;
                case "Poisonous Mist":
                    return Element.Poison;
                case "Chilling Mist":
                    return Element.Frost;
                case "Bloody Slash":
                    return Element.Blood;
                case "Flame Skewer":
                case "Flame of the Redmanes":
                case "Black Flame Tornado":
                case "Flame Spear":
                    return Element.Fire;
                case "Hoarfrost Stomp":
                case "Ice Spear":
                    return Element.Frost;
                case "Lightning Ram":
                case "Thunderbolt":
                case "Blinkbolt":
                case "Blinkbolt: Twinaxe":
                case "Blinkbolt: Long-hafted Axe":
                    return Element.Lightning;
                default:
                    return Element.None;
            }
        }

        /// <summary>Whether a skill's hits turn all their physical damage into its element.</summary>
        public static bool AllElement(string skill, bool bullet)
        {
            // These skills turn all physical damage into their element; Blinkbolt: Long-hafted Axe
            // and Ice Spear only for their bullets.
            switch (skill)
            {
                case "Hoarfrost Stomp":
                case "Thunderbolt":
                case "Blinkbolt":
                    return true;
                case "Blinkbolt: Long-hafted Axe":
                case "Ice Spear":
                    return bullet;
                default:
                    return false;
            }
        }

        public static float CoatSeconds(string skill)
        {
            // Zero means the skill gives no coat.
            switch (skill)
            {
                case "Flaming Strike":
                case "Lightning Slash":
                case "Poisonous Mist":
                case "Chilling Mist":
                case "Flame Spear":
                    return CoatFor;
                case "Flame Skewer":
                    return 15f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Set around detached strikes so Elemental and frost timing read the skill even after the
        /// action has changed.
        /// </summary>
        private string _asSkill;
        /// <summary>
        /// True while a bullet, wave or tornado strikes, for AllElement.
        /// </summary>
        private bool _asBullet;
        public const float BloodReach = 1.5f;

        public static bool Boss(Character c)
        {
            // Besides the game's bosses, names with these prefixes or part count as bosses for
            // bleeding.
            var n = c.name;
            return c.IsBoss() || n.Contains("_Hildir") || n.StartsWith("GoblinBruteBros") || n.StartsWith("Aspect_")
                   || n.StartsWith("Charred_Melee_Dyrnwyn");
        }

        /// <summary>
        /// None once the coat's time is over.
        /// </summary>
        public Element Coat { get { return _coat == Element.None || Time.time >= _coatUntil ? Element.None : _coat; } }
        public ItemDrop.ItemData CoatItem { get { return _coatItem; } }

        /// <summary>
        /// Replaces any earlier coat.
        /// </summary>
        public void CoatWith(Element element, ItemDrop.ItemData item, float seconds = CoatFor)
        {
            _coat = element;
            _coatItem = item;
            _coatUntil = Time.time + seconds;
        }

        /// <summary>Turns part of a hit's physical damage into the skill's element, or the weapon's coat.</summary>
        private void Elemental(Sim.Player p, ItemDrop.ItemData weapon, ref HitData data, Character target)
        {
            // The physical total is taken before Split scales it.
            var physical = data.m_damage.m_blunt + data.m_damage.m_slash + data.m_damage.m_pierce;
            var skill = _asSkill ?? SkillName(p);
            var element = _pendingElement != Element.None ? _pendingElement : SkillElement(skill);
            // The skill's element applies when a wave forces it, a detached skill strike runs, or
            // the full skill runs.
            if (element != Element.None && (_pendingElement != Element.None || _asSkill != null || Sim.Player.FullSkill(p.Act.Id)))
            {
                var blood = element == Element.Blood;
                var fire = element == Element.Fire;
                var all = AllElement(skill, _asBullet);
                // Blood and fire use their own pair; all-element skills keep none of the physical
                // damage and add all of it.
                Split(ref data, element, physical,
                    blood ? BloodKeep : fire ? FireKeep : all ? 0f : ElementKeep,
                    blood ? BloodAdd : fire ? FireAdd : all ? 1f : ElementAdd);
                if (blood && target != null && !target.IsDead())
                {
                    // A blood hit restarts the five seconds but keeps a running bleed's tick time;
                    // a new bleed ticks one second later.
                    _bleeding[target] = (Time.time + BleedFor, _bleeding.TryGetValue(target, out var bleed) ? bleed.Item2 : Time.time + 1f);
                    SkillFx.Visual(BloodMist, target.GetCenterPoint());
                }
                return;
            }
            // The coat applies only to the coated weapon and never during a skill.
            if (Coat != Element.None && weapon == _coatItem && (p.State != StateKind.Act || !Sim.Player.IsSkill(p.Act.Id)))
            {
                var fire = _coat == Element.Fire;
                Split(ref data, _coat, physical, fire ? FireKeep : ElementKeep, fire ? FireAdd : ElementAdd);
            }
        }

        private static void Split(ref HitData data, Element element, float physical, float keep, float add)
        {
            // Element is added from the physical total taken before the scaling.
            data.m_damage.m_blunt *= keep;
            data.m_damage.m_slash *= keep;
            data.m_damage.m_pierce *= keep;
            AddElement(ref data, element, physical * add);
        }

        private static void AddElement(ref HitData data, Element element, float amount)
        {
            // None, Blood and BlackFire add nothing.
            switch (element)
            {
                case Element.Fire:
                    data.m_damage.m_fire += amount;
                    return;
                case Element.Lightning:
                    data.m_damage.m_lightning += amount;
                    return;
                case Element.Poison:
                    data.m_damage.m_poison += amount;
                    return;
                case Element.Frost:
                    data.m_damage.m_frost += amount;
                    return;
            }
        }

        /// <summary>Bleeding characters lose a share of their maximum health every second.</summary>
        private void Bleeding(Player vp)
        {
            // Nothing to do without bleeding characters.
            if (_bleeding.Count == 0) return;
            _bled.Clear();
            _bled.AddRange(_bleeding.Keys);
            foreach (var c in _bled)
            {
                var (until, next) = _bleeding[c];
                // Destroyed, dead or expired bleeds end.
                if (c == null || c.IsDead() || Time.time > until) _bleeding.Remove(c);
                else if (Time.time >= next)
                {
                    // The next tick is one second after the last scheduled one, not after now.
                    _bleeding[c] = (until, next + 1f);
                    var data = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.zero, m_hitType = HitData.HitType.PlayerHit, m_staggerMultiplier = 0f };
                    // A share of maximum health as plain damage, with no stagger.
                    data.m_damage.m_damage = c.GetMaxHealth() * (Boss(c) ? BossBleedShare : BleedShare);
                    data.SetAttacker(vp);
                    c.Damage(data);
                    SkillFx.Visual(BloodMist, c.GetCenterPoint());
                }
            }
        }

        /// <summary>One level of a gesture's boost, and until when it may be stored.</summary>
        public void Boost(float mult, ItemDrop.ItemData item = null)
        {
            // Stored for up to PoisonFor seconds, unspent until a strike uses it.
            _boost = mult;
            _boostUntil = Time.time + PoisonFor;
            _boostSerial = -1;
            _boostItem = item;
        }

        /// <summary>Drop a boost or a coat whose weapon left the hand.</summary>
        public void BoostHeld(ItemDrop.ItemData held)
        {
            // A boost bound to a weapon drops when another item is held; an unbound boost stays.
            if (_boost > 1f && _boostItem != null && held != _boostItem) { _boost = 1f; _boostItem = null; }
            if (_coat != Element.None && held != _coatItem) { _coat = Element.None; _coatItem = null; }
        }

        /// <summary>The boost this swing carries: single-use, and never outlives its window.</summary>
        private float BoostNow()
        {
            if (_boost <= 1f) return 1f;
            // A spent boost lasts only for its action; an unspent one until its time.
            if (_boostSerial >= 0 ? _boostSerial != _actSerial : Time.time > _boostUntil)
            {
                _boost = 1f;
                return 1f;
            }
            _boostSerial = _actSerial;
            return _boost;
        }

        /// <summary>How far a thrown weapon reaches: a share of its model's longest dimension.</summary>
        private static float ThrownReach(ItemDrop.ItemData weapon)
        {
            // Without a drop prefab the reach is zero.
            var prefab = weapon.m_dropPrefab;
            if (prefab == null) return 0f;
            if (!ThrownReaches.TryGetValue(prefab.name, out var reach))
            {
                var longest = 0f;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    // Each mesh's bounds are scaled by its world scale in the prefab.
                    var size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
                    longest = Mathf.Max(longest, size.x, size.y, size.z);
                }
                ThrownReaches[prefab.name] = reach = longest * ThrownReachShare;
            }
            return reach;
        }

        /// <summary>Shows the thrown weapon's own model on its projectile, and spins it as it flies.</summary>
        public static void ShowThrownModel(Projectile projectile)
        {
            // Called repeatedly: the first call builds the model, later calls only spin it.
            var view = projectile != null ? projectile.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            var shown = projectile.transform.Find(ModelName);
            if (shown != null)
            {
                var spin = view.GetZDO().GetInt(ThrownSpin, 0);
                if (spin != 0)
                    shown.localRotation = Quaternion.AngleAxis(Time.time * (spin == 1 ? 900f : -720f), spin == 1 ? Vector3.right : Vector3.up);
                return;
            }
            var name = view.GetZDO().GetString(ThrownModel, "");
            var prefab = name.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            // Only item prefabs with an attach model are shown.
            if (prefab == null || ItemStand.GetAttachPrefab(prefab) == null) return;
            // The projectile's own meshes are hidden so only the weapon shows.
            foreach (var r in projectile.GetComponentsInChildren<MeshRenderer>()) r.enabled = false;
            var pivot = new GameObject(ModelName).transform;
            pivot.SetParent(projectile.transform, false);
            var model = TipForward(prefab, pivot, out var longest, out var a, out var z);
            if (model == null || longest == null) return;
            var spinKind = view.GetZDO().GetInt(ThrownSpin, 0);
            if (spinKind != 0) SpinReady(model, longest, a, z, spinKind == 1);
        }

        /// <summary>Centres a thrown model on its pivot; an axe is also turned so its blade leads the spin.</summary>
        public static void SpinReady(GameObject model, MeshFilter longest, Vector3 a, Vector3 z, bool axe)
        {
            // The mesh's longest bounds axis is its length.
            var bounds = longest.sharedMesh.bounds;
            var s = bounds.size;
            var length = s.x >= s.y && s.x >= s.z ? new Vector3(s.x, 0f, 0f)
                : s.y >= s.z ? new Vector3(0f, s.y, 0f) : new Vector3(0f, 0f, s.z);
            // Points from the end nearer the model's origin to the farther one.
            var along = a.sqrMagnitude >= z.sqrMagnitude ? a - z : z - a;
            if (axe)
            {
                // The width is the larger of the two other axes.
                var width = length.x != 0f ? (s.y >= s.z ? new Vector3(0f, s.y, 0f) : new Vector3(0f, 0f, s.z))
                    : length.y != 0f ? (s.x >= s.z ? new Vector3(s.x, 0f, 0f) : new Vector3(0f, 0f, s.z))
                    : s.x >= s.y ? new Vector3(s.x, 0f, 0f) : new Vector3(0f, s.y, 0f);
                var edge = Vector3.ProjectOnPlane(
                    model.transform.InverseTransformPoint(longest.transform.TransformPoint(bounds.center + width * 0.5f))
                    - model.transform.InverseTransformPoint(longest.transform.TransformPoint(bounds.center - width * 0.5f)), along);
                // The edge is turned to the side of the ends' midpoint.
                if (Vector3.Dot(edge, (a + z) * 0.5f) < 0f) edge = -edge;
                // The model is turned so the length lies on the pivot's forward and the edge faces
                // down; a near-zero edge leaves it unturned.
                if (edge.sqrMagnitude > 1e-06f) model.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(along, -edge));
            }
            // Moves the length's midpoint onto the pivot.
            model.transform.localPosition = -(model.transform.localRotation * ((a + z) * 0.5f));
        }

        /// <summary>
        /// The prefab's held model under the pivot, with its colliders taken off and its longest mesh
        /// pointed along +Z; returns that mesh and its two ends in the model's space.
        /// </summary>
        public static GameObject TipForward(GameObject prefab, Transform pivot, out MeshFilter longest, out Vector3 a, out Vector3 z)
        {
            longest = null;
            a = z = Vector3.zero;
            var attach = prefab != null ? ItemStand.GetAttachPrefab(prefab) : null;
            if (attach == null) return null;
            // A copy of the attach model at the pivot.
            var model = Object.Instantiate(ItemStand.GetAttachGameObject(attach), pivot, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Colliders are removed so the model does not collide in flight.
            foreach (var collider in model.GetComponentsInChildren<Collider>()) Object.Destroy(collider);
            // The mesh with the largest world-scaled bounds is the longest.
            longest = model.GetComponentsInChildren<MeshFilter>().Where(m => m.sharedMesh != null)
                .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude).FirstOrDefault();
            if (longest == null) return model;
            // Prefabs with an attach_skin child show only the longest mesh.
            if (prefab.transform.Find("attach_skin") != null)
                foreach (var r in model.GetComponentsInChildren<Renderer>()) r.enabled = r.gameObject == longest.gameObject;
            var bounds = longest.sharedMesh.bounds;
            var s = bounds.size;
            var size = s.x >= s.y && s.x >= s.z ? new Vector3(s.x, 0f, 0f)
                : s.y >= s.z ? new Vector3(0f, s.y, 0f) : new Vector3(0f, 0f, s.z);
            // The two ends of the longest axis, in the model's space.
            a = model.transform.InverseTransformPoint(longest.transform.TransformPoint(bounds.center + size * 0.5f));
            z = model.transform.InverseTransformPoint(longest.transform.TransformPoint(bounds.center - size * 0.5f));
            var delta = a.sqrMagnitude >= z.sqrMagnitude ? a - z : z - a;
            // Turns the line from the nearer end to the farther along +Z.
            model.transform.localRotation = Quaternion.FromToRotation(delta, Vector3.forward);
            return model;
        }

        private static bool IsHarpoon(ItemDrop.ItemData weapon)
        {
            return (object)weapon?.m_shared.m_attackStatusEffect is SE_Harpooned;
        }

        /// <summary>The push multiplier of the attack that struck; an area weapon's blade pushes less than its shockwave.</summary>
        private static float PushScale(ItemDrop.ItemData weapon, bool slam)
        {
            var strike = weapon.m_shared.m_attack;
            var area = AreaAttack(weapon);
            if (area == null) return strike?.m_forceMultiplier ?? 1f;
            // The blade of a weapon whose primary attack is the area pushes at a quarter of it;
            // otherwise the strike's own multiplier. A shockwave pushes at the area's full
            // multiplier.
            if (!slam) return ReferenceEquals(area, strike) ? 0.25f * area.m_forceMultiplier : strike.m_forceMultiplier;
            return area.m_forceMultiplier;
        }

        /// <summary>Whether a weapon has an area attack that sends a shockwave.</summary>
        public static bool Slams(ItemDrop.ItemData weapon)
        {
            return AreaAttack(weapon) != null;
        }

        private static Attack AreaAttack(ItemDrop.ItemData weapon)
        {
            var stock = weapon?.m_shared.m_attack;
            // The primary attack when it is an area attack; otherwise a club's area secondary
            // attack.
            if (stock != null && stock.m_attackType == Attack.AttackType.Area) return stock;
            var secondary = weapon?.m_shared.m_secondaryAttack;
            return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Clubs && secondary != null
                && secondary.m_attackType == Attack.AttackType.Area ? secondary : null;
        }

        /// <summary>Whether a weapon's secondary attack is a special run by a heavy attack.</summary>
        private static bool HasSpecial(ItemDrop.ItemData weapon)
        {
            var drop = weapon?.m_dropPrefab;
            // Drop prefabs ending in _TW with a non-consumed secondary attack and no area attack.
            return drop != null && drop.name.EndsWith("_TW") && weapon.m_shared.m_secondaryAttack != null
                   && !weapon.m_shared.m_secondaryAttack.m_consumeItem && !Slams(weapon);
        }

        /// <summary>Whether a special only runs on a charged attack: one that spawns, throws or starts an area effect.</summary>
        private static bool ChargedOnly(Attack special)
        {
            return special.m_spawnOnTrigger != null || special.m_attackProjectile != null
                   || special.m_startEffect?.m_effectPrefabs?.Any(e => e?.m_prefab != null
                          && e.m_prefab.name.IndexOf("aoe", StringComparison.OrdinalIgnoreCase) >= 0) == true;
        }

        private static bool SlamSkill(Sim.Player p)
        {
            var n = SkillName(p);
            if (n != "Lion's Claw" && n != "Savage Lion's Claw" && n != "Storm Assault" || !Sim.Player.FullSkill(p.Act.Id)) return false;
            var hits = p.Act.Id.Def().Hits;
            // The last non-bullet window must have opened.
            var i = Array.FindLastIndex(hits, h => h.Throw == 0);
            return i >= 0 && p.Act.F >= hits[i].From;
        }

        /// <summary>Whether the current attack sends the weapon's shockwave.</summary>
        private static bool Slamming(Sim.Player p)
        {
            // Slam skills, or heavy attacks that are charged or guard counters when the setting
            // asks for charged only.
            return SlamSkill(p)
                   || Heavy(p) && (!Settings.SledgeAoeChargedOnly.Value || Charged(p)
                                   || p.State == StateKind.Act && p.Act.Id.IsAttack && p.Act.Id.Kind == AttackKind.GuardCounter);
        }

        private static bool Charged(Sim.Player p)
        {
            return p.State == StateKind.Act && p.Act.Id.IsAttack
                   && (p.Act.Id.Kind == AttackKind.Heavy1Charge || p.Act.Id.Kind == AttackKind.Heavy2Charge);
        }

        /// <summary>The special attack a held charged weapon runs, if any.</summary>
        private static Attack SpecialOf(Sim.Player p, ItemDrop.ItemData weapon)
        {
            // Only ground heavy attacks that throw nothing.
            if (p.AirAttackState is not null || p.State != StateKind.Act || !Heavy(p) || Throws(p) || !HasSpecial(weapon))
                return null;
            var special = weapon.m_shared.m_secondaryAttack;
            // A special that spawns, throws or starts an area effect runs only charged.
            return !ChargedOnly(special) || Charged(p) ? special : null;
        }

        /// <summary>The effect events of an attack clip, from its asset.</summary>
        private static AnimationEvent[] ClipEffects(string clip)
        {
            // Only _TW clips are searched; any other clip gives none.
            if (string.IsNullOrEmpty(clip) || !clip.EndsWith("_TW")) return new AnimationEvent[0];
            if (!ClipEffectsOf.TryGetValue(clip, out var fx))
            {
                // The clip is looked up among all loaded AnimationClips by name.
                var c = Resources.FindObjectsOfTypeAll<AnimationClip>().FirstOrDefault(x => x.name == clip);
                fx = c == null
                    ? new AnimationEvent[0]
                    : c.events.Where(e => e.functionName == "Effect" && e.objectReferenceParameter is GameObject).ToArray();
                ClipEffectsOf[clip] = fx;
            }
            return fx;
        }

        /// <summary>Plays a weapon special's start effect once per action, after any charge.</summary>
        private void SpecialStart(Player vp, Sim.Player p, Blade blade, List<string> log)
        {
            var weapon = Item(vp, blade);
            var special = SpecialOf(p, weapon);
            var def = special is not null ? p.Act.Id.Def() : null;
            // Specials with a projectile are left to the trigger; once per action, and not before
            // a charged attack's charge ends.
            if (special is null || special.m_attackProjectile != null || _specialStarted == _actSerial
                    || p.Act.F < (Charged(p) && def.HasCharge ? def.ChargeTo : 0f)) return;
            _specialStarted = _actSerial;
            var t = vp.transform;
            special.m_startEffect.Create(t.position, t.rotation, t, 1f, -1, vp.GetZDOID());
            log.Add("special: " + weapon.m_shared.m_name + " start ["
                    + string.Join(",", special.m_startEffect.m_effectPrefabs.Where(e => e?.m_prefab != null).Select(e => e.m_prefab.name)) + "]");
        }

        private void SpecialTrigger(Player vp, Sim.Player p, ActiveHit hit, ItemDrop.ItemData weapon, List<string> log)
        {
            var special = SpecialOf(p, weapon);
            if (special is null) return;
            var t = vp.transform;
            special.m_triggerEffect.Create(t.position, t.rotation, t, 1f, -1, vp.GetZDOID());
            special.m_trailStartEffect.Create(t.position, t.rotation, t, 1f, -1, vp.GetZDOID());
            // A charged swing fires the effect events of the special's own clip.
            var anim = Charged(p) || p.Act.Id.Kind == AttackKind.GuardCounter ? vp.GetComponentInChildren<global::AnimationEffect>() : null;
            foreach (var fx in anim != null ? ClipEffects(special.m_attackAnimation) : new AnimationEvent[0])
            {
                anim.Effect(fx);
                log.Add("special: " + weapon.m_shared.m_name + " animation effect " + fx.objectReferenceParameter?.name);
            }
            if (special.m_spawnOnTrigger != null)
            {
                Object.Instantiate(special.m_spawnOnTrigger, t.position, Quaternion.LookRotation(t.forward))
                    .GetComponent<IProjectile>()?.Setup(vp, t.forward, -1f, null, weapon, null);
                log.Add("special: " + weapon.m_shared.m_name + " spawns " + special.m_spawnOnTrigger.name);
            }
            // A special with a projectile throws the held weapon.
            if (special.m_attackProjectile != null) Throw(vp, p, hit, weapon, log);
        }

        /// <summary>Whether the current attack is a heavy one.</summary>
        private static bool Heavy(Sim.Player p)
        {
            // An air attack counts by the attack it lands into.
            var kind = p.AirAttackState is AirAttack air ? Sim.Player.LandingOf(air)
                     : p.State == StateKind.Act && p.Act.Id.IsAttack ? p.Act.Id.Kind : default(AttackKind);
            // Jump-heavy landings and guard counters count as heavy too.
            return kind == AttackKind.Heavy1 || kind == AttackKind.Heavy1Charge || kind == AttackKind.Heavy2
                   || kind == AttackKind.Heavy2Charge || kind == AttackKind.RunHeavy
                   || kind == AttackKind.JumpHeavyLandShort || kind == AttackKind.JumpHeavyLand
                   || kind == AttackKind.GuardCounter;
        }

        /// <summary>An area weapon's shockwave at a point on the ground, striking all around it.</summary>
        private bool Slam(Player vp, Sim.Player p, ItemDrop.ItemData weapon, ActiveHit hit, Vector3 at, float stop, List<string> log, Thrown thrown = null)
        {
            var area = AreaAttack(weapon);
            // Snapped to ground found within 3 m below a point half a metre up; otherwise the
            // point is used as it is.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var ray, 3f, GroundMask,
                                QueryTriggerInteraction.Ignore))
                at = ray.point;
            // The trigger effects play without their swing sounds.
            foreach (var fx in new[] { weapon.m_shared.m_triggerEffect, area.m_triggerEffect })
                Shockwave(fx)?.Create(at, vp.transform.rotation, null, 1f, -1, vp.GetZDOID());
            // The area attack's ray width plus its character extra.
            var range = area.m_attackRayWidth + area.m_attackRayWidthCharExtra;
            var struck = false;
            var n = Physics.OverlapSphereNonAlloc(at, range, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
            // slam: true gives the area's full push.
            for (var i = 0; i < n; i++) struck |= Strike(vp, p, weapon, hit, _overlap[i], at, stop, log, thrown, slam: true);
            log.Add($"slam: {weapon.m_shared.m_name} at {at:F1}, radius {range:0.0} m, {(struck ? "hit" : "nothing")} around");
            AoeShown = (at, range, Time.time);
            return struck;
        }

        private static bool IsShockwave(EffectList list, ItemDrop.ItemData weapon, EffectList.EffectData e)
        {
            var fromTrigger = list == weapon.m_shared.m_triggerEffect || list == AreaAttack(weapon)?.m_triggerEffect;
            // Trigger effects that are not swing sounds.
            return fromTrigger && !IsSwing(e);
        }

        private static bool IsSwing(EffectList.EffectData e)
        {
            // Swing sounds are recognised by "swing" in the prefab name, in any case.
            return e.m_prefab.name.IndexOf("swing", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static EffectList Shockwave(EffectList list)
        {
            // Copies only the parts that are not swing sounds.
            return list?.m_effectPrefabs == null ? null :
                new EffectList { m_effectPrefabs = list.m_effectPrefabs.Where(e => e != null && e.m_prefab != null && !IsSwing(e)).ToArray() };
        }

        private static EffectList Impact(EffectList list)
        {
            // Also only sound prefabs named sfx_.
            return list?.m_effectPrefabs == null ? null :
                new EffectList { m_effectPrefabs = list.m_effectPrefabs.Where(e => e != null && e.m_prefab != null
                    && !IsSwing(e) && e.m_prefab.name.StartsWith("sfx_")).ToArray() };
        }

        public static float MotionScale(Sim.Player p, ActiveHit hit)
        {
            // Relative to the weapon's first light attack: hits summing to 100 make a hit of 150 a
            // scale of 1.5.
            var stock = SwingMoveset(p).Attack(AttackKind.Light1);
            var total = stock?.Hits.Sum(h => h.Mv) ?? 0f;
            return total > 0f ? hit.Mv / total : 1f;
        }

        private static float GuardScale(Sim.Player p, ActiveHit hit)
        {
            var src = SwingMoveset(p).Attack(AttackKind.Light1)?.FirstHit;
            // Relative to the first light hit's guard damage; 1 when there is none.
            return src != null && src.GuardDamage > 0f ? hit.GuardDamage / src.GuardDamage : 1f;
        }

        /// <summary>
        /// Which weapon's moves the swing uses: an air attack's own moveset, the committed attack's
        /// weapon, or the weapon in hand.
        /// </summary>
        public static Moveset SwingMoveset(Sim.Player p)
        {
            if (p.AirAttackState is AirAttack air) return air.Moveset;
            // A moveset without a first light attack is replaced by a new Moveset for the same
            // weapon.
            return p.State == StateKind.Act && p.Act.Id.IsAttack
                ? (p.Act.Id.Moveset.Has(AttackKind.Light1) ? p.Act.Id.Moveset : new Moveset(p.Act.Id.Moveset.Weapon, false))
                : p.Moveset();
        }

        /// <summary>Committed-window effects and swing sounds, fired once per window entry.</summary>
        public void Swings(Player vp, Sim.Player p, Blade swing, Blade second = null, bool remote = false)
        {
            _kicking = Kicking(p);
            var air = p.AirAttackState.HasValue;
            var active = p.State == StateKind.Act;
            var act = active ? p.Act.Id : default;
            var f = air ? p.AirAttackState.Value.F : active ? p.Act.F : -1f;
            // The same swing means the same air or ground state, for ground the same action, and a
            // frame that has not gone back.
            var same = air == _lastAir && (air || active && act == _lastAct) && f >= _lastF;
            // The ground half of a jump attack continues the air half's swing.
            var landed = _lastAir && !air && active && act.IsAttack && Sim.Player.IsJumpLanding(act.Kind) && !p.Act.NewStrike;
            var resumed = air && p.AirAttackState.Value.Resumed && !_lastAir && _lastAct.IsAttack && Sim.Player.IsJumpLanding(_lastAct.Kind);
            // A new strike from a jump landing carries the air struck targets instead.
            if (_lastAir && !air && active && act.IsAttack && Sim.Player.IsJumpLanding(act.Kind) && p.Act.NewStrike && !remote)
                _airCarried = true;
            if (resumed)
            {
                _resumedSwing = true;
            }
            else if (!same)
            {
                // Whether the trail belongs to the serial now ending.
                var trailRan = _trailUntil >= 0f && _trailSerial == _actSerial;
                _actSerial++;
                // A landing that goes on from the air frame keeps _lastF, so windows already
                // crossed are not reopened, and the running trail carries over.
                if (landed && f >= _lastF - 0.5f)
                {
                    if (trailRan) _trailSerial = _actSerial;
                }
                else _lastF = -1f;
            }
            // The previous frame, used to detect window openings.
            var before = _lastF;
            _lastAct = act;
            _lastAir = air;
            _lastF = f;

            float[] from = null;
            float[] to = null;
            // Index 0 is the air window and later ones the landing blows; unused indices get
            // MaxValue so they never open. Landing 2 with four tail hits gives from = [air, Max,
            // hit 2, hit 3].
            if (air)
            {
                var def = p.AirAttackState.Value.Def;
                var landing = Sim.Player.LaterBlow(p.AirAttackState.Value, out var tail);
                var count = landing >= 0 ? tail.Hits.Length : 1;
                from = new float[count];
                to = new float[count];
                for (var i = 0; i < count; i++)
                {
                    var blow = landing >= 0 && i >= landing && i > 0;
                    from[i] = i == 0 ? def.From : blow ? tail.Hits[i].From : float.MaxValue;
                    to[i] = i == 0 ? def.To : blow ? tail.Hits[i].To : float.MaxValue;
                }
            }
            else if (active && act.IsAttack)
            {
                var hits = act.Def().Hits;
                from = new float[hits.Length];
                to = new float[hits.Length];
                for (var i = 0; i < hits.Length; i++)
                {
                    from[i] = hits[i].From;
                    to[i] = hits[i].To;
                }
            }

            // A new action plays its sounds afresh; a landing or resumption keeps them.
            if (!same && !landed && !resumed) _sounded.Clear();

            if (from != null)
            {
                var charged = !air && act.IsAttack
                    && (act.Kind == AttackKind.Heavy1Charge || act.Kind == AttackKind.Heavy2Charge || Sim.Player.FullSkill(act));
                // Charged swings sound no earlier than the end of the charge.
                var earliest = charged && act.Def().HasCharge ? act.Def().ChargeTo : 0f;
                var hits = !air && active && act.IsAttack ? act.Def().Hits : null;
                var skill = hits != null && act.Skill >= 0 ? ErData.Skills[act.Skill].Name : null;
                // These skills play their own sounds and trails.
                var silent = skill == "Storm Stomp" || skill == "Ground Slam" || skill == "Lightning Ram";
                for (var i = 0; i < from.Length; i++)
                {
                    // Silent skills and bullet windows play no swing sounds.
                    if (silent || hits != null && i < hits.Length && hits[i].Throw == 3) continue;
                    // Sounds are checked every tick until the window ends, because they start
                    // before it opens.
                    if (f < to[i])
                        SwingSounds(vp, Item(vp, second == null ? swing : EarlyOwner(p, air, act, i, swing, second)),
                            i, from[i], f, earliest, charged, remote, IsThrow(p, i));
                    // Only a window whose opening was crossed on this tick goes on.
                    if (before >= from[i] || f < from[i]) continue;
                    var owner = second != null ? EarlyOwner(p, air, act, i, swing, second) : swing;
                    SwingLog = $"swing: {(air ? "air attack" : act.ToString())} at frame {f:0.0}, window {from[i]:0.#}-{to[i]:0.#} ({Item(vp, owner)?.m_shared.m_name})";
                    // Trails start once per blade until StopTrails, not for throws or blinks.
                    if (Settings.SwingTrails.Value && owner != null && !_trailed.Contains(owner)
                            && !IsThrow(p, i) && !Blinking(p))
                    {
                        Trails(owner, true, !air && Sim.Player.FullSkill(act),
                            air || !Sim.Player.FullSkill(act) || act.Skill < 0 ? null : SkillTint(ErData.Skills[act.Skill].Name),
                            !air && Sim.Player.FullSkill(act) && SkillName(p) == "Blinkbolt: Twinaxe");
                        _trailed.Add(owner);
                    }

                    // The trail runs on a few frames past the window's end.
                    _trailUntil = Mathf.Max(_trailSerial == _actSerial ? _trailUntil : -1f, to[i] + 4f);
                    _trailSerial = _actSerial;
                }
            }

            // The trail stops on a new serial, when its end frame is reached, or during a blink.
            if (_trailUntil >= 0f && (_trailSerial != _actSerial || f >= _trailUntil || Blinking(p)))
            {
                _trailUntil = -1f;
                StopTrails();
            }
        }

        /// <summary>Whether the invincibility a blink gives is what is running — its chain's middle, not the landing.</summary>
        private static bool Blinking(Sim.Player p)
        {
            // Only a Blinkbolt skill's middle chain part while the player is invincible.
            return (SkillName(p)?.StartsWith("Blinkbolt") ?? false)
                   && Sim.Player.ChainPart(p.Act.Id) == 1 && p.Invincible();
        }

        /// <summary>Keeps the trails added to weapons on their blade's current line.</summary>
        public static void FollowAddedTrails()
        {
            for (var i = Added.Count - 1; i >= 0; i--)
            {
                var (trail, trailBase, blade, from01) = Added[i];
                // Destroyed trails are dropped.
                if (trail == null || trailBase == null) Added.RemoveAt(i);
                else if (blade.Valid)
                {
                    // The base sits at its fraction along the blade and the trail at the tip.
                    trailBase.position = Vector3.Lerp(blade.A, blade.B, from01);
                    trail.transform.position = blade.B;
                }
            }
        }

        public void StopTrails()
        {
            foreach (var blade in _trailed) Trails(blade, false);
            _trailed.Clear();
        }

        private static Color[] Tinted(Color[] own, Color tint)
        {
            // No own colours give the tint fading to clear.
            if (own == null || own.Length == 0) return new[] { tint, new Color(tint.r, tint.g, tint.b, 0f) };
            // The tint takes each colour's alpha doubled and capped at 1.
            return own.Select(c => new Color(tint.r, tint.g, tint.b, Mathf.Min(1f, c.a * 2f))).ToArray();
        }

        private static Color[] Whiter(Color[] own)
        {
            // 70% of the way to white with alpha times 1.8.
            if (own == null || own.Length == 0) return new[] { Color.white, Color.clear };
            return own.Select(c => new Color(Mathf.Lerp(c.r, 1f, 0.7f), Mathf.Lerp(c.g, 1f, 0.7f), Mathf.Lerp(c.b, 1f, 0.7f),
                Mathf.Min(1f, c.a * 1.8f))).ToArray();
        }

        private static MeleeWeaponTrail TipTrail(Blade b)
        {
            // An existing tip trail is reused; a new one needs a valid blade.
            var tip = b.Instance.transform.Find(SkillTip);
            if (tip != null) return tip.GetComponent<MeleeWeaponTrail>();
            if (!b.Valid) return null;
            // The tip trail runs from 0.85 along the blade to the tip, white fading out and living
            // 1.2 times as long.
            var trail = AddTrail(b, SkillTip, 0.85f);
            if (trail != null)
            {
                TrailColours(trail) = new[] { Color.white, new Color(1f, 1f, 1f, 0.7f), Color.clear };
                TrailLife(trail) *= 1.2f;
            }
            return trail;
        }

        private static Color? SkillTint(string skill)
        {
            // Loretta's Slash has its own cyan; Black Flame Tornado the near-black fire; others
            // their element.
            if (skill == "Loretta's Slash") return LorettaCyan;
            if (skill == "Black Flame Tornado") return ElementColour(Element.BlackFire);
            var element = SkillElement(skill);
            if (element != Element.None) return ElementColour(element);
            return null;
        }

        public static Color ElementColour(Element e)
        {
            switch (e)
            {
                case Element.Fire:
                    // Components above 1 are HDR and glow past white.
                    return new Color(3f, 1.1f, 0.25f, 1f);
                case Element.Lightning:
                    return new Color(0.6f, 1.6f, 3.2f, 1f);
                case Element.Poison:
                    return new Color(0.7f, 2.4f, 0.4f, 1f);
                case Element.Frost:
                    return new Color(1.5f, 2.3f, 3.2f, 1f);
                case Element.Blood:
                    return new Color(2.6f, 0.15f, 0.2f, 1f);
                case Element.BlackFire:
                    // Near black, so DarkTrail gives it an unlit material.
                    return new Color(0.06f, 0.01f, 0.01f, 1f);
                default:
                    return Color.white;
            }
        }

        public static void LightningTrails(Blade b, bool on)
        {
            // Forced bright, lightning-tinted and given a tip trail.
            Trails(b, on, true, ElementColour(Element.Lightning), true);
        }

        /// <summary>Switches a blade's weapon trails on or off, tinted, brightened or given a tip trail.</summary>
        private static void Trails(Blade b, bool on, bool bright = false, Color? tint = null, bool ensure = false)
        {
            if (b?.Instance == null) return;
            // ensure adds a tip trail to a weapon whose only trail is the skill tip.
            if (on && ensure && b.Valid && b.Instance.GetComponentsInChildren<MeleeWeaponTrail>(true).All(t => t.name == SkillTip))
                AddTrail(b, "LanvevexTrailTip", 0.4f);
            // A Guardian's Swordspear spear without any trail gets one.
            if (on && b.Valid && b.Item != null && b.Item.m_shared.m_skillType == Skills.SkillType.Spears
                    && b.Instance.GetComponentInChildren<MeleeWeaponTrail>(true) == null
                    && Controller.MovesetClass(b.Item) == "Guardian's Swordspear")
                AddTrail(b, "LanvevexTrailTip", 0.6f);
            // A bright switch-on makes or finds the tip trail; otherwise an existing one is found
            // to be switched off.
            var tip = on && bright ? TipTrail(b) : b.Instance.transform.Find(SkillTip)?.GetComponent<MeleeWeaponTrail>();
            foreach (var trail in b.Instance.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                // The tip trail is handled after the loop.
                if (trail == tip || trail.name == SkillTip) continue;
                if (on)
                {
                    // Colours are saved the first time each trail is seen, so later tints never
                    // stack.
                    if (!OwnColours.TryGetValue(trail, out var own)) OwnColours[trail] = own = TrailColours(trail);
                    TrailColours(trail) = tint.HasValue ? Tinted(own, tint.Value) : bright ? Whiter(own) : own;
                    // A tint whose largest component is under 0.2 swaps in the unlit material.
                    DarkTrail(trail, tint.HasValue && tint.Value.maxColorComponent < 0.2f);
                }
                TrailStep(trail) = Mathf.Min(TrailStep(trail), 0.0001f);
                if (!on && Settings.EventLog.Value)
                    Plugin.Trace($"trail: {b.Item?.m_shared.m_name} {trail.name} drew {((IList)TrailPoints.GetValue(trail)).Count} points");
                // A switched-on trail starts empty so it does not join the old line.
                if (on)
                {
                    ((IList)TrailPoints.GetValue(trail)).Clear();
                    ((IList)TrailSmoothed.GetValue(trail)).Clear();
                }
                trail.Emit = on;
            }
            // The tip trail switches on only with bright, and off whenever trails switch off.
            if (tip != null && (bright || !on))
            {
                if (on)
                {
                    if (!OwnColours.TryGetValue(tip, out var own)) OwnColours[tip] = own = TrailColours(tip);
                    TrailColours(tip) = tint.HasValue ? Tinted(own, tint.Value) : own;
                    ((IList)TrailPoints.GetValue(tip)).Clear();
                    ((IList)TrailSmoothed.GetValue(tip)).Clear();
                }
                tip.Emit = on;
            }
        }

        /// <summary>A near-black tint needs an unlit material to show.</summary>
        private static void DarkTrail(MeleeWeaponTrail trail, bool dark)
        {
            var renderer = TrailObject(trail)?.GetComponent<Renderer>();
            if (renderer == null) return;
            // The original material is saved the first time.
            if (!OwnMaterials.TryGetValue(trail, out var own)) OwnMaterials[trail] = own = renderer.sharedMaterial;
            // Not dark, or no material: the original goes back.
            if (!dark || own == null)
            {
                renderer.sharedMaterial = own;
                return;
            }
            if (!DarkMaterials.TryGetValue(own, out var darkMaterial))
                DarkMaterials[own] = darkMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = own.mainTexture };
            renderer.sharedMaterial = darkMaterial;
        }

        /// <summary>Adds a trail to a weapon along its blade, looking like the iron sword's.</summary>
        private static MeleeWeaponTrail AddTrail(Blade b, string name, float from01)
        {
            // Without the iron sword's trail nothing is added.
            var sword = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordIron") : null;
            var look = sword != null ? sword.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            if (look == null) return null;
            var parent = b.Instance.transform;
            var trailBase = new GameObject(name + "Base").transform;
            var tip = new GameObject(name).transform;
            // Parented to the held model; FollowAddedTrails keeps them on the blade line.
            trailBase.SetParent(parent, false);
            tip.SetParent(parent, false);
            trailBase.position = Vector3.Lerp(b.A, b.B, from01);
            tip.position = b.B;
            var trail = tip.gameObject.AddComponent<MeleeWeaponTrail>();
            foreach (var field in TrailLooks)
            {
                var info = AccessTools.Field(typeof(MeleeWeaponTrail), field);
                info.SetValue(trail, info.GetValue(look));
            }
            AccessTools.Field(typeof(MeleeWeaponTrail), "_base").SetValue(trail, trailBase);
            AccessTools.Field(typeof(MeleeWeaponTrail), "_tip").SetValue(trail, tip);
            // Off until Trails switches it on.
            trail.Emit = false;
            Added.Add((trail, trailBase, b, from01));
            return trail;
        }

        /// <summary>
        /// The effects and sounds a weapon plays when it swings, read from the prefab; a charged swing
        /// plays them deeper and louder, and an area weapon's shockwave is left out.
        /// </summary>
        private static List<SwingPart> PartsOf(ItemDrop.ItemData weapon, bool charged, bool thrown = false)
        {
            var parts = new List<SwingPart>();
            var harpoon = IsHarpoon(weapon);
            // A harpoon's swing uses the flint spear's effects.
            if (harpoon && !thrown)
            {
                var spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
                weapon = spear != null ? spear.GetComponent<ItemDrop>().m_itemData : weapon;
            }
            // A thrown harpoon plays only its start effects at normal pitch.
            if (harpoon && thrown && weapon.m_shared.m_startEffect?.m_effectPrefabs != null)
            {
                foreach (var e in weapon.m_shared.m_startEffect.m_effectPrefabs)
                    if (e != null && e.m_enabled && e.m_prefab != null) parts.Add(new SwingPart { Effect = e, Pitch = 1f, Volume = 1f });
                return parts;
            }

            var slams = Slams(weapon);
            var lists = new List<EffectList> { weapon.m_shared.m_triggerEffect, weapon.m_shared.m_trailStartEffect };
            var attack = weapon.m_shared.m_attack;
            if (attack != null)
            {
                lists.Add(attack.m_triggerEffect);
                lists.Add(attack.m_trailStartEffect);
            }
            // Unarmed swings also play the start effect.
            if (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) lists.Add(weapon.m_shared.m_startEffect);
            foreach (var list in lists)
            {
                if (list?.m_effectPrefabs == null) continue;
                foreach (var e in list.m_effectPrefabs)
                {
                    // Shockwave parts of area weapons are left for the slam.
                    if (e == null || !e.m_enabled || e.m_prefab == null || slams && IsShockwave(list, weapon, e)) continue;
                    // Charged swings play at 0.8 pitch and 1.6 volume, with an extra copy at 0.5
                    // pitch for each sound.
                    parts.Add(new SwingPart { Effect = e, Pitch = charged ? 0.8f : 1f, Volume = charged ? 1.6f : 1f });
                    if (charged && Sounding(e.m_prefab)) parts.Add(new SwingPart { Effect = e, Pitch = 0.5f, Volume = 1.6f });
                }
            }
            return parts;
        }

        /// <summary>Plays each swing part once per window, timed so its loudest moment meets the window's opening.</summary>
        private void SwingSounds(Player vp, ItemDrop.ItemData weapon, int window, float open, float f, float earliest, bool charged, bool remote, bool thrown)
        {
            if (weapon == null) return;
            var parts = PartsOf(weapon, charged, thrown);
            for (var i = 0; i < parts.Count; i++)
            {
                // Window times 64 plus the part index.
                var key = window * 64 + i;
                // The part starts early by its peak time in frames, slowed by its pitch: a 0.2 s
                // peak at pitch 0.8 is 7.5 frames, so a window opening at 20 starts it at 12.5.
                var start = open - Peak(parts[i].Effect.m_prefab) / parts[i].Pitch * 30f;
                // Never before the earliest allowed frame.
                if (_sounded.Contains(key) || f < Mathf.Max(start, earliest)) continue;
                // Remote swings play only pitched or louder parts.
                if (remote && !parts[i].Changed) continue;
                _sounded.Add(key);
                if (i == 0 && !remote)
                    Plugin.Trace($"swing sound: window {window} from {weapon.m_shared.m_name} (right {Controller.Local?.Right?.m_shared.m_name ?? "-"}, left {Controller.Local?.Left?.m_shared.m_name ?? "-"})");
                // A late part is skipped into by the time it has missed, in seconds.
                Play(vp, parts[i], (f - start) / 30f);
            }
        }

        private static void Play(Player vp, SwingPart part, float late = 0f)
        {
            var t = vp.transform;
            var rotation = Quaternion.LookRotation(t.forward);
            var at = t.position + Vector3.up * 1.2f;
            var list = new EffectList { m_effectPrefabs = new[] { part.Effect } };
            GameObject[] made;
            // Network init is disabled for changed parts and turned back on in finally.
            ZNetView.m_forceDisableInit = part.Changed;
            try { made = list.Create(at, rotation, t, 1f, -1, vp.GetZDOID()); }
            finally { ZNetView.m_forceDisableInit = false; }
            if (made != null && part.Changed)
                foreach (var go in made) Deepen(go, part.Volume, part.Pitch);
            // Parts more than 0.03 s late skip into their clips.
            if (made != null && late > 0.03f)
                foreach (var go in made) SkipInto(go, late, part.Pitch);
        }

        /// <summary>Starts a late sound part way into its clip, so it ends on time.</summary>
        private static void SkipInto(GameObject go, float late, float pitch)
        {
            if (go == null) return;
            foreach (var sfx in go.GetComponentsInChildren<ZSFX>())
            {
                // Skip time in clip seconds: lateness times pitch minus the minimum delay.
                var skip = late * pitch - Mathf.Max(sfx.m_minDelay, 0f);
                if (skip <= 0.03f) continue;
                // The delay is set to -1 before playing again.
                Delay(sfx) = -1f;
                sfx.Play();
                var source = sfx.GetComponent<AudioSource>();
                // The clip time is set only while playing a loaded clip shorter than the skip
                // would pass.
                if (source != null && source.isPlaying && source.clip != null
                        && source.clip.loadState == AudioDataLoadState.Loaded && skip < source.clip.length)
                    source.time = skip;
            }
        }

        public static void SwingEffects(Player vp, ItemDrop.ItemData weapon, float strength = 1f)
        {
            if (weapon == null) return;
            // A strength above 1 plays the charged version.
            foreach (var part in PartsOf(weapon, strength > 1f)) Play(vp, part);
        }

        public static void Sounds(Player vp, EffectList list, float volume, float pitch)
        {
            // Nothing plays at zero volume.
            if (list?.m_effectPrefabs == null || volume <= 0f) return;
            foreach (var e in list.m_effectPrefabs)
                if (e != null && e.m_enabled && e.m_prefab != null && Sounding(e.m_prefab))
                    Play(vp, new SwingPart { Effect = e, Pitch = pitch, Volume = volume });
        }

        private static bool Sounding(GameObject prefab)
        {
            return prefab.GetComponentInChildren<ZSFX>(true) != null;
        }

        /// <summary>Seconds from a sound effect's start to its loudest moment, averaged over its recordings.</summary>
        private static float Peak(GameObject prefab)
        {
            if (PeakOf.TryGetValue(prefab, out var peak)) return peak;
            var sfx = prefab.GetComponentInChildren<ZSFX>(true);
            // A prefab without clips has peak 0, cached.
            if (sfx == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0) return PeakOf[prefab] = 0f;
            var sum = 0f;
            var count = 0;
            foreach (var clip in sfx.m_audioClips)
            {
                var t = ClipPeakTime(clip);
                // A clip still loading gives 0 without caching, so the peak is tried again later.
                if (t < 0f) return 0f;
                sum += t;
                count++;
            }
            // The average peak plus the minimum delay.
            peak = (count > 0 ? sum / count : 0f) + Mathf.Max(sfx.m_minDelay, 0f);
            Plugin.Trace($"swing sound {prefab.name}: peak {peak * 1000f:0} ms after its start ({count} recordings)");
            return PeakOf[prefab] = peak;
        }

        /// <summary>The loudest moment in a clip's first second; -1 while the clip is still loading.</summary>
        private static float ClipPeakTime(AudioClip clip)
        {
            if (clip == null) return 0f;
            if (ClipPeak.TryGetValue(clip, out var peak)) return peak;
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                // An unloaded clip is asked to load; a failed one gets 0, cached, and one still
                // loading returns -1.
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                return clip.loadState == AudioDataLoadState.Failed ? (ClipPeak[clip] = 0f) : -1f;
            }
            // Only clips decompressed on load are read; others get 0.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad) return ClipPeak[clip] = 0f;
            var channels = Mathf.Max(clip.channels, 1);
            var rate = Mathf.Max(clip.frequency, 1);
            // Only the first second is searched.
            var span = Mathf.Min(clip.samples, rate);
            var data = new float[clip.samples * channels];
            peak = 0f;
            try
            {
                if (span > 0 && GetData?.Invoke(clip, new object[] { data, 0 }) is bool read && read)
                {
                    // Windows of 1/50 second moved by half a window: at 44,100 Hz, 882 samples
                    // moved by 441, and the peak is the centre of the loudest window.
                    var step = Mathf.Max(rate / 50, 1);
                    var best = -1f;
                    for (var s = 0; s + step <= span; s += Mathf.Max(step / 2, 1))
                    {
                        var energy = 0f;
                        for (var n = s * channels; n < (s + step) * channels; n++) energy += data[n] * data[n];
                        if (energy > best)
                        {
                            best = energy;
                            peak = (s + step * 0.5f) / rate;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failed read counts as peak 0.
                peak = 0f;
            }
            return ClipPeak[clip] = peak;
        }

        private static float OffLine(Vector3 p, Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-08f) return Vector3.Distance(p, a);
            // The distance from p to the infinite line through a and b; a degenerate line uses the
            // distance to a.
            return Vector3.Cross(b - a, p - a).magnitude / (b - a).magnitude;
        }

        /// <summary>
        /// Which hand's blade a window of a paired attack belongs to: the hand whose weapon bone lies
        /// nearest the window's first blade line in the animation, or the side that line is on.
        /// </summary>
        private static Blade EarlyOwner(Sim.Player p, bool air, ActionId act, int window, Blade right, Blade left)
        {
            if (left == null || !left.Valid) return right;
            if (right == null || !right.Valid) return left;
            float[][] track;
            string source;
            float at;
            if (!air)
            {
                // Ground windows read their hit's blade track and clip; air windows their own or
                // the landing attack's.
                var hit = act.Def().Hits[window];
                track = hit.Blade;
                source = act.Def().Source;
                at = hit.From;
            }
            else if (window == 0)
            {
                var def = p.AirAttackState.Value.Def;
                track = def.Blade;
                source = def.Source;
                at = def.From;
            }
            else if (Sim.Player.LaterBlow(p.AirAttackState.Value, out var tail) >= 0 && window < tail.Hits.Length)
            {
                track = tail.Hits[window].Blade;
                source = tail.Source;
                at = tail.Hits[window].From;
            }
            else return right;
            if (track == null || track.Length == 0) return right;

            // The track's first sample gives the hilt end from its first three values and the tip
            // end from the next three.
            var hiltEnd = Space.ToUnity(new Vec3(track[0][0], track[0][1], track[0][2]));
            var tipEnd = Space.ToUnity(new Vec3(track[0][3], track[0][4], track[0][5]));
            var clips = Controller.Clips;
            var clip = clips?.Get(source);
            var rightBone = clips?.Bone("R_Weapon") ?? -1;
            var leftBone = clips?.Bone("L_Weapon") ?? -1;
            // Bones are sampled only when the clip and both weapon bones exist and the rig fits
            // the pose buffer.
            if (clip != null && rightBone >= 0 && leftBone >= 0 && clips.Bones.Length <= HiltPose.Pos.Length)
            {
                // Samples the pose at the window's opening.
                clips.Sample(clip, at, false, HiltPose);
                var r = HiltPose.Pos[rightBone];
                var l = HiltPose.Pos[leftBone];
                var offRight = OffLine(r, hiltEnd, tipEnd);
                var offLeft = OffLine(l, hiltEnd, tipEnd);
                // When the two bones lie within 5 cm of the same distance from the line, the
                // distance to the hilt end decides.
                if (Mathf.Abs(offRight - offLeft) < 0.05f)
                {
                    offRight = Vector3.Distance(r, hiltEnd);
                    offLeft = Vector3.Distance(l, hiltEnd);
                }
                return offLeft < offRight ? left : right;
            }
            // Without a pose, a hilt on the negative x side means the left hand.
            return hiltEnd.x < 0f ? left : right;
        }

        private static void Deepen(GameObject go, float volume, float pitch)
        {
            if (go == null) return;
            foreach (var sfx in go.GetComponentsInChildren<ZSFX>())
            {
                // Multiplied, so repeated calls stack.
                VolumeModifier(sfx) *= volume;
                PitchModifier(sfx) *= pitch;
            }
        }

        public static string DescribeEffects(ItemDrop.ItemData weapon)
        {
            string Names(EffectList e) => e?.m_effectPrefabs != null
                ? string.Join(",", Array.ConvertAll(e.m_effectPrefabs, d => d.m_prefab != null ? d.m_prefab.name + (d.m_enabled ? "" : "(off)") : "null"))
                : "-";

            // A debug listing of every effect list of the weapon and its attack; disabled parts
            // are marked (off).
            if (weapon == null) return "no weapon";
            var a = weapon.m_shared.m_attack;
            return weapon.m_shared.m_name + ": shared trigger[" + Names(weapon.m_shared.m_triggerEffect)
                   + "] trailStart[" + Names(weapon.m_shared.m_trailStartEffect)
                   + "] start[" + Names(weapon.m_shared.m_startEffect)
                   + "] hit[" + Names(weapon.m_shared.m_hitEffect)
                   + "]; attack '" + a?.m_attackAnimation
                   + "' trigger[" + Names(a?.m_triggerEffect)
                   + "] trailStart[" + Names(a?.m_trailStartEffect)
                   + "] start[" + Names(a?.m_startEffect)
                   + "] hit[" + Names(a?.m_hitEffect) + "]";
        }
    }
}
