using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Lanvevex.Sim;
using Input = Lanvevex.Sim.Input;
using SimPlayer = Lanvevex.Sim.Player;

namespace Lanvevex {
  /// Drives each player character: feeds input into the pure state machine and applies the results
  /// back to Valheim.
  public partial class Controller : MonoBehaviour {
    void Tick(Input inp) {
      // Input clears any emote: a move, a wish, a roll, or an attack, blocked or not.
      var wish = default(Vec3);
      if (inp.Wish(out wish) || inp.Dodge.Pressed || inp.Jump.Pressed || inp.Light.Pressed ||
          inp.Heavy.Pressed || inp.Guard.Pressed || inp.Skill.Pressed || inp.Crouch) {
        if (_vp.InEmote()) StopEmote(_vp);
      }
      Exhaustion();

      // Stamina is scaled onto the sim's scale; running dry flashes Valheim's bar when a jump
      // or a roll is asked for.
      float scale = ErData.MAX_STAMINA / Mathf.Max(_vp.GetMaxStamina(), 1f);
      // This maps Valheim's stamina onto the sim's range. A Valheim maximum of 200 with 50 left
      // gives a quarter of ErData.MAX_STAMINA. The Max of 1 keeps a zero maximum from dividing by
      // zero.
      Sim.Stamina = _vp.GetStamina() * scale;
      if (Sim.Stamina <= 0f &&
          (inp.Jump.Pressed || inp.Dodge.Held || inp.Dodge.Released))
        Hud.instance?.StaminaBarEmptyFlash();
      Sim.Hp = ErData.MAX_HP;
      _level.CastFrom = Space.ToUnity(Sim.Pos).y + 1.2f;
      TrackBlades();
      Locking(inp);
      FinishSwap();

      // The weapons and grip are only chosen anew while nothing is being swapped, no skill runs
      // from the off-hand, and the hands are the ones seen last tick.
      bool newStance = !_swapping && !Sim.SwapState.HasValue && !_skillFromLeft &&
        ReferenceEquals(Right, _lastRight) && ReferenceEquals(Left, _lastLeft);
      if (newStance) {
        _chosenRight = Right;
        _chosenLeft = Left;
        _chosenGrip = Sim.Grip;
      }

      // A pair is never taken two-handed, and a shield is never taken in both hands.
      if (Hands.IsPair(Right)) inp.TwoHandRight = inp.TwoHandLeft = false;
      if (_leftShield) inp.TwoHandLeft = false;

      Sim.EmptyHandGuards = Settings.EmptyHandGuard.Value;
      Sim.BetterJumping = Settings.BetterJumping.Value;
      Sim.ShortRunLandings = true;
      Sim.InstantSprint = Settings.SeparateSprint.Value;
      Sim.PairedOnLight = Hands.IsPair(Right) && Right.m_shared.m_skillType != Skills.SkillType.Unarmed;
      Sim.PairsLeft = Weapon("Main-gauche");
      Sim.PairsRight = Weapon("Rapier");
      Sim.PairByType = true;
      // The list is filled only while empty, so the names are added once and not again every tick.
      if (Sim.HeavyFollowUps.Count == 0)
        foreach (var f in new[] { "Flaming Strike", "Flame Skewer", "Raging Beast", "Dynastic Sickleplay",
            "Blinkbolt: Twinaxe", "Blinkbolt: Long-hafted Axe" })
          Sim.HeavyFollowUps.Add(ErData.SkillIndex(f));
      Sim.HeavyDebounce = 1f;
      Sim.DodgeIframes = Settings.ValheimIframes.Value ? 13.2f : 0f;
      Sim.DodgeRecovery = Settings.ValheimIframes.Value ? ValheimDodgeGap : 0f;

      // A pick keeps you where you work; it does not also roll off at speed.
      if (Picking) {
        inp.Walk = true;
        inp.Dodge = default(Button);
      }

      // Tilting the stick ends feeding, and an encumbered or immobilised character can't jump or roll.
      if (inp.Tilt() >= 0.1f) _feedStart = -100f;
      if (_vp.IsEncumbered() || StatusSpeed() <= 0f) {
        inp.Jump = default(Button);
        inp.Dodge = default(Button);
      }

      AirAndSkills(inp);

      Character target = LockTarget != null ? LockTarget : AutoTarget(inp);
      Vec3? toward = target != null ? Space.ToSim(target.transform.position) : ThrowFacing() ?? GuardFacing(inp);
      Sim.AimPitch = FreeAim(target);
      bool wasActing = Sim.State == StateKind.Act;
      ActionId actBefore = Sim.Act.Id;
      float fBefore = Sim.Act.F;
      bool wasGliding = Sim.AirAttackState.HasValue;
      _wasAirF = Sim.AirAttackState.HasValue ? Sim.AirAttackState.Value.F : -1f;
      _level.NoSlide = Sim.Sprinting;
      // This is the position before the step, which Ice compares against to find what the step
      // moved.
      Vec3 before = Sim.Pos;
      Ghost();
      RaptorAir(inp.Light.Pressed || inp.Heavy.Pressed);

      // A skill of the off-hand weapon is used with the left hand.
      if (inp.Skill.Pressed && OffHandSkill()) {
        Sim.Grip = Grip.TwoHandLeft;
        Sim.Skill = SkillFor(Left, false);
        _skillFromLeft = true;
        _quietSheathUntil = Time.time + 0.3f;
      }
      // The hand steps down only if the skill actually ran off the off-hand. A reading the sim
      // discarded -- say it finished and handed the controller to a light the player had already
      // held -- leaves the grip where they put it.
      Sim.Step(inp, _level, toward, InCombat());
      if (_skillFromLeft && (Sim.State != StateKind.Act || !SimPlayer.IsSkill(Sim.Act.Id)) &&
          Sim.Buffer != Req.Skill) {
        _skillFromLeft = false;
        if (Sim.Grip == Grip.TwoHandLeft && !Sim.SwapState.HasValue) {
          Sim.Grip = Grip.OneHand;
          _quietSheathUntil = Time.time + 0.3f;
        }
      }

      // RaptorAir lifted us for the step; this puts us back down.
      if (!wasGliding && Sim.AirAttackState is AirAttack air && air.Resumed)
        Log.Add($"jump attack: off an edge at frame {air.F:0}, back in the air");
      Ice(before);
      RaptorAir(false);

      // Combat aims at the locked target's centre, if there is one.
      Combat.AimAt = LockTarget != null ? LockTarget.GetCenterPoint() : (Vector3?)null;
      _combat.AfterTick(_vp, Sim, _rightBlade, _leftBlade, Log);
      FlushSwingLog();
      var sound = _steps?.AfterTick(Sim) ?? Steps.Started.None;
      GuardCounterSound(0f);
      switch (sound) {
        case Steps.Started.Jump:
          JumpStamina();
          LastGroundTouch(_vp) = 1f;
          JumpTimer(_vp) = 0f;
          break;
        case Steps.Started.Dodge:
          // When the reflected cost is missing or not a float, Valheim's plain dodge usage is
          // charged.
          Use("dodge", DodgeStamina?.Invoke(_vp, null) as float? ?? _vp.m_dodgeStaminaUsage);
          _vp.RaiseSkill(Skills.SkillType.Dodge, 0.1f);
          break;
      }
      // This charges one tick's drain at 60 Hz.
      if (Sim.Sprinting && Sim.State == StateKind.Ground) RunStamina(1f / 60f);
      // The previous frame is passed only while the same attack carries on and its frame has not
      // gone back. Otherwise -1 charges every hit up to the current frame as a new attack.
      ChargeAttacks(wasActing && actBefore.Equals(Sim.Act.Id) && Sim.Act.F >= fBefore ? fBefore : -1f, wasGliding);
      PauseRegen();
      Sneak(1f / 60f);
      NoiseFor(Sim);
    }

