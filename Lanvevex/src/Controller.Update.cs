/*
 * Drives the player controller each frame and each physics step. On the local player, Update
 * gathers input, enters or leaves the mode and poses the body; remote copies only pose. FixedTick
 * advances the simulation in whole 1/60 s ticks through the `_acc` accumulator. It then moves the
 * rigidbody toward a point blended between the `_tickFrom` and `_tickTo` tick endpoints, which
 * later frames reuse for pose timing and camera turning. LateUpdate writes the pose, then aims the
 * camera at a lock point, recentres it or auto-rotates it. WritePose's per-frame guard lets Update
 * and LateUpdate both call it while the pose is written once per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using Lanvevex.Anim;
using Lanvevex.Sim;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    // Holds a hand's blade track on the wrist→knuckle segment, or clears it when the bones are missing.
    private void TrackFist(Combat.Blade b, string wrist, string knuckle)
    {
        // Each lookup scans the bone list by name and takes the first match.
        Transform wristBone = _retarget.Bones.Find(t => t.name == wrist);
        Transform knuckleBone = _retarget.Bones.Find(t => t.name == knuckle);
        // Clearing the blade keeps a missing bone from leaving an old segment in place.
        if (wristBone == null || knuckleBone == null) { b.Clear(); return; }
        Vector3 dir = (knuckleBone.position - wristBone.position).normalized;
        // The segment starts at the wrist's parent when there is one, and ends FIST_REACH beyond
        // the knuckle along the wrist-to-knuckle direction.
        Vector3 from = wristBone.parent != null ? wristBone.parent.position : wristBone.position;
        b.Move(from, knuckleBone.position + dir * FIST_REACH);
        b.Radius = 0f;
    }

    /// <summary>
    /// Places the blade along the attach transform's local axis, from range.x to range.y, shifted
    /// by offset, in world space. For example, axis (0,1,0) and range (0.1,1.2) give local points
    /// (0,0.1,0) and (0,1.2,0). A null attach, a zero axis or an instance that Shown rejects clears
    /// the blade.
    /// </summary>
    private void Track(Combat.Blade b, Transform attach, Vector3 axis, Vector2 range, Vector3 offset = default)
    {
        if (attach == null || axis == Vector3.zero || !Shown(b.Instance)) { b.Clear(); return; }
        b.Move(attach.TransformPoint(offset + axis * range.x), attach.TransformPoint(offset + axis * range.y));
    }

    /// <summary>
    /// The prefab's update mode is read once and cached. If the scene or prefab is not ready, it
    /// returns uncached and retries on the next call.
    /// </summary>
    private void KeepUpdateMode()
    {
        if (_animator == null) return;
        if (!_valheimUpdateMode.HasValue)
        {
            Animator prefab = ZNetScene.instance?.GetPrefab("Player")?.GetComponentInChildren<Animator>(true);
            if (prefab == null) return;
            _valheimUpdateMode = prefab.updateMode;
        }
        // The reset is logged only when the mode has actually changed, so a steady state reports
        // nothing.
        if (_animator.updateMode != _valheimUpdateMode.Value)
        {
            Plugin.Report(string.Format("player animator updates {0} (another mod's change): back to Valheim's {1}", _animator.updateMode, _valheimUpdateMode.Value));
            _animator.updateMode = _valheimUpdateMode.Value;
        }
    }

    private void Update()
    {
        KeepUpdateMode();
        // `_posedAt` is also advanced by PoseForStep, so this measures time since the last pose
        // from either path.
        float sincePosed = Time.time - _posedAt;
        _posedAt = Time.time;
        if (Remote)
        {
            // The fraction is time since the last fixed step, in ticks. For example, 0.008 s gives
            // 0.48.
            if (Active && Sim != null)
                Pose(Sim, sincePosed, (Time.time - Time.fixedTime) / (1f / 60f), _clock + (Time.time - Time.fixedTime), true);
            WritePose();
            DriveTrails();
            return;
        }
        // A non-remote controller that is not on the local player stops here.
        if (_vp != Player.m_localPlayer) return;

        Local = this;
        // This is called every frame because the cloth delegate can be reassigned between frames.
        HookBeforeCloth();
        // The regen setting is a percentage, so 50 becomes 0.5.
        if (!Settings.Enabled.Value)
            Hands.Release(_vp);
        else
            Game.m_staminaRegenRate = Settings.StaminaRegenRate.Value / 100f;

        bool want = Wanted(out Why);
        // Enter and Exit run only on a change of wanted state.
        if (want && !Active) Enter();
        else if (!want && Active) Exit();
        Bindings.MoveValheimButtons(Active);
        if (!Active)
        {
            FadeOutPose(Time.deltaTime);
            WritePose();
            return;
        }

        SyncEquipment(false);
        SkillWheel.WarmUp();
        // The leading hand is the left one only for a left two-handed grip; otherwise it is the
        // right.
        Sim.Skill = SkillFor(Sim.Grip == Grip.TwoHandLeft ? Left : Right, false);
        _combat.BoostHeld(Sim.Grip == Grip.TwoHandLeft ? Left : Right);
        if (_playerController == null) _playerController = _vp.GetComponent<PlayerController>();
        // With no TakeInput delegate or no PlayerController, input counts as not taken.
        bool takesInput = TakeInput != null && _playerController != null && TakeInput(_playerController, false);
        bool menuOpen = InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible();
        float cameraYaw = GameCamera.instance != null ? GameCamera.instance.transform.eulerAngles.y : transform.eulerAngles.y;
        // This is true when a gamepad is used with the inventory open, no menu shown and a setting
        // allowing stick or dodge input there.
        bool inventoryStick = !takesInput && ZInput.IsGamepadActive() && InventoryGui.IsVisible() && !Menu.IsVisible()
            && (Settings.LeftJoystickInventory.Value || Settings.DodgeInInventory.Value);
        bool powering = Powering();
        // Gathering is off while Powering is true; otherwise it is on when input is taken or a
        // forced stick or binding is pending.
        _bindings.Gather(!powering && (takesInput || inventoryStick || Bindings.ForcedStick.HasValue || Bindings.Forced.Count > 0), menuOpen, cameraYaw, inventoryStick, Hud.InRadial());
        LockSwitching(takesInput && !menuOpen && !Hud.InRadial());
        // Unlike the remote path, this adds `_acc`, the leftover sim time from FixedTick. For
        // example, 0.01 + 0.005 s gives 0.9 ticks.
        Pose(Sim, sincePosed, (_acc + Time.time - Time.fixedTime) / (1f / 60f), _clock + (Time.time - Time.fixedTime), true);
        WritePose();
        DriveTrails();
    }

    /// <summary>
    /// Returns false while DriveTrails is running. Otherwise it returns true only when the trail's
    /// owning controller is active.
    /// </summary>
    internal static bool TrailDrivenHere(MeleeWeaponTrail trail)
    {
        if (_drivingTrails) return false;
        Controller owner = TrailOwner(trail);
        return owner != null && owner.Active;
    }

    private static Controller TrailOwner(MeleeWeaponTrail trail)
    {
        if (!TrailOwners.TryGetValue(trail, out Controller owner))
        {
            // Past 256 entries, keys for destroyed trails (which Unity compares equal to null) are
            // pruned before adding.
            if (TrailOwners.Count > 256)
            {
                foreach (MeleeWeaponTrail gone in TrailOwners.Keys.Where(k => k == null).ToList())
                    TrailOwners.Remove(gone);
            }
            // The owner is found once by searching parents. A null result is cached too, so
            // unowned trails are not searched again.
            owner = trail != null ? trail.GetComponentInParent<Controller>() : null;
            TrailOwners[trail] = owner;
        }
        return owner;
    }

    /// <summary>
    /// Collects this controller's trails first, then advances each by the frame's deltaTime.
    /// </summary>
    private void DriveTrails()
    {
        if (!Active || Time.deltaTime <= 0f) return;
        Combat.FollowAddedTrails();
        TrailScratch.Clear();
        foreach (IMonoUpdater updater in MeleeWeaponTrail.Instances)
        {
            if (updater is MeleeWeaponTrail trail && trail != null && TrailOwner(trail) == this)
                TrailScratch.Add(trail);
        }
        // The flag makes TrailDrivenHere return false during these calls. The finally block resets
        // it even if a trail throws.
        _drivingTrails = true;
        try
        {
            foreach (MeleeWeaponTrail trail in TrailScratch)
                trail.CustomFixedUpdate(Time.deltaTime);
        }
        finally
        {
            _drivingTrails = false;
        }
    }

    private void WritePose()
    {
        // Update and LateUpdate both call this, and the frame check means only the first call
        // writes.
        if (_posedFrame == Time.frameCount) return;
        _posedFrame = Time.frameCount;
        _pose?.Write();
    }

    internal static void BeforePhysicsStep()
    {
        foreach (Controller controller in All)
        {
            // Each controller's failure is reported on its own, so one exception does not stop the
            // rest.
            try
            {
                controller.PoseForStep();
            }
            catch (Exception ex)
            {
                Plugin.Report("pose for a physics step failed: " + ex);
            }
        }
    }

    private void PoseForStep()
    {
        // The first step in a frame only records the frame and returns, because Update has already
        // posed for it. Further steps in the same frame pose again.
        if (_stepFrame != Time.frameCount)
        {
            _stepFrame = Time.frameCount;
            return;
        }
        // Extra steps pose only during an Act state or an air attack.
        if (!Active || Sim == null || Sim.State != StateKind.Act && !Sim.AirAttackState.HasValue) return;
        float dt = Time.fixedDeltaTime;
        // Poses one fixed step ahead and writes directly, because WritePose's per-frame guard
        // would skip it.
        Pose(Sim, Time.time - _posedAt, (_acc + dt) / (1f / 60f), _clock + dt, false);
        _posedAt = Time.time;
        _pose?.Write();
    }

    private static void HookBeforeCloth()
    {
        if (_clothFailed) return;
        try
        {
            MagicaManager.UpdateMethod cloth = MagicaManager.beforeLateUpdateDelegate;
            // The same delegate instance as last time means nothing has been re-registered since.
            if (cloth != null && ReferenceEquals(cloth, _hooked)) return;
            Delegate[] invocations = cloth?.GetInvocationList();

            // Lead with the mod's own entry, then whatever is registered. Removing first keeps
            // the hook single however many times it is re-registered.
            if (invocations is null || invocations.Length == 0 || !invocations[0].Equals(BeforeCloth))
            {
                var rest = (MagicaManager.UpdateMethod)Delegate.Remove(cloth, BeforeCloth);
                MagicaManager.beforeLateUpdateDelegate = (MagicaManager.UpdateMethod)Delegate.Combine(BeforeCloth, rest);
            }
            // The resulting delegate is recorded so the next call can return early.
            _hooked = MagicaManager.beforeLateUpdateDelegate;
        }
        catch (Exception ex)
        {
            Plugin.Report("cloth hook failed: " + ex.Message);
            // After one failure, no further hook attempts are made.
            _clothFailed = true;
        }
    }

    private void LateUpdate()
    {
        WritePose();
        _fx?.LateUpdate();
        if (Active && Commands.Tracing)
        {
            // These debug values are computed only while tracing.
            ChestPitch = MeasureChest();
            Transform head = _retarget?.Hips != null ? FindDeep(_retarget.Hips, "Head") : null;
            // Head yaw is its signed angle to body forward about body up. Pitch is approximated as
            // forward.y scaled by Rad2Deg.
            HeadDebug = head != null
                ? string.Format("{0:0},{1:0}", Vector3.SignedAngle(transform.forward, Vector3.ProjectOnPlane(head.forward, transform.up), transform.up), head.forward.y * Mathf.Rad2Deg)
                : "";
            Transform leftHand = _retarget?.Hips != null ? FindDeep(_retarget.Hips, "LeftHand") : null;
            Vector3 left = leftHand != null ? transform.InverseTransformPoint(leftHand.position) : Vector3.zero;
            Transform rightHand = _retarget?.Hips != null ? FindDeep(_retarget.Hips, "RightHand") : null;
            Vector3 right = rightHand != null ? transform.InverseTransformPoint(rightHand.position) : Vector3.zero;
            int bone = Clips.Bone("R_Hand");
            // The right hand's position in the chooser's shown pose, or zero when the bone index
            // is unknown.
            Vector3 er = bone >= 0 ? _chooser.Shown.Pos[bone] : Vector3.zero;
            HandDebug = string.Format("rhand {0:0.00},{1:0.00},{2:0.00} er {3:0.00},{4:0.00},{5:0.00} lhand {6:0.000},{7:0.000},{8:0.000} grip {9:0.00} raw {10:0.00} erOff {11:0.000} armOut {12:0.000}",
                right.x, right.y, right.z, er.x, er.y, er.z, left.x, left.y, left.z, _grip, _gripRaw, _retarget?.GripErOff, _armOut);
        }
        // This runs whenever enabled, even when the mode is not active.
        if (Settings.Enabled.Value) CrossSheathed();
        if (!Active) return;

        Vector3? lockPoint = LockPoint();
        // In the radial menu without a lock, mouse look is zeroed.
        if (!lockPoint.HasValue && Hud.InRadial()) _vp.SetMouseLook(Vector2.zero);
        if (lockPoint.HasValue)
        {
            Vector3 look = lockPoint.Value - _vp.GetEyePoint();
            // Upward aim is clamped to level, then lowered by 0.075 times the distance. A level
            // target 10 m away gives y of -0.75.
            look.y = Mathf.Min(look.y, 0f) - 0.25f * look.magnitude * 0.3f;
            // This is exponential smoothing. At 60 fps the step is 1 - exp(-0.2), about 0.18 of
            // the remaining turn.
            _vp.SetLookDir(Vector3.Slerp(_vp.GetLookDir(), look.normalized, 1f - Mathf.Exp(-12f * Time.deltaTime)), 0f);
            return;
        }
        if (TakeRecenter())
        {
            _vp.SetLookDir(transform.forward, 0.2f);
            return;
        }
        AutoRotateCamera();
    }

    /// <summary>
    /// Turns the camera toward the walking direction on gamepad after the right stick has been
    /// idle.
    /// </summary>
    private void AutoRotateCamera()
    {
        if (!Settings.CameraAutoRotation.Value || !ZInput.IsGamepadActive() && !Commands.AsGamepad || Hud.InRadial() || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
        // Right-stick x above 0.1 resets the idle timer.
        _autoRotateIdle = Mathf.Abs(ZInput.GetJoyRightStickX()) > 0.1f ? 0f : _autoRotateIdle + Time.deltaTime;
        // Velocity is taken from the last tick's endpoints over 1/60 s, ignoring height.
        Vector3 velocity = (_tickTo - _tickFrom) / (1f / 60f);
        velocity.y = 0f;
        float speed = velocity.magnitude;
        if (_autoRotateIdle < AutoRotateHold || speed < 0.5f) return;
        Vector3 look = _vp.GetLookDir();
        look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) return;
        float angle = Vector3.SignedAngle(look, velocity, Vector3.up);
        // The sine makes turning fastest when the camera is perpendicular to travel and zero when
        // aligned or opposite. It is scaled by speed as a fraction of run speed, capped at 1.
        float rate = AutoRotateRate * Mathf.Sin(angle * Mathf.Deg2Rad) * Mathf.Clamp01(speed / ErData.RUN_SPEED);
        _vp.SetMouseLook(new Vector2(rate * Time.deltaTime, 0f));
    }

    /// <summary>
    /// Smooths the displayed height between ticks and stores it in `_groundY`.
    /// </summary>
    private float GroundY(Vector3 to, Vector3 from)
    {
        float y = to.y;
        float rise = y - _groundY;
        float travel = new Vector2(to.x - from.x, to.z - from.z).magnitude;
        // Snaps without smoothing when airborne, swimming, hanging or rising more than 0.12 + 1.2
        // × horizontal travel. For example, 0.1 m of travel allows 0.22 m.
        if (Sim.Airborne() || Sim.State == StateKind.Swim || Sim.State == StateKind.Hang || Mathf.Abs(rise) > 0.12f + 1.2f * travel)
        {
            _groundRate = 0f;
            return _groundY = y;
        }
        // Each tick the rate moves about 15% toward the new rise rate, and the position about 18%
        // toward y.
        _groundRate += (rise / (1f / 60f) - _groundRate) * (1f - Mathf.Exp(-0.16666667f));
        float next = _groundY + _groundRate * (1f / 60f);
        next += (y - next) * (1f - Mathf.Exp(-0.20000002f));
        // Slopes with normal y from 0.9 down to 0.7 raise the floor up to 0.03 m; normal y 0.8
        // gives 0.015. The result stays within [y+floor, y+0.12].
        float floor = _level != null ? 0.03f * Mathf.InverseLerp(0.9f, 0.7f, _level.GroundNormal.y) : 0f;
        return _groundY = Mathf.Clamp(next, y + floor, y + 0.12f);
    }

    internal PhysicsLevel Level => _level;
    internal float HipsY => _bodyY;
    internal float DrawnHipsY => _retarget?.Hips != null ? _retarget.Hips.position.y : 0f;
    internal float AimShown => _chooser?.AimShown ?? 0f;
    internal string ShownClip => _chooser?.Clip;
    internal float PoseWeight => _weight;
    internal string FeetDebug => _retarget != null
        ? string.Format("sink {0:0.000} feet {1:0.000} {2:0.000}", _retarget.LastSink, _retarget.FootLift[0], _retarget.FootLift[1])
        : "";

    /// <summary>
    /// After a push above 0.005, the three left-arm bones ease for 0.12 s from the last shown
    /// rotation toward the new one, at rate 1 - exp(-25 dt). The first call only stores the
    /// rotations.
    /// </summary>
    private void SteadyLeftArm(float pushed, float dt)
    {
        int[] arm = _retarget.ArmBones(1);
        if (arm == null || arm.Any(i => i < 0)) return;
        _leftArmEase = pushed > 0.005f ? 0.12f : Mathf.Max(_leftArmEase - dt, 0f);
        if (_leftArmEase > 0f && _leftArmHeld && dt > 0f)
        {
            float follow = 1f - Mathf.Exp(-25f * dt);
            for (int i = 0; i < 3; i++)
                _local[arm[i]] = Quaternion.Slerp(_leftArmShown[i], _local[arm[i]], follow);
        }
        for (int i = 0; i < 3; i++)
            _leftArmShown[i] = _local[arm[i]];
        _leftArmHeld = true;
    }

    /// <summary>
    /// GetComponentsInChildren includes t itself, and the first name match is returned.
    /// </summary>
    private static Transform FindDeep(Transform t, string name)
    {
        foreach (Transform child in t.GetComponentsInChildren<Transform>())
        {
            if (child.name == name) return child;
        }
        return null;
    }

    /// <summary>
    /// Returns the chest's pitch in the body's frame. An up vector of (0,0.866,-0.5) gives 30°,
    /// with positive meaning tilted back.
    /// </summary>
    private float MeasureChest()
    {
        Transform chest = _retarget?.Hips != null ? _retarget.Hips.Find("Spine/Spine1/Spine2") : null;
        if (chest == null) return 0f;
        Vector3 up = transform.InverseTransformDirection(chest.up);
        return Mathf.Atan2(-up.z, up.y) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Advances the timers, reconciles the rigidbody with the simulation, then runs whole ticks.
    /// </summary>
    public void FixedTick(float dt)
    {
        _clock += dt;
        RootMotion(_vp) = Vector3.zero;
        LastGroundTouch(_vp) += dt;
        JumpTimer(_vp) += dt;
        if (!_vp.IsOnGround())
            MaxAirAltitude(_vp) = Mathf.Max(MaxAirAltitude(_vp), _body.position.y);
        Running(_vp) = false;
        _body.useGravity = false;
        _steps?.Silence();

        Vector3 miss = _body.position - _expected;
        LastMiss = miss;
        // A miss over 2 m is treated as a teleport, and the simulation restarts at the body's
        // position.
        if (miss.magnitude > 2f)
        {
            Sim.Pos = Space.ToSim(_body.position);
            _tickFrom = _tickTo = _expected = _body.position;
            _groundY = _body.position.y;
        }
        else
        {
            // Vertical misses up to 0.3 m are ignored. A shift is applied if the horizontal miss
            // exceeds 0.01 m or a vertical miss remains.
            if (Mathf.Abs(miss.y) <= 0.3f) miss.y = 0f;
            if (new Vector2(miss.x, miss.z).magnitude > 0.01f || miss.y != 0f)
            {
                // The shift is the difference of two converted points, so Space.ToSim's mapping
                // applies to it.
                Vec3 shift = Space.ToSim(_expected + miss) - Space.ToSim(_expected);
                Sim.Pos.X += shift.X;
                Sim.Pos.Z += shift.Z;
                Sim.Pos.Y += shift.Y;
                _tickFrom += miss;
                _tickTo += miss;
                _groundY += miss.y;
            }
        }

        Vector3 push = PushForce(_vp);
        if (push != Vector3.zero && Sim.State != StateKind.Hang)
            _level.Slide(ref Sim.Pos, Space.ToSim(push.normalized * (20f * dt)));
        if (!Sim.Airborne() && Sim.State != StateKind.Swim)
        {
            Rigidbody ground = _level.GroundBody;
            // The ground's point velocity is refreshed only while grounded and not swimming.
            // Otherwise the last value keeps being applied.
            _carry = ground != null ? ground.GetPointVelocity(_body.position) : Vector3.zero;
            _carry.y = 0f;
        }
        Sim.Pos.X -= _carry.x * dt;
        Sim.Pos.Z += _carry.z * dt;

        _acc += dt;
        // Runs whole ticks and keeps the remainder. For example, _acc 0.01 plus dt 0.02 gives one
        // tick with 0.0133 left.
        while (_acc >= 1f / 60f)
        {
            _acc -= 1f / 60f;
            _tickFrom = Space.ToUnity(Sim.Pos);
            _tickFrom.y = _groundY;
            _yawFrom = Space.YawToUnityDeg(Sim.Yaw);
            Tick(_bindings.Take());
            _tickTo = Space.ToUnity(Sim.Pos);
            _tickTo.y = GroundY(_tickTo, _tickFrom);
            _yawTo = Space.YawToUnityDeg(Sim.Yaw);
        }
        GroundContact();

        var sim = Sim;
        // The leftover fraction blends between the tick endpoints. Velocity is set so the body
        // reaches that point in dt.
        float blend = Mathf.Clamp01(_acc / (1f / 60f));
        Vector3 target = Vector3.Lerp(_tickFrom, _tickTo, blend);
        _body.linearVelocity = (target - _body.position) / dt;
        // Stored so the next FixedTick can measure how far physics moved the body away from it.
        _expected = target;
        _body.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(_yawFrom, _yawTo, blend), 0f);

        HandVisuals(sim);
        SkillWind(sim);
        Fx.Bind(_retarget?.Bones, _retarget?.RightAttach, _retarget?.LeftAttach, _retarget?.Hips, PhantomPose);
        Fx.Target = LockTarget;
        Fx.Coat = _combat.Coat;
        Fx.CoatItem = _combat.CoatItem;
        Fx.Update(sim, _rightBlade, _leftBlade, true,
            (hit, stagger) => _combat.ShotStrike(_vp, Sim, AttackItem(Sim.Act.Id, -1), hit, stagger),
            _combat.Boosting, _vp.GetLookDir());
        SkillHud();
        Publish(true);
        DrawHitboxes();
        if (_chooser != null && _chooser.Shown != null)
        {
            Vector3 velocity = (_tickTo - _tickFrom) / (1f / 60f);
            // Footsteps get the horizontal speed of the last tick.
            _steps?.Feet(sim, _chooser.Shown, new Vector2(velocity.x, velocity.z).magnitude);
        }
    }

    private void GroundContact()
    {
        // Contact fields are written only when grounded on a collider, and keep their old values
        // otherwise. Sliding and WallRunning are set every call.
        bool grounded = !Sim.Airborne() && Sim.State != StateKind.Swim && Sim.State != StateKind.Hang;
        if (grounded && _level.GroundCollider != null)
        {
            HasGroundContact(_vp) = true;
            ContactNormal(_vp) = _level.GroundNormal;
            ContactPoint(_vp) = _level.GroundPoint;
            LowestContact(_vp) = _level.GroundCollider;
        }
        Sliding(_vp) = grounded && _level.Slippage > 0.5f;
        WallRunning(_vp) = grounded && Sim.Sprinting && _level.OnSteep;
    }

    private void DrawHitboxes()
    {
        // Begin and End bracket every call, even with debugging off.
        Hitboxes.Begin();
        if (Settings.HitboxDebug.Value && Active)
        {
            Color color = _combat.Live ? Hitboxes.Live : Hitboxes.Idle;
            foreach (Combat.Blade blade in new[] { _rightBlade, _leftBlade })
            {
                if (blade.Valid)
                    Hitboxes.Capsule(blade.A, blade.B, Mathf.Max(blade.Radius, _combat.Live ? _combat.Radius : 0.05f), color);
            }
            if (_combat.Live)
            {
                foreach ((Vector3 from, Vector3 to) in _combat.ErCapsules)
                    Hitboxes.Capsule(from, to, _combat.Radius, Hitboxes.ErBlade);
            }
            (Vector3 center, float radius, float at) aoe = _combat.AoeShown;
            // The area effect is drawn for 0.5 s after it is recorded, as a flat capsule.
            if (Time.time - aoe.at < 0.5f)
                Hitboxes.Capsule(aoe.center - Vector3.up * 0.01f, aoe.center + Vector3.up * 0.01f, aoe.radius, Hitboxes.Live);
        }
        // Invincibility draws a whole-body capsule. Otherwise, when LegsClear holds, a capsule is
        // drawn from ankle height up to the hips.
        if (Settings.IframeDebug.Value && Active && Sim.Invincible())
        {
            Hitboxes.Capsule(transform.position + Vector3.up * 0.35f, transform.position + Vector3.up * 1.55f, 0.35f, Hitboxes.Iframes);
        }
        else if (Settings.IframeDebug.Value && Active && LegsClear())
        {
            if (_retarget?.Hips != null)
                Hitboxes.Capsule(transform.position + Vector3.up * 0.15f, _retarget.Hips.position, 0.25f, Hitboxes.Iframes);
        }
        Hitboxes.End();
    }
}
