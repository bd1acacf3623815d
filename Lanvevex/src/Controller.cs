/*
 * Drives a player's body from a Sim.Player simulation while the player holds a supported weapon,
 * and shows other players the same pose from state they publish. On the owning peer, Wanted
 * decides whether to take over. Enter then builds the Sim, the pose rig and the equipment mapping,
 * and Exit hands motion back and clears the published state. Publish writes dodge invincibility,
 * weapon coat and the serialized Sim state into the player's ZDO, each only when it changed. On
 * other peers, FixedUpdate reads those keys back, reloads or advances its own Sim, and switches
 * posing on or off from what it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Lanvevex.Anim;
using Lanvevex.Sim;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Game = global::Game;

namespace Lanvevex;

/// <summary>The local player's movement replaced, sampled at the sim's rate.</summary>
public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// Set elsewhere; OnDestroy clears it only when the destroyed controller is the one held here,
    /// and the shared HUD is touched only through this instance.
    /// </summary>
    public static Controller Local;

    public bool Active { get; private set; }
    public static Clips Clips;
    public bool BlockingNow;
    public Character LockTarget;
    public Sim.Player Sim { get; private set; }

    Player _vp;
    Rigidbody _body;
    Animator _animator;
    VisEquipment _vis;
    SkillFx _fx;
    /// <summary>
    /// Built on first use from the Player's m_visual field, read through Traverse; a transform
    /// counts as hidden when it lies under any non-null entry of _hidden.
    /// </summary>
    SkillFx Fx => _fx ??= new SkillFx(transform, Traverse.Create(_vp).Field("m_visual").GetValue<GameObject>())
    {
        HiddenByOwner = transform => _hidden.Any(h => h != null && transform.IsChildOf(h.transform))
    };
    Steps _steps;
    Chooser _chooser;
    Retarget _retarget;
    PoseOutput _pose;
    Quaternion[] _local;

    float _acc;
    float _weight;
    ItemDrop.ItemData _lastRight, _lastLeft;
    /// <summary>
    /// Starts at (Grip)255, and SyncEquipment resets it to that value on every equipment change it
    /// handles.
    /// </summary>
    Grip _lastGrip = (Grip)255;
    ItemDrop.ItemData _chosenRight, _chosenLeft;
    Grip _chosenGrip;

    GameObject _lastRightInstance, _lastLeftInstance;
    Vector3 _bladeRight, _bladeLeft;
    Vector2 _rangeRight, _rangeLeft;
    Vector3 _offsetRight, _offsetLeft;
    float _radiusRight, _radiusLeft;

    float _clock;

    bool _recenter;
    float _bodyY;

    float _stepEase;
    float _rootY;

    Vector3 _rootAt;

    float _grip;

    bool _counterSounded;

    Vector3 _tickFrom, _tickTo, _expected;
    float _yawFrom, _yawTo;

    CharacterAnimEvent _animEvent;

    Vector3 _carry;

    PlayerController _playerController;

    ZNetView _nview;
    /// <summary>
    /// _sent is the last state the owner wrote and _got the last state a remote copy read; both are
    /// compared with SequenceEqual so unchanged bytes cause no work.
    /// </summary>
    byte[] _sent, _got;
    /// <summary>
    /// The ZDO data revision last seen; FixedUpdate fetches the state bytes only when this moves.
    /// </summary>
    uint _revision;
    /// <summary>
    /// Keeps the data-build mismatch message to one report per controller.
    /// </summary>
    bool _warned;

    float _armOut, _gripRaw;

    bool _leftArmHeld;

    float _leftArmEase;
    bool _exhausted;
    float _sneakTimer;

    Vector3 _iceVel;

    const float SWIM_IN = 0.3f, SWIM_OUT = 0.2f;

    bool _catapulted;

    float _runSkillTimer;

    const float SameSwing = 6f;

    float _wasAirF;

    bool _skillFromLeft;

    internal Vector3 LastMiss;

    internal float ChestPitch;

    internal string HandDebug, HeadDebug;

    float _quietSheathUntil;

    bool _breakSounded;

    const float ValheimDodgeIframes = 0.44f, ValheimDodgeGap = 0.92f;
    EffectList _vanillaParry, _quietParry;
    int _parries;

    const float AUTO_TARGET_RANGE = 6f;

    Character _autoTarget;

    float _flick;
    float _switchWait;

    static Texture2D _dot;

    /// <summary>Where the global HUD keeps its skill name while there is one.</summary>
    static TMP_Text _skillLabel;

    /// <summary>Where the global HUD keeps the skill's icon while there is one.</summary>
    static Image _skillIcon;

    static string _skillShown;
    static Vector3? _skillAt;

    const float FIST_REACH = 0.3f;
    const float SwordGuard = 0.1f;

    // Character's update mode, held while we drive the Animator by hand; restored afterwards so the
    // rest of the game's solver is left the way it found it.
    static AnimatorUpdateMode? _valheimUpdateMode;

    static MagicaCloth2.MagicaManager.UpdateMethod _hooked;
    static bool _drivingTrails;
    float _posedAt;
    static bool _clothFailed;

    const float AutoRotateRate = 60f;
    const float AutoRotateHold = 3f;
    float _autoRotateIdle;
    float _groundY;
    float _groundRate;

    /// <summary>
    /// Effects are destroyed only if Fx was ever built, and Local is cleared only when it points at
    /// this instance.
    /// </summary>
    void OnDestroy() { _fx?.Destroy(); HideSkillHud(); All.Remove(this); if (Local == this) Local = null; }

    void HideSkillHud()
    {
        // The HUD objects are static and shared by every controller, so only the local one hides
        // them; Unity's bool test skips any that were destroyed.
        if (Local == this && _skillLabel) _skillLabel.gameObject.SetActive(false);
        if (Local == this && _skillIcon) _skillIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the controller already on the player's GameObject, adding one on the first call, so
    /// repeated calls give the same instance.
    /// </summary>
    public static Controller For(Player vp)
    {
        Controller controller = vp.GetComponent<Controller>();
        if (controller == null) controller = vp.gameObject.AddComponent<Controller>();
        return controller;
    }

    private void Awake()
    {
        _vp = GetComponent<Player>();
        _body = GetComponent<Rigidbody>();
        _vis = GetComponent<VisEquipment>();
        _nview = GetComponent<ZNetView>();
        // The animator is a non-public field of Player, read through Harmony's Traverse.
        _animator = Traverse.Create(_vp).Field("m_animator").GetValue<Animator>();
        All.Add(this);
    }

    /// <summary>
    /// True only for a valid network view owned by another peer; a missing or invalid view counts
    /// as local.
    /// </summary>
    bool Remote => _nview != null && _nview.IsValid() && !_nview.IsOwner();

    public static bool Posing(Character c) => c is Player && c.TryGetComponent(out Controller o) && o.Active;

    ItemDrop.ItemData _remoteRight, _remoteLeft;

    /// <summary>
    /// Remote copies use items rebuilt from VisEquipment hashes in FixedUpdate, while the owner
    /// reads its real equipment.
    /// </summary>
    public ItemDrop.ItemData Right => Remote ? _remoteRight : RightItem(_vp);
    public ItemDrop.ItemData Left => Remote ? _remoteLeft : LeftItem(_vp);

    public bool Attacking => Active && Sim != null && ((Sim.State == StateKind.Act && Sim.Act.Id.IsAttack)
        || Sim.AirAttackState != null);

    /// <summary>
    /// Owner only, so remote copies never write. With on false it publishes no invincibility, coat
    /// 0 and an empty state, which a remote copy's Length &gt; 1 check treats as not posed.
    /// </summary>
    void Publish(bool on)
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        ZDO zdo = _nview.GetZDO();

        bool invincible = on && Sim != null && Sim.Invincible();
        if (invincible != _sentInvincible)
        {
            _sentInvincible = invincible;
            zdo.Set(ZDOVars.s_dodgeinv, invincible);
        }

        int coat = on ? (int)_combat.Coat : 0;
        // The item hash stays 0 when no coat is on or the coat item has no drop prefab.
        int item = coat == 0 || _combat.CoatItem?.m_dropPrefab == null ? 0
            : _combat.CoatItem.m_dropPrefab.name.GetStableHashCode();
        if (coat != _sentCoat || item != _sentCoatItem)
        {
            _sentCoat = coat;
            _sentCoatItem = item;
            zdo.Set(CoatKey, coat);
            zdo.Set(CoatItemKey, item);
        }

        byte[] state = on && Sim != null ? PoseState.Write(Sim) : Array.Empty<byte>();
        // _sent is null before the first call, so the first publish always writes.
        if (_sent != null && state.SequenceEqual(_sent)) return;
        _sent = state;
        zdo.Set(StateKey, state);
        // The data build hash goes out with every state change so remote copies can check it
        // matches their own.
        zdo.Set(DataKey, Plugin.DataHash);
    }

    /// <summary>
    /// Only remote copies run this; the owner's motion is handled elsewhere.
    /// </summary>
    void FixedUpdate()
    {
        if (!Remote) return;
        float dt = Time.fixedDeltaTime;
        ZDO zdo = _nview.GetZDO();
        var fresh = false;
        // Bytes are read only on a new ZDO revision, and count as fresh only when their content
        // differs from what was last read.
        if (zdo.DataRevision != _revision)
        {
            _revision = zdo.DataRevision;
            byte[] b = zdo.GetByteArray(StateKey);
            if (b != null && (_got == null || !b.SequenceEqual(_got)))
            {
                _got = b;
                fresh = true;
            }
        }
        RemoteParries(zdo);
        int dataHash = zdo.GetInt(DataKey);
        // A zero hash means none was published yet, so no warning; any other mismatch warns once.
        if (dataHash != 0 && dataHash != Plugin.DataHash && !_warned)
        {
            _warned = true;
            Plugin.Report($"{_vp.GetPlayerName()} has a different Lanvevex data build: shown with Valheim's animation");
        }
        // Posing needs the remote's hash to equal the local one, so an unpublished zero hash also
        // fails, because Plugin.DataHash must be non-zero.
        bool posed = Clips != null && ErData.Loaded && Plugin.DataHash != 0 && dataHash == Plugin.DataHash && _got is { Length: > 1 } && !_vp.IsDead()
            && _animator != null && _animator.isInitialized && _animator.avatar != null && _animator.avatar.isValid;

        if (posed)
        {
            // Made with a zero position, which is overwritten from the transform every active
            // tick.
            Sim ??= new Sim.Player(new(0, 0, 0));
            // A fresh packet, or the first active tick, reloads the whole state; between packets
            // the Sim is advanced locally by the fixed step.
            if (fresh || !Active)
            {
                StateKind before = Sim.State;
                ActionId id = Sim.Act.Id;
                float f = Sim.Act.F;
                float air = Sim.AirAttackState is AirAttack held ? held.F : -1f;
                posed = PoseState.Read(_got, Sim);
                // Stops a late packet from pulling the action back: same state and action, local
                // frame 10.5, packet frame 9 gives a gap of 1.5 below 3, so 10.5 is kept; a packet
                // frame of 6 gives 4.5 and is taken.
                if (posed && Sim.State == before && Sim.Act.Id == id && Sim.Act.F < f && f - Sim.Act.F < 3)
                    Sim.Act.F = f;
                // Same rule for the air attack stage, using the frame held before the read.
                if (posed && Sim.AirAttackState is AirAttack stage && stage.F < air && air - stage.F < 3)
                {
                    stage.F = air;
                    Sim.AirAttackState = stage;
                }
            }
            else PoseState.Advance(Sim, dt);
        }
        // Turning on builds the rig once and preloads sounds and effects.
        if (posed && !Active)
        {
            Active = true;
            BuildPose();
            ErSounds.Preload(_vp);
            ErSounds.PreloadEffects(_vp);
        }
        else if (!posed && Active)
        {
            Active = false;
            _combat.StopTrails();
            RestoreHandVisuals();
            RestorePoles();
        }
        if (!Active)
        {
            // While not posed, the pose is faded out instead of being dropped at once.
            FadeOutPose(dt);
            return;
        }
        _clock += dt;

        // Position and yaw come from the replicated transform each tick, not from simulated
        // movement.
        Sim.Pos = Space.ToSim(transform.position);
        Sim.Yaw = Space.YawToSim(transform.eulerAngles.y);
        // The right hand always uses variant 0; RemoteItem reuses the last instance unless hash,
        // quality or variant changed.
        _remoteRight = RemoteItem(_remoteRight, RightHash(_vis), RightQuality(_vis), 0);
        _remoteLeft = RemoteItem(_remoteLeft, LeftHash(_vis), LeftQuality(_vis), LeftVariant(_vis));
        HandVisuals(Sim);
        SkillWind(Sim);
        TrackBlades();

        Fx.Bind(_retarget?.Bones, _retarget?.RightAttach, _retarget?.LeftAttach, _retarget?.Hips, PhantomPose);

        int item = zdo.GetInt(CoatItemKey);
        // The coat item is matched to a hand by hash, right first; a hash neither hand holds gives
        // no item.
        Fx.CoatItem = item == 0 ? null : item == RightHash(_vis) ? _remoteRight : item == LeftHash(_vis) ? _remoteLeft : null;
        // A published coat item that neither hand holds forces the element to None rather than
        // showing a coat with no weapon.
        Fx.Coat = item != 0 && Fx.CoatItem == null ? Combat.Element.None : (Combat.Element)zdo.GetInt(CoatKey);
        Fx.Update(Sim, _rightBlade, _leftBlade, false, null, null, null);
        _combat.RemoteTrails(_vp, Sim, _rightBlade, _leftBlade);
        RemoteSounds();
        // The log is cleared every tick, so remote copies keep nothing across ticks.
        Log.Clear();
    }

    /// <summary>The held weapon's instance, rebuilt only when its identity changes.</summary>
    static ItemDrop.ItemData RemoteItem(ItemDrop.ItemData had, int hash, int quality, int variant)
    {
        // A zero hash or a missing ObjectDB means no item.
        if (hash == 0 || ObjectDB.instance == null) return null;
        // Reuse keeps one instance across ticks, matching on prefab name hash, quality and
        // variant.
        if (had?.m_dropPrefab != null && had.m_dropPrefab.name.GetStableHashCode() == hash && had.m_quality == quality && had.m_variant == variant)
            return had;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (prefab == null || !prefab.TryGetComponent(out ItemDrop source)) return null;
        // A clone of the prefab's item data, given the prefab, quality and variant seen on the
        // remote player.
        ItemDrop.ItemData instance = source.m_itemData.Clone();
        instance.m_dropPrefab = prefab;
        instance.m_quality = quality;
        instance.m_variant = variant;
        return instance;
    }

    /// <summary>
    /// Index into ErData.Weapons by class name, or -1 when absent.
    /// </summary>
    static int Weapon(string name) => Array.FindIndex(ErData.Weapons, w => w.Name == name);

    internal static string MovesetClass(ItemDrop.ItemData item) => ClassOf(item, IsTwoHanded(item), Hands.IsPair(item));

    /// <summary>Valheim's two-handed flag.</summary>
    static bool IsTwoHanded(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>
    /// With no weapon table loaded yet, any weapon that maps to a class counts as playable.
    /// </summary>
    public static bool Playable(ItemDrop.ItemData item) =>
        item != null && item.IsWeapon() && ClassOf(item, IsTwoHanded(item), Hands.IsPair(item)) is { } key &&
        (ErData.Weapons is null || Weapon(key) >= 0);

    /// <summary>
    /// Torches always return Torch. A per-item choice wins only when the setting is on and the key
    /// is a known class; otherwise the automatic key goes through ClassFor.
    /// </summary>
    static string ClassOf(ItemDrop.ItemData item, bool twoHanded, bool dual)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return "Torch";
        string auto = MovesetKey(item, twoHanded, dual);
        if (auto == null) return null;
        if (Settings.PerWeaponMovesets.Value)
        {
            string key = Settings.ItemChoice(item, "lanvevex.moveset");
            if (key != null && Settings.ErClasses.Contains(key)) return Settings.DataClass(key);
        }
        return Settings.ClassFor(auto);
    }

    /// <summary>
    /// Unlisted skills give null, which makes the item unplayable. Two-handed paired axes fall to
    /// OneHandedAxes, and paired swords take priority over two-handed. Scythes and throwing axes
    /// are matched by comparing the skill's int value with ScytheSkill and ThrowingSkill.
    /// </summary>
    static string MovesetKey(ItemDrop.ItemData item, bool twoHanded, bool dual) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ? null : item.m_shared.m_skillType switch
        {
            Skills.SkillType.Swords => dual ? "PairedSwords" : twoHanded ? "TwoHandedSwords" : "OneHandedSwords",
            Skills.SkillType.Knives => "Knives",
            Skills.SkillType.Clubs => twoHanded ? "TwoHandedClubs" : "OneHandedClubs",
            Skills.SkillType.Axes => twoHanded && !dual ? "TwoHandedAxes" : "OneHandedAxes",
            Skills.SkillType.Polearms => "Polearms",
            Skills.SkillType.Spears => "Spears",
            Skills.SkillType.Unarmed => "Knuckles",
            var skill when (int)skill == ScytheSkill => "Scythes",
            var skill when (int)skill == ThrowingSkill => "ThrowingAxes",
            _ => null
        };

    /// <summary>
    /// Indices outside the table are handless only when equal to ErData.FIST.
    /// </summary>
    public static bool Handless(int weapon) => weapon == ErData.FIST || (weapon >= 0 && weapon < ErData.Weapons.Length
        && ErData.Weapons[weapon].Category is 42 or 55 or 53);

    /// <summary>
    /// Checks run in order, and the first failure sets why and returns false.
    /// </summary>
    bool Wanted(out string why)
    {
        why = "";
        if (!Settings.Enabled.Value || Clips == null || !ErData.Loaded) { why = "disabled or no data"; return false; }
        if (_animator == null || !_animator.isInitialized || _animator.avatar == null || !_animator.avatar.isValid) { why = "animator not ready"; return false; }
        if (_vp.IsDead() || _vp.IsAttached() || _vp.InIntro() || _vp.IsDebugFlying() || _vp.IsTeleporting() || _vp.InPlaceMode()) { why = "busy"; return false; }
        if (Swimming()) { why = "swimming"; return false; }
        if (GrapplingPoint.m_localGrappler != null) { why = "grappling"; return false; }
        string foreign = ValheimMoves();
        if (foreign != null) { why = foreign; return false; }

        // Empty hands keep Valheim's own animation, when the setting says so.
        if (Settings.ValheimEmptyHanded.Value && Right == null && Left == null) { why = "empty hands (ValheimEmptyHanded)"; return false; }

        // Map must accept the held pair; its outputs are not needed here.
        if (!Map(Right, Left, out _, out _, out _)) { why = "not an Elden Ring weapon"; return false; }
        return true;
    }

    Sim.Player NewSim(Sim.Vec3 pos, float yaw) => new(pos)
    {
        Yaw = yaw,
        GuardWhileSprinting = true,
        ExternalFallDamage = true,
        PairedCrouchAttack = true,
        CanAfford = CanAfford,
        CanAffordAir = CanAffordAir,
        SkillPaid = SkillPaid,
        HeavyLandingFall = 12f,
        EarlyRollAttacks = true,
        QueueCrouch = true,
        NoAirJumpBuffer = true,
        JumpAttackChains = true,
        NoFlinch = true,
        MinLandingFall = 1.5f,
        StopLandingFall = 4f,
        StepDown = 0.6f,
        LightLandings = true,
        JumpTurnFrames = 6f,
        NoAirAttackBuffer = true,
        LandFollowUps = true,
        LandInPlace = true,
        ResumeAirAttacks = true,
        FallAttacks = true,
        AttacksOffLedges = true,
        ReverseBackstepFrames = 4f,
        BackstepAttackTurn = 1800f
    };

    void Enter()
    {
        Active = true;
        Sim = NewSim(Space.ToSim(_body.position), Space.YawToSim(transform.eulerAngles.y));
        Vector3 velocity = _body.linearVelocity;
        // Only horizontal speed carries over, capped: velocity (3, -5, 4) gives 5, then the
        // minimum with SPRINT_SPEED.
        Sim.Speed = Mathf.Min(new Vector3(velocity.x, 0, velocity.z).magnitude, ErData.SPRINT_SPEED);
        _level.Self = _body;
        _carry = Vector3.zero;

        // Entering while running or in water passes Dodge and Sprint to IgnoreHeld, and running
        // also starts the Sim sprinting; otherwise IgnoreHeld gets no names.
        if (_vp.InWater() || _vp.IsRunning())
        {
            _bindings.IgnoreHeld("Dodge", "Sprint");
            if (_vp.IsRunning()) Sim.SprintOn();
        }
        else _bindings.IgnoreHeld();
        _acc = 0;
        // Interpolation endpoints and the ground height restart at the body, so nothing blends
        // from an earlier session.
        _expected = _tickTo = _tickFrom = _body.position;
        _groundY = _body.position.y;
        _yawFrom = _yawTo = transform.eulerAngles.y;
        BuildPose();
        // Forced sync applies the mapped weapons at once instead of starting a swap.
        SyncEquipment(true);
        _steps?.Silence();
        ErSounds.Preload(_vp);
        ErSounds.PreloadEffects(_vp);
    }

    void Exit()
    {
        Active = false;
        HideSkillHud();
        _body.useGravity = true;
        Vector3 v = _body.linearVelocity;
        // Horizontal body velocity is handed back to the game's own velocity, with the vertical
        // part dropped.
        CurrentVel(_vp) = new(v.x, 0, v.z);

        _combat.StopTrails();
        _fx?.End();
        _level.Ghost = false;
        _body.excludeLayers = 0;
        Hitboxes.Begin();
        Hitboxes.End();
        _vis?.SetWeaponTrails(false);
        RestoreHandVisuals();
        RestorePoles();
        LockTarget = null;
        // Clears the published state so remote copies stop posing this player.
        Publish(false);
    }

    void BuildPose()
    {
        // Runs once per controller; later calls return while the rig exists.
        if (_pose != null || Clips == null) return;

        SkinnedMeshRenderer body = _vis != null ? _vis.m_bodyModel : null;
        // Without a VisEquipment body model, the skinned mesh with the most bones under m_visual
        // is used.
        if (body == null)
            body = Traverse.Create(_vp).Field("m_visual").GetValue<GameObject>().GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .OrderByDescending(s => s.bones.Length).First();
        _retarget = new Retarget(Clips, transform, body);
        // Bones come first and attach points after, so the bone count passed to PoseOutput
        // separates the two.
        var drive = new List<Transform>(_retarget.Bones);
        if (_retarget.RightAttach != null) drive.Add(_retarget.RightAttach);
        if (_retarget.LeftAttach != null) drive.Add(_retarget.LeftAttach);
        _pose = new PoseOutput(drive, _retarget.Hips, body, _retarget.Bones.Count);
        _chooser = new Chooser(Clips);
        _steps = new Steps(_vp, Clips);

        _local = new Quaternion[_retarget.Bones.Count];
        Plugin.Trace($"pose: {_retarget.Report}");
    }

    bool _sentInvincible;
    int _sentCoat, _sentCoatItem;
    bool _syncInstantly, _swapping;
    Vector3Int _swapTo;
    const float MaxBladeRadius = 0.75f;
    GameObject _twin, _twinOf;
    bool _leftShield, _skinnedBlades;
    Renderer[] _pairHands;

    struct PairSplitPlane { public Vector3 axis, normal; public Vector2 range, normalRange; }
    string _pairKey;
    PairSplit _pairSplit;
    int _lastMovesets;

    void SyncEquipment(bool force)
    {
        ItemDrop.ItemData right = Right, left = Left;
        // Does nothing unless forced, a hand changed or the moveset settings version changed.
        if (!force && right == _lastRight && left == _lastLeft && Settings.MovesetVersion == _lastMovesets) return;
        // drawn picks NextWeapon over NextLeft for the swap. rebound makes a settings change apply at
        // once.
        bool drawn = right != _lastRight, rebound = Settings.MovesetVersion != _lastMovesets;
        _lastMovesets = Settings.MovesetVersion;

        _lastRight = right;
        _lastLeft = left;
        _lastGrip = (Grip)255;
        // When Map fails, the remembered hands are already updated, so no retry happens until the
        // hands change again.
        if (!Map(right, left, out int weapon, out int other, out Grip grip)) return;

        // The same items as the last chosen pair keep the grip chosen then.
        if ((right != null || left != null) && right == _chosenRight && left == _chosenLeft) grip = _chosenGrip;

        // A swap animation plays only for an unforced, non-settings change outside death when
        // weapon, left or grip differ; everything else applies immediately.
        bool swap = !force && !rebound && !_syncInstantly && Sim.State != StateKind.Dead
            && (weapon != Sim.Weapon || other != Sim.Left || grip != Sim.Grip);
        _syncInstantly = false;
        if (swap)
        {
            Sim.SwapState = new()
            {
                Kind = drawn ? SwapKind.NextWeapon : SwapKind.NextLeft, F = 0, Grip = grip, Weapon = weapon, Left = other,
                Applied = false
            };
            // The target is packed as weapon, left and grip for FinishSwap to commit.
            _swapTo = new(weapon, other, (int)grip);
            _swapping = true;
            Log.Add($"swap: {Sim.SwapState.Value.Kind} to {ErData.Weapons[weapon].Name}/{ErData.Weapons[other].Name} {grip}");
            return;
        }
        _swapping = false;
        Sim.SwapState = null;
        Sim.Weapon = weapon;
        Sim.Left = other;
        Sim.Grip = grip;
    }

    public void SyncInstantly() => _syncInstantly = true;

    ItemDrop.ItemData _sheathed;
    GameObject _sheathedBack;
    bool _sheathMirrored;
    Transform _sheathBone;
    Matrix4x4 _sheathLocal;
    Grip _sheathGrip;

    Transform _crossRight, _crossLeft, _crossBone, _facedRight;
    Matrix4x4 _crossLocal;

    static GameObject _windPrefab;
    static bool _windLooked;
    GameObject _wind;
    ParticleSystem[] _windPs;
    bool _windOn;
    ActionId _windAct;
    float _windF;

    ErPose _phantomEr;

    void FinishSwap()
    {
        // Commits only once the Sim has cleared its swap state, so the new weapon takes over after
        // the swap animation.
        if (!_swapping || Sim.SwapState != null) return;
        _swapping = false;
        Sim.Weapon = _swapTo.x;
        Sim.Left = _swapTo.y;
        Sim.Grip = (Grip)_swapTo.z;
    }

    /// <summary>
    /// The swap kind while a swap runs and its Applied flag is still false, otherwise null.
    /// </summary>
    SwapKind? SwapHiding() => _swapping && Sim.SwapState is { Applied: false } s ? s.Kind : null;

    void FlushSwingLog()
    {
        // The swing log is moved into Log once and then cleared.
        if (_combat.SwingLog != null) { Log.Add(_combat.SwingLog); _combat.SwingLog = null; }
    }

    /// <summary>A skinned mesh's vertices posed as they are now, in world space.</summary>
    static List<Vector3> BakeSkinned(GameObject instance)
    {
        var points = new List<Vector3>();
        foreach (SkinnedMeshRenderer skinned in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            var mesh = new Mesh();
            // Baked with scale applied, and each temporary mesh is destroyed after its vertices
            // are copied out in world space.
            skinned.BakeMesh(mesh, true);
            foreach (Vector3 vertex in mesh.vertices)
                points.Add(skinned.transform.TransformPoint(vertex));
            Destroy(mesh);
        }
        return points;
    }

    public float ArmPeak;

    const float RaptorFrom = 3f, RaptorTo = 33f, RaptorMore = 2f;
    const float RaptorLiftFrom = 0.05f, RaptorGravity = 2.2f, RaptorPeak = 2f;

    float _catchUpUntil;
    bool _raptorUp;

    Sim.Vec3 _hitFrom;
    bool _fell;

    bool _judging, _deflecting;

    const float SpinGuardEarly = 8f;

    float _gripHold;

    const float VanillaInteract = 1.93f, PickupSpeed = 1.33f, VanillaPickupWalk = 0.56f;
}