    /// Regeneration pauses while the sim isn't regenerating or a guard, skill or jump is
    /// buffered -- but not in a jump strike without hits. A held stance regenerates on its own.
    void PauseRegen() {
      bool buffered = Sim.Buffer == Req.Left || Sim.Buffer == Req.Skill ||
        Sim.Buffer == Req.Jump;
      bool hitlessLanding = Sim.State == StateKind.Act && SimPlayer.IsJumpLanding(Sim.Act.Id.Kind) &&
        Sim.Act.Id.Def().Hits.Length == 0;
      if ((!Sim.Regenerating || buffered) && !hitlessLanding) {
        // The timer is only ever raised here, never lowered.
        RegenTimer(_vp) = Mathf.Max(RegenTimer(_vp), 0.05f);
        if (!buffered && Holding()) StanceRegen();
      }
    }

    bool Holding() =>
      Sim.State == StateKind.Act && Sim.Act.Id.Skill >= 0 && (
        Sim.Act.Id.Kind == AttackKind.SkillStance || Sim.Act.Id.Kind == AttackKind.SkillLoop ||
        Sim.Act.Id.Kind == AttackKind.SkillLoopWeak) && Sim.Act.Id.Def().Hits.Length == 0;

    /// While a stance is held, stamina regenerates at 80% of Valheim's own rate.
    void StanceRegen() {
      float max = _vp.GetMaxStamina(), cur = _vp.GetStamina();
      if (cur >= max || _vp.IsEncumbered()) return;
      // Regeneration grows as stamina empties. With a regen of 6, a multiplier of 1 and half
      // stamina, (6 + 0.5 * 6) * 0.8 = 7.2 per second, and one tick adds 1/60 of that.
      float gain = (_vp.m_staminaRegen + (1f - cur / max) * _vp.m_staminaRegen * _vp.m_staminaRegenTimeMultiplier) * 0.8f;
      float statusFactor = 1f;
      // The factor starts at 1, so what comes back is the status effects' multiplier alone.
      _vp.GetSEMan().ModifyStaminaRegen(ref statusFactor);
      _vp.AddStamina(gain * statusFactor * (1f / 60f) * Game.m_staminaRegenRate);
    }

