/*
 * Hooks Harmony prefixes, postfixes and a finalizer onto game methods so that, when the controller
 * is active for the local player, its state answers the game's questions about blocking,
 * crouching, sneaking, attacking and dodge invincibility, and its FixedTick replaces the game's
 * motion update. Apply installs each patch separately, so a target that is missing or fails to
 * patch is reported and the rest still go in. Static fields carry state between a prefix and its
 * postfix or across frames: _inStats brackets UpdateStats, _blocking brackets BlockAttack,
 * _useInInventory and UseEquipped follow a Use press in the inventory, and _shortAt with
 * BarColours drives the adrenaline flash. Other hooks hand events on to Combat, Controller and
 * CombatLog.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Lanvevex;

static class Patches
{
    /// <summary>
    /// Private flags of a projectile, read in ProjectileHit so only a projectile that hit or
    /// bounced is passed to Combat.ThrownImpact.
    /// </summary>
    static readonly AccessTools.FieldRef<Projectile, bool> DidHit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    static readonly AccessTools.FieldRef<Projectile, bool> DidBounce = AccessTools.FieldRefAccess<Projectile, bool>("m_didBounce");
    /// <summary>
    /// An open delegate: the character is passed as its argument, so SetControls can end an emote
    /// on whatever instance it is handling.
    /// </summary>
    static readonly Action<Character> StopEmote = AccessTools.MethodDelegate<Action<Character>>(AccessTools.Method(typeof(Character), nameof(Character.StopEmote)), null, true);
    /// <summary>
    /// Written false by GroundContact while a body is launched.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, bool> GroundContactField = AccessTools.FieldRefAccess<Character, bool>("m_groundContact");
    /// <summary>
    /// The character an animation event object belongs to, which AnimatorIK passes to
    /// Controller.Posing.
    /// </summary>
    static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacter = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
    /// <summary>
    /// Button names for the four left-stick directions, cleared in InventoryStart when
    /// LeftJoystickInventory is on.
    /// </summary>
    static readonly string[] StickDirections = { "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLStickDown" };
    /// <summary>
    /// The inventory's shown-frame counter; UseInInventory reads it before claiming a Use press and
    /// sets it back to 0.
    /// </summary>
    static readonly AccessTools.FieldRef<InventoryGui, int> ShownFrames = AccessTools.FieldRefAccess<InventoryGui, int>("m_shownFrames");

    /// <summary>
    /// How long the radial button had been held at the last frame it was down, kept through the
    /// frame it is released.
    /// </summary>
    static float _radialHeld;

    // InAttack answers as the game does while Player.UpdateStats runs.
    static bool _inStats;
    /// <summary>
    /// True between BlockAttack's prefix and postfix for the local player; Push reads it.
    /// </summary>
    static bool _blocking;
    /// <summary>
    /// True from a Use press claimed in the inventory until that press is released.
    /// </summary>
    static bool _useInInventory;

    // Set elsewhere when a Use press held in the inventory was spent on an item; its release then
    // leaves the inventory open.
    public static bool UseEquipped;

    /// <summary>
    /// Length of the adrenaline flash in seconds.
    /// </summary>
    const float ShortFlash = 0.7f;

    /// <summary>
    /// Starts 10 seconds in the past, so Time.time - _shortAt is already past ShortFlash and no
    /// flash shows before AdrenalineShort is called.
    /// </summary>
    static float _shortAt = -10f;
    /// <summary>
    /// Each bar Image's colour from before the flash, saved on its first flashing frame and put
    /// back when the flash ends.
    /// </summary>
    static readonly Dictionary<Image, Color> BarColours = new();

    // The controller, when it is active and drives this character (the local player).
    static Controller Owning(Character c)
    {
        // A null result means any other character, no local controller, or an inactive one; every
        // caller then leaves the game's own behaviour alone.
        var local = Controller.Local;
        return local != null && local.Active && ReferenceEquals(c, Player.m_localPlayer) && c != null ? local : null;
    }

    public static void Apply(Harmony h)
    {
        // After the type and method name come this class's prefix and then postfix method names;
        // null leaves that slot empty.
        Try(h, typeof(Character), "UpdateMotion", nameof(UpdateMotion));
        Try(h, typeof(Player), "SetControls", nameof(SetControls));
        Try(h, typeof(CharacterAnimEvent), "OnAnimatorIK", nameof(AnimatorIK));
        Try(h, typeof(Character), "RPC_Damage", nameof(RpcDamage), nameof(RpcDamaged));
        Try(h, typeof(Humanoid), "BlockAttack", nameof(BlockStart), nameof(BlockEnd));
        Try(h, typeof(EffectList), "Create", nameof(EffectCreate));
        Try(h, typeof(Character), "Damage", nameof(Push));
        Try(h, typeof(Character), "RPC_Stagger", nameof(Stagger));
        Try(h, typeof(InventoryGui), "Update", nameof(InventoryStart));
        Try(h, typeof(Humanoid), "IsBlocking", null, nameof(IsBlocking));
        Try(h, typeof(Humanoid), "GetCurrentBlocker", null, nameof(CurrentBlocker));
        Try(h, typeof(Player), "IsDodgeInvincible", null, nameof(DodgeInvincible));
        Try(h, typeof(Skills), "GetRandomSkillFactor", nameof(NoDamageRoll));
        Try(h, typeof(Player), "Awake", null, nameof(PlayerAwake));
        Try(h, typeof(Player), "InAttack", null, nameof(InAttack));
        Try(h, typeof(Player), "IsCrouching", null, nameof(IsCrouching));
        Try(h, typeof(Character), "IsSneaking", null, nameof(IsSneaking));
        Try(h, typeof(Player), "RPC_HitWhileDodging", nameof(HitWhileDodging));
        Try(h, typeof(Character), "OnAutoJump", nameof(AutoJump));
        Try(h, typeof(Character), "SetTempParent", null, nameof(TempParent));
        Try(h, typeof(Projectile), "UpdateVisual", nameof(ProjectileVisual));
        Try(h, typeof(Projectile), "OnHit", null, nameof(ProjectileHit));
        Try(h, typeof(Projectile), "IsValidTarget", null, nameof(ProjectileTarget));
        Try(h, typeof(MonoUpdaters), "FixedUpdate", nameof(PhysicsStep));
        Try(h, typeof(Attack), "AddHitPoint", nameof(AttackHitPoint));
        Try(h, typeof(MeleeWeaponTrail), "CustomFixedUpdate", nameof(TrailStep));
        Try(h, typeof(Player), "GetMaxAdrenaline", null, nameof(MaxAdrenaline));
        Try(h, typeof(Hud), "UpdateAdrenaline", null, nameof(AdrenalineFlash));
        Try(h, typeof(Player), "AddAdrenaline", nameof(AdrenalineBefore), nameof(AdrenalineAfter));
        Try(h, typeof(Character), "UpdateGroundContact", nameof(GroundContact));
        Try(h, typeof(Character), "CustomFixedUpdate", null, nameof(LaunchStep));
        Try(h, typeof(Player), "HandleRadialInput", nameof(RadialInput));
        Try(h, typeof(Humanoid), "DoInteractAnimation", nameof(InteractTurn), nameof(InteractAnimation));

        try
        {
            // UpdateStats is looked up by its float parameter. Its finalizer runs whether or not
            // the method throws, so _inStats cannot stay set.
            h.Patch(AccessTools.Method(typeof(Player), "UpdateStats", new[] {typeof(float)}), prefix: new HarmonyMethod(typeof(Patches), nameof(StatsStart)), finalizer: new HarmonyMethod(typeof(Patches), nameof(StatsEnd)));
        }
        catch (Exception e)
        {
            Plugin.Report($"patch: Player.UpdateStats failed: {e.Message}");
        }
    }

    /// <summary>
    /// The target is found by name alone; a null lookup or a patching exception is reported with
    /// the type and method names, and nothing is patched.
    /// </summary>
    static void Try(Harmony h, Type type, string method, string prefix = null, string postfix = null, string finalizer = null)
    {
        try
        {
            var original = AccessTools.Method(type, method);
            if (original == null)
            {
                Plugin.Report($"patch: {type.Name}.{method} not found");
                return;
            }
            h.Patch(original,
                prefix: prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null,
                finalizer: finalizer != null ? new HarmonyMethod(typeof(Patches), finalizer) : null);
        }
        catch (Exception e)
        {
            Plugin.Report($"patch: {type.Name}.{method} failed: {e.Message}");
        }
    }

    static void StatsStart() => _inStats = true;

    static Exception StatsEnd(Exception __exception)
    {
        _inStats = false;
        // Returning the exception unchanged lets it propagate as it would without the patch.
        return __exception;
    }

    // Turning to face what is interacted with is undone for a body the controller drives, except at
    // a fire, smelter or cooking station, which the controller is told about. Picking an item up is
    // reported too.
    static void InteractTurn(Humanoid __instance, out Quaternion __state) => __state = __instance.transform.rotation;

    static void InteractAnimation(Humanoid __instance, GameObject obj, Quaternion __state)
    {
        // Only the local player, with an object and an active controller that has a Sim, is
        // handled; anything else keeps the game's turn.
        if (__instance != Player.m_localPlayer || obj == null || Controller.Local is not {Active: true, Sim: not null} controller) return;

        if (obj.GetComponentInParent<Fireplace>() != null || obj.GetComponentInParent<Smelter>() != null || obj.GetComponentInParent<CookingStation>() != null)
        {
            // At these stations the turn is kept and the controller gets the new facing angle
            // instead.
            controller.Fed(__instance.transform.eulerAngles.y);
            return;
        }

        // The rotation saved by InteractTurn is put back, and SyncTransforms pushes it to the
        // physics scene at once.
        __instance.transform.rotation = __state;
        Physics.SyncTransforms();
        if (obj.GetComponent<ItemDrop>() != null || obj.GetComponentInParent<Pickable>() != null) controller.PickedUp();
    }

    // A radial held open long enough keeps the sit button from acting on the release that closes it.
    static bool RadialInput()
    {
        // While the radial button is down, its hold time is recorded and HandleRadialInput runs
        // normally.
        if (ZInput.GetButton("JoyRadial"))
        {
            _radialHeld = ZInput.GetButtonPressedTimer("JoyRadial");
            return true;
        }

        // Example: held 0.5 s and released: on the release frame GetButtonUp is true, so
        // _radialHeld is not reset and held is true; if JoySit is also released that frame, false
        // is returned and HandleRadialInput is skipped. After a 0.2 s hold, held is false and it
        // runs.
        var held = _radialHeld > 0.33f;
        // Cleared on every frame that is not the release frame, so a past hold never affects a
        // later sit release.
        if (!ZInput.GetButtonUp("JoyRadial")) _radialHeld = 0f;
        return !held || !ZInput.GetButtonUp("JoySit");
    }

    static void InAttack(Player __instance, ref bool __result)
    {
        // Only widens a false result, and never inside UpdateStats, which gets the game's own
        // answer.
        if (!__result && !_inStats && Owning(__instance) is {Attacking: true}) __result = true;
    }

    static void IsCrouching(Player __instance, ref bool __result)
    {
        // The crouch state comes from the Sim, so a controller without one leaves the game's
        // answer.
        if (Owning(__instance) is {Sim: {} sim}) __result = sim.Crouching;
    }

    static void IsSneaking(Character __instance, ref bool __result)
    {
        if (Owning(__instance) is {} controller) __result = controller.Sneaking;
    }

    /// <summary>
    /// Returning false skips the game's auto-jump for a controlled body.
    /// </summary>
    static bool AutoJump(Character __instance) => Owning(__instance) == null;

    static void ProjectileVisual(Projectile __instance) => Combat.ShowThrownModel(__instance);

    static void ProjectileHit(Projectile __instance, Collider collider, Vector3 hitPoint)
    {
        if (DidHit(__instance) || DidBounce(__instance)) Combat.ThrownImpact(__instance, collider, hitPoint);
    }

    /// <summary>
    /// A null from ThrownTarget keeps the game's verdict; true or false replaces it.
    /// </summary>
    static void ProjectileTarget(Projectile __instance, IDestructible destr, ref bool __result) => __result = Combat.ThrownTarget(__instance, destr) ?? __result;

    static void TempParent(Character __instance)
    {
        // Postfix: the local controller is told each time the local player is given a temporary
        // parent.
        if (ReferenceEquals(__instance, Player.m_localPlayer)) Controller.Local?.Catapulted();
    }

    // With the setting on, the skill factor picks the result from 0.4 to 1 without a random roll.
    static bool NoDamageRoll(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        if (!Settings.NoDamageRoll.Value) return true;
        // Example: skill factor 0 gives 0.4, 0.5 gives 0.7, 1 gives 1; returning false skips the
        // random roll.
        __result = Mathf.Lerp(0.4f, 1f, __instance.GetSkillFactor(skillType));
        return false;
    }

    /// <summary>
    /// The game's handling runs unless the body is controlled with a Sim and this is not the first
    /// dodge of the roll.
    /// </summary>
    static bool HitWhileDodging(Player __instance) => Owning(__instance) is not {} controller || controller.Sim == null || controller.FirstDodgeThisRoll();

    /// <summary>
    /// Every Player that wakes is passed to Controller.For.
    /// </summary>
    static void PlayerAwake(Player __instance) => Controller.For(__instance);

    static void PhysicsStep() => Controller.BeforePhysicsStep();

    static bool TrailStep(MeleeWeaponTrail __instance) => !Controller.TrailDrivenHere(__instance);

    // A hit point on the local player's own swing is dropped where the controller says the blade
    // passes under it.
    static bool AttackHitPoint(GameObject go, Vector3 point)
    {
        // Only points on the local player's own game object are judged; with no local player, the
        // comparison is against null.
        if (ReferenceEquals(go, Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null) && Controller.Local is {} controller) return !controller.PassesUnder(point);

        return true;
    }

    static bool UpdateMotion(Character __instance, float dt)
    {
        // For a controlled body the game's motion update is skipped, and FixedTick with the same
        // dt moves it instead.
        if (Owning(__instance) is not {} controller) return true;

        controller.FixedTick(dt);
        return false;
    }

    static void SetControls(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (Owning(__instance) == null)
        {
            // With no controller, Commands can still steer the local player: VDrive overrides the
            // direction and VDriveRun the run flag.
            if (Commands.VDrive is {} drive && ReferenceEquals(__instance, Player.m_localPlayer))
            {
                movedir = drive;
                run = Commands.VDriveRun;
            }

            // A dodge with no movement is given a direction: forward.
            if (Commands.VDodge && ReferenceEquals(__instance, Player.m_localPlayer))
            {
                dodge = true;
                if (movedir == Vector3.zero) movedir = Vector3.forward;
            }
            return;
        }

        // Any input, read before it is cleared below, ends an emote the controlled body is
        // playing.
        if (__instance.InEmote() && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch || dodge)) StopEmote(__instance);

        // Every input is zeroed so the game's own movement, attack and block code does nothing for
        // a body the controller drives.
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }

    static bool GroundContact(Character __instance)
    {
        // The empty-set check skips the LaunchSpeed lookup; a body without a launch speed keeps
        // the game's ground check.
        if (Combat.Launched.Count == 0 || Combat.LaunchSpeed(__instance) is not {})
            return true;

        // A launched body is forced off the ground and the game's check is skipped.
        GroundContactField(__instance) = false;
        return false;
    }

    // While launched, the body's vertical speed is held at the launch speed.
    static void LaunchStep(Character __instance)
    {
        // Postfix on CustomFixedUpdate, so it overrides whatever the game set. Example: velocity
        // (3, -2, 1) with launch speed 5 becomes (3, 5, 1).
        if (Combat.Launched.Count == 0 || Combat.LaunchSpeed(__instance) is not { } speed || !__instance.TryGetComponent<Rigidbody>(out var body)) return;
        var velocity = body.linearVelocity;
        body.linearVelocity = new Vector3(velocity.x, speed, velocity.z);
    }

    // A body the controller is posing skips the game's own IK.
    static bool AnimatorIK(CharacterAnimEvent __instance)
    {
        return !Controller.Posing(AnimCharacter(__instance));
    }

    static bool RpcDamage(Character __instance, HitData hit, out float __state)
    {
        // Health before the hit goes to RpcDamaged, which reports the drop: 100 before and 82
        // after gives Damaged(18).
        __state = __instance.GetHealth();

        // When Incoming returns false the game's damage is skipped; Harmony still runs the
        // postfix, which then reports the drop in health.
        return Owning(__instance) is not {} controller || controller.Incoming(hit);
    }

    static void RpcDamaged(Character __instance, float __state) => Owning(__instance)?.Damaged(__state - __instance.GetHealth());

    /// <summary>
    /// A controlled body skips the game's stagger.
    /// </summary>
    static bool Stagger(Character __instance) => Owning(__instance) == null;

    static void BlockStart(Humanoid __instance)
    {
        // The stagger percentage is read before BlockAttack runs.
        Owning(__instance)?.BlockStarting(__instance.GetStaggerPercentage());
        if (ReferenceEquals(__instance, Player.m_localPlayer))
        {
            // QuietParry here and LoudParry in BlockEnd bracket the game's block handling for the
            // local player.
            Controller.Local?.QuietParry();
            _blocking = true;
        }
    }

    // Inside the local player's block, the push it deals back to another character (a hit with force
    // and no damage) is dropped when RemoveBlockForce is set.
    static bool Push(Character __instance, HitData hit) => !_blocking || !Settings.Enabled.Value || !Settings.RemoveBlockForce.Value || ReferenceEquals(__instance, Player.m_localPlayer) || hit.GetTotalDamage() > 0f || hit.m_pushForce <= 0f;

    static void BlockEnd(Humanoid __instance)
    {
        if (ReferenceEquals(__instance, Player.m_localPlayer))
        {
            Controller.Local?.LoudParry();
            _blocking = false;
        }
    }

    /// <summary>
    /// Each effect list created is handed to Controller.Parried.
    /// </summary>
    static void EffectCreate(EffectList __instance) => Controller.Parried(__instance);

    static void InventoryStart(InventoryGui __instance)
    {
        // When the mod is off or the inventory is hidden, any claimed Use press is dropped.
        if (!Settings.Enabled.Value || !InventoryGui.IsVisible())
        {
            _useInInventory = false;
            return;
        }

        UseInInventory(__instance);

        // The stick and B handling below apply only while a gamepad is active.
        if (!ZInput.IsGamepadActive()) return;
        if (Settings.LeftJoystickInventory.Value)
        {
            // The left stick is cleared before the inventory reads it.
            foreach (var direction in StickDirections) ZInput.ResetButtonStatus(direction);
        }
        var gui = __instance;

        // B is cleared only when none of these panels or dialogs is open.
        if (Settings.DodgeInInventory.Value &&
            !gui.m_trophiesPanel.activeSelf && !gui.m_achievementsPanel.gameObject.activeSelf &&
            !gui.m_skillsDialog.gameObject.activeSelf && !gui.m_textsDialog.gameObject.activeSelf &&
            !gui.m_splitDialog.IsActive && !gui.m_variantDialog.gameObject.activeSelf)

            // B is cleared before the inventory reads it, so with no other panel open it does not
            // close the inventory.
            ZInput.ResetButtonStatus("JoyButtonB");
    }

    // How a Use press with the inventory open becomes a hold: its release closes the inventory
    // unless the press was spent on an item.
    static void UseInInventory(InventoryGui gui)
    {
        // Only when the two-hand modifier is bound to Use.
        if (Settings.Keyboard["TwoHandModifier"].Value != "Valheim:Use")
        {
            // With any other binding for the modifier, Use in the inventory is left entirely to
            // the game.
            _useInInventory = false;
            return;
        }

        // A new press is claimed only when the counter is at least 1; it is then set back to 0 and
        // UseEquipped is cleared for this press.
        if (ZInput.GetButtonDown("Use") && ShownFrames(gui) >= 1)
        {
            ShownFrames(gui) = 0;
            _useInInventory = true;
            UseEquipped = false;
            return;
        }

        // On release, the inventory closes unless something set UseEquipped during the hold.
        if (_useInInventory && !ZInput.GetButton("Use"))
        {
            _useInInventory = false;
            if (!UseEquipped) gui.Hide();
        }
    }

    // A maximum of 0 leaves the bar with nothing to fill; the local player gets 50 instead.
    static void MaxAdrenaline(Player __instance, ref float __result)
    {
        // Example: a maximum of 0 becomes 50 for the local player; any positive maximum is kept.
        if (__result <= 0f && Settings.Enabled.Value && ReferenceEquals(__instance, Player.m_localPlayer)) __result = 50f;
    }

    public static void AdrenalineShort() => _shortAt = Time.time;

    // After AdrenalineShort, every Image in the adrenaline bar pulses red for ShortFlash seconds and
    // then gets its own colour back. The bar is kept visible meanwhile, and an empty bar shows 0.
    static void AdrenalineFlash(Hud __instance)
    {
        // Example: AdrenalineShort at 12.0 s keeps the flash active until 12.7 s.
        var active = Time.time - _shortAt < ShortFlash;
        // Nothing is done once the flash is over and all colours are back, or when the HUD has no
        // adrenaline bar.
        if (!active && BarColours.Count == 0 || __instance.m_adrenalineBarRoot == null) return;

        if (active)
        {
            __instance.m_adrenalineAnimator.SetBool("Visible", true);

            var player = Player.m_localPlayer;
            if (player != null && player.GetAdrenaline() <= 0f)
            {
                __instance.m_adrenalineText.text = "0";
                __instance.m_adrenalineBarFast.SetValue(0f);
                __instance.m_adrenalineBarSlow.SetValue(0f);
            }

            foreach (var image in __instance.m_adrenalineBarRoot.GetComponentsInChildren<Image>())
            {
                if (!BarColours.ContainsKey(image)) BarColours[image] = image.color;
                // The pulse is |sin| over two half-waves: 0 at the start, full red at 0.175 s, 0
                // at 0.35 s, full again at 0.525 s.
                var pulse = Mathf.Abs(Mathf.Sin((Time.time - _shortAt) / ShortFlash * Mathf.PI * 2f));
                var baseColour = BarColours[image];
                // The red target keeps the image's own alpha but never below 0.8, so faint parts
                // of the bar still show the flash.
                image.color = Color.Lerp(baseColour, new Color(1f, 0.1f, 0.05f, Mathf.Max(baseColour.a, 0.8f)), pulse);
            }
        }
        else
        {
            foreach (var pair in BarColours)
            {
                // Images destroyed meanwhile are skipped; clearing the map lets later frames
                // return early.
                if (pair.Key != null) pair.Key.color = pair.Value;
            }
            BarColours.Clear();
        }
    }

    // The local player's adrenaline gain with no reason set is skipped within half a second of a
    // skill blow.
    static bool AdrenalineBefore(Player __instance, float v, out float __state)
    {
        // Adrenaline before the call is passed to AdrenalineAfter to measure the change.
        __state = __instance.GetAdrenaline();
        // Example: a skill blow at 10.0 s blocks an unexplained gain at 10.3 s but lets one at
        // 10.6 s through; losses and gains with a reason always pass.
        return !(v > 0f) || CombatLog.AdrenalineReason != null || !ReferenceEquals(__instance, Player.m_localPlayer) || Time.time - Combat.LastSkillBlow >= 0.5f;
    }

    static void AdrenalineAfter(Player __instance, float __state)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;

        // The change is measured after the game ran, so a skipped gain reports 0; only changes of
        // 0.05 or more are traced, but every delta reaches CombatLog.
        var delta = __instance.GetAdrenaline() - __state;
        if (Mathf.Abs(delta) >= 0.05f) Plugin.Trace($"adrenaline: {delta:+0.0;-0.0} ({CombatLog.AdrenalineReason ?? "Valheim"}) now {__instance.GetAdrenaline():0.0}");
        CombatLog.AdrenalineChanged(delta);
    }

    static void IsBlocking(Humanoid __instance, ref bool __result)
    {
        // The controller's block state replaces the game's for a controlled body.
        if (Owning(__instance) is {} controller) __result = controller.Blocking;
    }

    static void CurrentBlocker(Humanoid __instance, ref ItemDrop.ItemData __result)
    {
        // A null blocker from the controller keeps the game's.
        if (Owning(__instance) is {} controller) __result = controller.Blocker ?? __result;
    }

    static void DodgeInvincible(Player __instance, ref bool __result)
    {
        // Invincibility during a dodge comes from the Sim, so a controller without one leaves the
        // game's answer.
        if (Owning(__instance) is {Sim: {} sim}) __result = sim.Invincible();
    }
}