    void UseAttack(string what, float stamina) {
      // This is what would be left once the cost is applied at Valheim's rate. Zero or less starts
      // exhaustion.
      float before = _vp.GetStamina() - stamina * Game.m_staminaRate;
      Use(what, stamina);
      RegenTimer(_vp) = 0f;
      if (Settings.NegativeStamina.Value && before <= 0f) { _exhausted = true; Log.Add("stamina: out"); }
    }
    /// Once an attack runs stamina out, stamina stays empty until no attack is running.
    void Exhaustion() {
      if (!_exhausted) return;
      // && binds tighter than ||, so either a running attack action or any air attack keeps the
      // bar empty.
      if (Sim.State == StateKind.Act && Sim.Act.Id.IsAttack || Sim.AirAttackState.HasValue) {
        StaminaField(_vp) = 0f; Hud.instance?.StaminaBarEmptyFlash(); return;
      }
      _exhausted = false;
      Log.Add("stamina: recovered");
    }

    void AirAndSkills(Input inp) {
      // The probe velocity is far below any real fall. If a status effect lifts it above -999,
      // that cap becomes the fall-speed limit. Otherwise it is 0.
      var g = new Vector3(0f, -1000f, 0f);
      _vp.GetSEMan().ModifyWalkVelocity(ref g);
      bool slowFall = g.y > -999f;
      Sim.MaxFallSpeed = slowFall ? -g.y : 0f;
      bool dash = inp.Dodge.Held && Sim.DodgeHold >= 10f;
      Sim.AirSpeed = slowFall ? (dash ? ErData.SPRINT_SPEED : ErData.RUN_SPEED) : ErData.RUN_SPEED;
      Sim.AirAccel = slowFall ? 12f : 2.5f;

      // Status effects, deep snow and encumbrance scale the movement speeds.
      float slow = StatusSpeed() * (1f - DeepSnow());
      if (_vp.IsEncumbered()) {
        // When encumbered without stamina the character is held still. With stamina it moves at
        // Valheim's crouch speed.
        slow *= _vp.HaveStamina() ? _vp.m_crouchSpeed / ErData.RUN_SPEED : 0f;
        if (Sim.State == StateKind.Ground && Sim.Speed > 0.1f)
          _vp.UseStamina(_vp.m_encumberedStaminaDrain * (1f / 60f));
      }
      Sim.SprintScale = SprintScale() * slow;
      // Gear scales the run, but never below its floor; wading slows both.
      Sim.MoveScale = Mathf.Max(1f + GearMovement(), 0.1f) * slow;
      // Wading is given the actual speed, so the sprint loses more than the run.
      Sim.SprintScale *= Wading(ErData.SPRINT_SPEED * Sim.SprintScale);
      Sim.MoveScale *= Wading(ErData.RUN_SPEED * Sim.MoveScale);

      // The jump height follows from Valheim's launch speed and gravity.
      var jump = new Vector3(0f, _vp.m_jumpForce * (1f + _vp.GetSkillFactor(Skills.SkillType.Jump) * 0.4f), 0f);
      _vp.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
      // This is h = v² / 2g. A launch of 8 under a gravity of 20 gives 64 / 40 = 1.6. The Max
      // keeps zero gravity from dividing by zero.
      Sim.JumpHeight = jump.y * jump.y / (2f * Mathf.Max(-Physics.gravity.y, 0.1f));
    }

    /// How far below the liquid surface the character stands.
    float LiquidDepth() => Mathf.Max(0f, _vp.GetLiquidLevel() - transform.position.y);

    /// <summary>
    /// Entering the water needs more depth than staying in it, so the state does not flicker at the
    /// swim depth.
    /// </summary>
    bool Swimming() =>
      Active ? LiquidDepth() > _vp.m_swimDepth + SWIM_IN
        : _vp.IsSwimming() && (!_vp.IsOnGround() || LiquidDepth() > _vp.m_swimDepth - SWIM_OUT);

    /// The share of a speed kept while wading: the deeper the liquid against a third of the
    /// collider's height, and the faster the movement, the more it slows. Tar leaves it alone.
    float Wading(float speed) {
      float depth = LiquidDepth();
      if (depth <= 0f || _vp.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectTared)) return 1f;
      float immersion = Mathf.Clamp01(depth / (_vp.GetCollider().height / 3f));
      // Depth beyond a third of the collider height counts as full immersion. A collider 1.8 tall
      // is fully immersed at 0.6.
      return Mathf.Max(1f - speed * immersion * (_vp.InWater() ? 0.05f : 0.1f), 0.1f);
    }

    /// The share of speed deep snow takes, by Valheim's own deep-snow rule. Like Valheim, it also
    /// leaves snow trails and clears snow off nearby pieces.
    float DeepSnow() {
      var pos = transform.position;
      float slowed = 0f;
      var heightmap = LastHeightmap(_vp);
      if (LastBiome(_vp) == Heightmap.Biome.DeepNorth && _vp.m_deepSnowSlowMax != 0f && heightmap != null) {
        // The cultivation mask times the max height gives the snow depth at this point.
        float deepness = heightmap.GetCultivationMask(pos) * _vp.m_deepSnowSlowMaxHeight;
        if (deepness > _vp.m_deepSnowSlowStartHeight) {
          if (_vp.m_deepSnowWalkObj != null && Vector3.Distance(LastDeepSnowWalkPos(_vp), pos) > _vp.m_deepSnowWalkObjDist) {
            if (_vp.IsOnHeightmap())
              Instantiate(_vp.m_deepSnowWalkObj, pos, transform.rotation);
            LastDeepSnowWalkPos(_vp) = pos;
          }
          float surface = LastGroundHeight(_vp).y + deepness;
          if (pos.y < surface)
            slowed = (surface - pos.y - _vp.m_deepSnowSlowStartHeight) /
              (_vp.m_deepSnowSlowMaxHeight - _vp.m_deepSnowSlowStartHeight) * _vp.m_deepSnowSlowMax;
        }
      }
      if (LastBiome(_vp) == Heightmap.Biome.DeepNorth &&
          Vector3.Distance(LastSnowPieceRemove(_vp), pos) > _vp.m_snowWalkPieceDist) {
        LastSnowPieceRemove(_vp) = pos;
        // The shared buffer is reused, and found never exceeds its length.
        int found = Physics.OverlapSphereNonAlloc(pos, _vp.m_snowWalkPieceRadius, SnowPieces, SnowPieceMask);
        for (int i = 0; i < found; i++) {
          var piece = SnowPieces[i].GetComponentInParent<WearNTear>();
          if (piece != null && piece.m_snowBuildup > _vp.m_snowWalkPieceMin) {
            piece.ChangeSnow(-_vp.m_snowWalkPieceRemove);
            _vp.m_snowWalkPiecelEffect.Create(SnowPieces[i].transform.position, SnowPieces[i].transform.rotation);
          }
        }
      }
      return Mathf.Clamp01(slowed);
    }

    /// On slippery ground, Valheim's slippery or skating control and braking carry a velocity
    /// that lags behind the one the step moved; the difference slides the character.
    void Ice(Vec3 before) {
      var moved = Space.ToUnity(Sim.Pos) - Space.ToUnity(before);
      // This is the horizontal velocity the step produced, per second.
      var credited = new Vector3(moved.x, 0f, moved.z) / (1f / 60f);
      var ground = _level.GroundCollider;
      if (Sim.Airborne() || Sim.AirAttackState.HasValue ||
          ground == null || ground.material == null || ground.material.dynamicFriction > 0f ||
          IceShoes(_vp) || (SlipperyMask & (1 << ground.gameObject.layer)) == 0) {
        // Off slippery ground the carried velocity follows the step exactly, so nothing slides on
        // the first icy tick.
        _iceVel = credited;
        return;
      }
      // Valheim's control and braking factors are per 50 Hz step; this tick is 1/60 s.
      float tick = 50f / 60f, dt = 1f / 60f;
      bool skating = Skating(_vp);
      float control = skating
        ? (Sim.Sprinting ? _vp.m_skatingControlRun : _vp.m_skatingControl)
        : (Sim.Sprinting ? _vp.m_slipperyControlRun : _vp.m_slipperyControl);
      // Under 0.1 m/s counts as stopped, and then braking decays the carried velocity instead.
      if (credited.sqrMagnitude > 0.01f)
        _iceVel = Vector3.Lerp(_iceVel, credited, 1f - Mathf.Pow(1f - control, tick));
      else
        _iceVel *= Mathf.Pow(skating ? _vp.m_skatingBreaking : _vp.m_slipperyBreaking, tick);
      // The difference is a velocity, and dt turns it into this tick's displacement.
      var leak = (_iceVel - credited) * dt;
      _level.Slide(ref Sim.Pos, Space.ToSim(leak));
    }

    /// The status effects' speed factor along the move direction.
    float StatusSpeed() {
      float speed = 1f;
      _vp.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Space.DirToUnity(Sim.MoveDir));
      return speed;
    }

    /// The equipment's movement modifier, leaving out an off-hand weapon's. With gear penalties
    /// off, only the bonuses count.
    float GearMovement() {
      var held = Left;
      // An item equal to Right fills both hands and is not treated as an off-hand weapon.
      bool weapon = held != null && held != Right && Hands.IsLeftWeapon(held);
      if (Settings.GearPenalties.Value) return _vp.GetEquipmentMovementModifier() - (weapon ? held.m_shared.m_movementModifier : 0f);
      float extra = 0f;
      foreach (var item in _vp.GetInventory().GetEquippedItems())
        if ((!weapon || item != held)) extra += Mathf.Max(item.m_shared.m_movementModifier, 0f);
      return extra;
    }

    /// The gear modifier that stamina costs use: all the equipment's with gear penalties on.
    float GearStaminaModifier() =>
      Settings.GearPenalties.Value ? _vp.GetEquipmentMovementModifier() : GearMovement();

    /// The multiplier that turns run speed into sprint speed: Valheim's run speed against the
    /// sim's sprint, raised by run skill and cut half again by gear, with a floor just above the run.
    float SprintScale() {
      float moves = GearMovement();
      float skill = 1f + _vp.GetSkillFactor(Skills.SkillType.Run) * 0.25f;
      float erRun = _vp.m_runSpeed / Mathf.Max(ErData.SPRINT_SPEED, 0.01f) * skill *
        Mathf.Max(1f + moves * 1.5f, 0f);
      float moveFloor = Mathf.Max(1f + moves, 0.1f);
      // The sprint never falls below 1.1 times the gear-scaled run.
      return Mathf.Max(erRun, ErData.RUN_SPEED * moveFloor * 1.1f / Mathf.Max(ErData.SPRINT_SPEED, 0.01f));
    }

    void Sneak(float dt) {
      if (Settings.SneakStamina.Value && Sim.Crouching && !_vp.HaveStamina()) Sim.Crouching = false;
      if (!Sneaking) return;
      // When the hook exists, it handles sneak stamina and skill in place of the timer below.
      if (Settings.SneakStamina.Value && OnSneaking != null) { OnSneaking.Invoke(_vp, new object[] { dt }); return; }
      _sneakTimer += dt;
      if (_sneakTimer > 1f) {
        _sneakTimer = 0f;
        _vp.RaiseSkill(Skills.SkillType.Sneak, BaseAI.InStealthRange(_vp) ? 1f : 0.1f);
      }
    }

    public bool Sneaking => Active && Sim != null && Sim.Crouching &&
      Sim.State == StateKind.Ground && Sim.Speed > 0.1f;

    /// Marks the character as flung, so Valheim's own movement carries it until it moves on its own.
    public void Catapulted() => _catapulted = true;

    /// Which of Valheim's own movements is carrying the character, if any.
    string ValheimMoves() {
      // The flag clears only once the character is unparented and moving on its own input.
      if (_catapulted && _vp.transform.parent == null) {
        if (_vp.GetMoveDir().sqrMagnitude > 0.01f)
          _catapulted = false;
      }
      if (_catapulted) return "catapult";
      foreach (var cart in (System.Collections.Generic.List<Vagon>)Vagons.GetValue(null))
        if (cart != null && cart.IsAttached(_vp)) return "pulling";
      if (_vp.GetCurrentCraftingStation() != null && InventoryGui.IsVisible()) return "crafting";
      return null;
    }

    /// Whether this is a new roll, judged by the time the current roll started.
    public bool FirstDodgeThisRoll() {
      // This is the roll's start time, taken as the clock minus its frames at 30 per second. A
      // start within tolerance of the last one is the same roll.
      float roll = _clock - Sim.Act.F / 30f;
      if (Mathf.Abs(roll - _lastDodgeRoll) < 0.05f) return false;
      _lastDodgeRoll = roll;
      return true;
    }

    void Use(string what, float stamina) {
      _vp.UseStamina(stamina);
      CombatLog.SpentStamina(what, stamina);
      // Sprinting spends every frame; the log is for the attacking moves.
      if (what != "sprint") Log.Add($"stamina: {what} {stamina:0.0}");
    }

    /// Run drain, built the way Valheim's Player builds it: run skill, gear, and status effects.
    void RunStamina(float dt) {
      // Run skill cuts the drain by up to half. A factor of 0.5 gives 0.75 of the base.
      float runStaminaDrain = _vp.m_runStaminaDrain * Mathf.Lerp(1, 0.5f, _vp.GetSkillFactor(Skills.SkillType.Run));
      // A negative gear modifier raises the drain. At -0.1 the drain becomes 1.1 times as large.
      runStaminaDrain -= runStaminaDrain * GearStaminaModifier();
      runStaminaDrain += runStaminaDrain * _vp.GetEquipmentRunStaminaModifier();
      _vp.GetSEMan().ModifyRunStaminaDrain(runStaminaDrain, ref runStaminaDrain,
        new Vector3(-Sim.MoveDir.X, 0, Sim.MoveDir.Z));
      Use("sprint", dt * runStaminaDrain * Game.m_moveStaminaRate);
      _runSkillTimer += dt;
      if (_runSkillTimer > 1 && _vp.HaveStamina()) {
        _runSkillTimer = 0;
        _vp.RaiseSkill(Skills.SkillType.Run);
      }
    }

    /// Jump drain, built the way Valheim's Player builds it.
    void JumpStamina() {
      // The cost is usage * (1 - gear modifier + jump modifier).
      float factor = _vp.m_jumpStaminaUsage - _vp.m_jumpStaminaUsage * GearStaminaModifier() + _vp.m_jumpStaminaUsage * _vp.GetEquipmentJumpStaminaModifier();
      _vp.GetSEMan().ModifyJumpStaminaUsage(factor, ref factor);
      Use("jump", factor * Game.m_moveStaminaRate);
      _vp.RaiseSkill(Skills.SkillType.Jump);
    }

    /// The unarmed weapon, or null if there is none.
    ItemDrop.ItemData Unarmed => _vp.m_unarmedWeapon != null ? _vp.m_unarmedWeapon.m_itemData : null;

    /// Which item casts the hit: the left hand's for a left-handed swing, the nearer blade's for
    /// a hit of both hands, else the right hand's -- and the unarmed weapon where the hand is empty.
    ItemDrop.ItemData AttackItem(ActionId id, int hit) {
      var hand = Combat.HandFor(Sim, id);
      // A left-hand grip casts with the left item whichever hand the move names.
      if (hand == Combat.Swinging.Left || Sim.Grip == Grip.TwoHandLeft) return Left ?? Unarmed;
      if (hand == Combat.Swinging.Both && hit >= 0 && Sim.WindowHit(hit) is ActiveHit live)
        return Combat.Nearer(_rightBlade, _leftBlade, (
          (Space.ToUnity(live.SweepA[4]) + Space.ToUnity(live.SweepB[4])) * 0.5f))?.Item ?? Right ?? Unarmed;
      return Right ?? Unarmed;
    }

    /// The stamina of a hit: its own where it has one, or where it is a throw, a skill, a jump
    /// landing, a paired attack, or a blow close behind the one before. Otherwise the largest of
    /// the action's hits.
    static float HitStamina(ActionId id, int i) {
      var hits = id.Def().Hits;
      // These cases pay their own stamina, even when it is zero. A hit starting under 6 frames
      // after the previous one also counts as a follow-on.
      if (hits[i].Stamina > 0 || hits[i].Throw == 3 || SimPlayer.IsSkill(id) || SimPlayer.IsJumpLanding(id.Kind) || id.Kind.ToString().StartsWith("Paired") || (i > 0 && hits[i].From - hits[i - 1].From < SameSwing)) return hits[i].Stamina;
      float largest = hits.Max(h => h.Stamina);
      // Without a cost of its own, the same attack in the other grip is tried, then the light attack.
      if (largest <= 0)
        if (new Moveset(id.Moveset.Weapon, !id.Moveset.TwoHand).Attack(id.Kind) is ActionDef otherGrip && otherGrip.Hits.Length > 0)
          largest = otherGrip.Hits.Max(h => h.Stamina);
      if (largest <= 0)
        if (id.Moveset.Attack(AttackKind.Light1) is ActionDef atLight && atLight.Hits.Length > 0)
          largest = atLight.Hits[0].Stamina;
      return largest;
    }

    /// The cost on Valheim's scale: the weapon's own stamina in proportion to the light attack's
    /// total, or else scaled by the maximum stamina.
    float AttackCost(Moveset m, ItemDrop.ItemData item, float erStamina) {
      var el = m.Has(AttackKind.Light1) ? m : new Moveset(m.Weapon, false);
      var erLight = el.Attack(AttackKind.Light1);
      float lightStamina = erLight != null ? erLight.Hits.Sum(h => h.Stamina) : 0f;
      float weaponStamina = WeaponStamina(item);
      // The cost is taken in proportion to the light attack. If the light hits sum to 20, the
      // weapon's stamina is 10 and the hit costs 12, the result is 10 * 12 / 20 = 6.
      return lightStamina > 0 && weaponStamina > 0 ? weaponStamina * erStamina / lightStamina
        : erStamina * _vp.GetMaxStamina() / ErData.MAX_STAMINA;
    }

    /// Charges the stamina of a jump attack and its later blows, and of every hit whose frame the
    /// attack passed this tick. `fromF` is the frame the attack was at before this tick, or -1
    /// where it is new.
    void ChargeAttacks(float fromF, bool wasAir) {
      if (Sim.AirAttackState is AirAttack gliding) {
        if (!wasAir && !gliding.Resumed) {
          var item = (Sim.Grip == Grip.TwoHandLeft ? Left : Right) ?? Unarmed;
          // This is charged once, on the tick the air attack first appears, and not when it
          // resumes.
          UseAttack($"jump attack ({item?.m_shared.m_name})", AttackCost(gliding.Moveset, item, gliding.Def.Stamina));
        }
      }
      if (Sim.AirAttackState is AirAttack air && wasAir) {
        int later = SimPlayer.LaterBlow(air, out var full);
        if (later >= 0)
          for (int i = later; i < full.Hits.Length; i++)
            if (full.Hits[i].From > _wasAirF && full.Hits[i].From <= air.F) {
              var item = (Sim.Grip == Grip.TwoHandLeft ? Left : Right) ?? Unarmed;
              UseAttack($"jump attack blow {i + 1} ({item?.m_shared.m_name})", AttackCost(air.Moveset, item, full.Hits[i].Stamina));
            }
      }
      if (Sim.State != StateKind.Act || !Sim.Act.Id.IsAttack) return;
      // After an air attack only a new strike pays, from its current frame.
      if (wasAir) {
        if (!Sim.Act.NewStrike) return;
        // This sits just below the current frame so that a hit landing exactly on it still pays.
        fromF = Sim.Act.F - 0.01f;
      }
      var id = Sim.Act.Id;
      var hits = id.Def().Hits;
      // For a jump landing, the bits mark hits already drawn, and those are skipped here.
      uint drawn = SimPlayer.IsJumpLanding(id.Kind) ? SimPlayer.SwingHits(id.Def()) : 0u;
      for (int i = 0; i < hits.Length; i++)
        if (((drawn >> i) & 1u) == 0 && hits[i].From > fromF && hits[i].From <= Sim.Act.F)
          UseAttack($"{id} hit {i + 1} ({AttackItem(id, i)?.m_shared.m_name})", AttackCost(id.Moveset, AttackItem(id, i), HitStamina(id, i)));
    }
  }
}
