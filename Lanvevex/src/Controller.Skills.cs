/*
 * Works out which skill each hand fires and whether a move's adrenaline and stamina can be paid.
 * It also applies the costs and effects of casting. Skill lookup runs through SkillFor and
 * OwnSkill: the per-weapon or per-moveset picker first, then the unique-weapon table, then class
 * defaults, with bare-hand skills for empty hands. SkillFp turns a skill's cost row into the
 * scaled adrenaline cost that CanAfford and SkillPaid use. The same class tracks lock-on and
 * auto-targeting over the characters LockCandidates yields, and steers facing for throws, guards
 * and free aim. It plays guard-counter, guard-break and parry sounds once per change, using fields
 * that remember the last state, and draws the lock-on dot.
 */
using BepInEx;
using HarmonyLib;
using Lanvevex.Anim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Space = Lanvevex.Space;
using ErData = Lanvevex.Sim.ErData;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// Only the stamina check can refuse; past it this always returns true and applies the skill's
    /// spend, log entry, health cost, coat or boost, so each call acts as a cast.
    /// </summary>
    private bool CanAfford(Lanvevex.Sim.ActionId id)
    {
        // The stamina gate comes first.
        if (!CanAffordStamina(id)) return false;
        // A full skill spends its adrenaline and is logged; a skill short
        // of adrenaline reports the shortfall.
        if (Lanvevex.Sim.Player.FullSkill(id))
        {
            float cost = SkillFp(id);
            if (!Settings.SkillsFree.Value && cost > 0f)
            {
                // The reason is set ahead of the spend, so it is already in place while
                // AddAdrenaline runs.
                CombatLog.AdrenalineReason = id.ToString();
                _vp.AddAdrenaline(-cost);
            }
            Log.Add($"skill: {id} ({(Settings.SkillsFree.Value ? "free" : cost + " adrenaline")})");
        }
        else if (Lanvevex.Sim.Player.IsSkill(id) && !Settings.SkillsFree.Value
                 && SkillFp(id) > 0f) Patches.AdrenalineShort();
        // Skills that cost health, coat the weapon with an element or
        // boost it take effect when cast in full.
        string skill = id.Skill >= 0 && id.Skill < ErData.Skills.Length && Lanvevex.Sim.Player.ChainPart(id) == 1
            ? ErData.Skills[id.Skill].Name : null;
        // `skill` is only set on chain part 1, so this health cost fires once per chain; health
        // floors at 1, e.g. max 100 and current 3 gives max(1, 3 - 5) = 1, so the skill never
        // kills.
        if (skill == "Bloody Slash" && Lanvevex.Sim.Player.FullSkill(id))
            _vp.SetHealth(Mathf.Max(1f, _vp.GetHealth() - _vp.GetMaxHealth() * 0.05f));
        // Flaming Strike coats on its second chain part, for 40 seconds, on the left hand when the
        // left two-hand grip is in use, otherwise the right.
        if (id.Skill >= 0 && id.Skill < ErData.Skills.Length
            && ErData.Skills[id.Skill].Name == "Flaming Strike" && Lanvevex.Sim.Player.ChainPart(id) == 2
            && Lanvevex.Sim.Player.FullSkill(id))
            _combat.CoatWith(Combat.Element.Fire,
                Sim.Grip == Lanvevex.Sim.Grip.TwoHandLeft ? Left : Right, 40f);
        // `cast` ignores the chain part, so Flame Spear coats on any full cast while Flame Skewer
        // only coats on part 1.
        string cast = id.Skill >= 0 && id.Skill < ErData.Skills.Length
            ? ErData.Skills[id.Skill].Name : null;
        if ((cast == "Flame Skewer" && Lanvevex.Sim.Player.ChainPart(id) == 1) || cast == "Flame Spear")
        {
            if (Lanvevex.Sim.Player.FullSkill(id))
                _combat.CoatWith(Combat.Element.Fire,
                    Sim.Grip == Lanvevex.Sim.Grip.TwoHandLeft ? Left : Right, Combat.CoatSeconds(cast));
        }
        // Determination passes a 1.5 multiplier and Royal Knight's Resolve 1.8, both to the
        // gripped hand.
        if (skill == "Determination" || skill == "Royal Knight's Resolve")
        {
            if (Lanvevex.Sim.Player.FullSkill(id))
                _combat.Boost(skill == "Determination" ? 1.5f : 1.8f,
                    Sim.Grip == Lanvevex.Sim.Grip.TwoHandLeft ? Left : Right);
        }
        return true;
    }

    /// <summary>
    /// Adrenaline cost of a skill, scaled by the cost setting.
    /// </summary>
    public static float SkillFp(Lanvevex.Sim.ActionId id)
    {
        // Ids with no valid skill index cost nothing, which also guards the array reads below.
        if (id.Skill < 0 || id.Skill >= ErData.Skills.Length) return 0f;
        // A negative entry in this row marks a blank cost column; only columns 1 to 3 are read.
        float[] fp = ErData.Skills[id.Skill].Fp;
        // Charged casts cost their own column, with blank costs
        // inheriting the neighbouring column.
        float cost;
        switch (id.Kind)
        {
            case Lanvevex.Sim.AttackKind.SkillHeavy:
            case Lanvevex.Sim.AttackKind.SkillHeavyWeak:
                // E.g. fp[2] = -1 and fp[3] = 12 gives a heavy cost of 12.
                cost = fp[2] >= 0f ? fp[2] : fp[3];
                break;
            case Lanvevex.Sim.AttackKind.SkillStance:
            case Lanvevex.Sim.AttackKind.SkillStanceEnd:
                cost = 0f; // holds cost nothing
                break;
            case Lanvevex.Sim.AttackKind.SkillLight:
            case Lanvevex.Sim.AttackKind.SkillLightWeak:
                // Palm Blast's light casts are free; every other light cast uses column 3, even
                // when it is blank.
                cost = ErData.Skills[id.Skill].Name == "Palm Blast" ? 0f : fp[3];
                break;
            case Lanvevex.Sim.AttackKind.Skill1:
                cost = fp[1];
                break;
            default:
                // A skill chain's later casts cost their own column,
                // blank ones inheriting the first column.
                cost = Lanvevex.Sim.Player.ChainPart(id) > 1 && fp[3] >= 0f ? fp[3] : fp[1];
                break;
        }
        // Runs after the switch, so it overrides every kind for the first chain part.
        if (ErData.Skills[id.Skill].Name == "Raptor of the Mists"
            && Lanvevex.Sim.Player.ChainPart(id) == 1) cost = 0f; // startup only summons the raptor
        // Blank columns clamp to 0 before scaling, e.g. a cost of 14 with a scale of 0.5 gives 7.
        return Mathf.Max(cost, 0f) * Settings.AdrenalineCostScale.Value;
    }

    /// <summary>
    /// Skill for an item: its own skill, or, for a held hand with none
    /// while the bare grip is in use, the other hand's skill.
    /// </summary>
    private int SkillFor(ItemDrop.ItemData item, bool fromOther = false)
    {
        // Returns the item's own skill when it has one, when borrowing is turned off, or when the
        // item is in neither hand; a null item counts as an empty hand and may borrow.
        int own = OwnSkill(item);
        if (own >= 0 || fromOther || (item != null && item != Right && item != Left))
            return own;
        // For a null item with the right hand empty this picks the left hand.
        ItemDrop.ItemData other = item == Right ? Left : Right;
        // Borrowing happens only with the one-hand grip (or no sim yet), and never from an empty
        // hand or from the same item held in both hands.
        return (Sim != null && Sim.Grip != Lanvevex.Sim.Grip.OneHand) || other == null || other == item
            ? -1 : OwnSkill(other);
    }

    // An item's own skill: the picker, then a unique weapon's skill,
    // then its class default. An empty hand in use fires the bare-hands
    // skill.
    private int OwnSkill(ItemDrop.ItemData item)
    {
        // Without skill data every lookup reports no skill.
        if (ErData.Skills.Length == 0) return -1;
        // An empty hand fires the bare skill only when both hands are empty or the hand that the
        // two-hand grip uses is empty; an empty hand beside a weapon gets -1.
        if (item == null)
            return Right == null && Left == null
                || (Sim != null && ((Sim.Grip == Lanvevex.Sim.Grip.TwoHandRight && Right == null)
                    || (Sim.Grip == Lanvevex.Sim.Grip.TwoHandLeft && Left == null)))
                ? BareSkill(false) : -1;
        // The key can be null, and the picker then falls back to the class default.
        string key = MovesetKey(item, IsTwoHanded(item), Hands.IsPair(item));
        // The per-weapon choice is read only when that setting is on; a null result falls through
        // to the moveset's choice.
        string pick = Settings.PerWeaponSkills.Value ? Settings.ItemChoice(item, "lanvevex.skill") : null;
        if (pick == null) pick = key != null ? Settings.SkillChoice(key) : "Class default";
        if (pick == "None") return -1; // explicitly skill-less
        // A named pick goes straight to SkillIndex and skips the unique and class tables.
        if (pick != "Class default") return ErData.SkillIndex(pick);
        // Unique weapons keep their own skill.
        if (item.m_dropPrefab != null
            && UniqueSkills.TryGetValue(item.m_dropPrefab.name, out string unique))
            return ErData.SkillIndex(unique);
        // Class indexes outside DefaultSkills give -1 rather than throwing.
        string movesetClass = MovesetClass(item);
        int weaponClass = movesetClass != null ? Weapon(movesetClass) : -1;
        return weaponClass >= 0 && weaponClass < ErData.DefaultSkills.Length
            ? ErData.DefaultSkills[weaponClass] : -1;
    }

    /// <summary>Debug label: the sim's skill against the data-driven lookup.</summary>
    public string SkillDebug()
    {
        // The right hand is shown both with borrowing and without it ("own"), so a borrowed
        // off-hand skill stands out.
        return $"sim skill {Sim?.Skill} grip {Sim?.Grip}, right {SkillFor(Right)} " +
            $"(own {SkillFor(Right, true)}), left {SkillFor(Left, true)}";
    }

    /// <summary>
    /// True when the right hand has no skill of its own but a distinct, non-shield left item does,
    /// under the one-hand grip, with no paired right weapon and no left-hand skill already in use.
    /// </summary>
    private bool OffHandSkill()
    {
        if (Sim.Grip != Lanvevex.Sim.Grip.OneHand || _skillFromLeft || Left == null || Left == Right
            || (Right != null && Hands.IsPair(Right))) return false;
        if (Left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return false;
        // Both lookups pass true so neither hand borrows from the other while they are compared.
        return SkillFor(Right, true) < 0 && SkillFor(Left, true) >= 0;
    }

    /// <summary>The skill a held item's moveset would fire, or null
    /// when it has none.</summary>
    public string SkillNameFor(ItemDrop.ItemData item)
    {
        // Uses only the item's own skill; the range check turns -1 into null.
        int index = SkillFor(item, true);
        return index >= 0 && index < ErData.Skills.Length ? ErData.Skills[index].Name : null;
    }

    /// <summary>Hand whose skill is shown: the left one while the left
    /// grip is in use, else the right one.</summary>
    public ItemDrop.ItemData SkillItem =>
        Sim == null || Sim.Grip != Lanvevex.Sim.Grip.TwoHandLeft ? Right : Left;

    /// <summary>
    /// Null when the shown hand is empty, so bare hands have no moveset key here.
    /// </summary>
    public string SkillKey()
    {
        ItemDrop.ItemData item = SkillItem;
        return item != null ? MovesetKey(item, IsTwoHanded(item), Hands.IsPair(item)) : null;
    }

    /// <summary>Skill the bare hands fire: the picked one, or the class
    /// unarmed skill when the pick is the class default or no bare-hands
    /// skill, with Kick as the last resort.</summary>
    private static int BareSkill(bool classDefault)
    {
        // A true flag skips the picker entirely, which ClassSkill relies on.
        string choice = classDefault ? "Class default" : Settings.SkillChoice("BareHands");
        // A pick that is not in the allowed bare-hand list falls back to the class unarmed skill,
        // with Fist used when no class is set.
        if (choice == "Class default"
            || !Settings.BareSkills.Contains(choice))
            choice = Settings.BareClassSkill(Settings.ClassFor("BareHands") ?? "Fist");
        // Kick is used when the chosen name is not found in the skill data.
        int index = ErData.SkillIndex(choice);
        return index >= 0 ? index : ErData.SkillIndex("Kick");
    }

    /// <summary>The class-default skill of the shown hand, ignoring the
    /// picker.</summary>
    public int ClassSkill()
    {
        // Mirrors the end of OwnSkill but ignores the picker and the unique-weapon table.
        ItemDrop.ItemData item = SkillItem;
        if (item == null) return BareSkill(true);
        string movesetClass = MovesetClass(item);
        int weaponClass = movesetClass != null ? Weapon(movesetClass) : -1;
        return weaponClass >= 0 && weaponClass < ErData.DefaultSkills.Length
            ? ErData.DefaultSkills[weaponClass] : -1;
    }

    /// <summary>Free skills skip the adrenaline pool.</summary>
    private bool SkillPaid(Lanvevex.Sim.ActionId id) =>
        Settings.SkillsFree.Value || _vp.GetAdrenaline() >= SkillFp(id);

    /// <summary>Whether the move's stamina cost can be paid; a refusal
    /// flashes the stamina bar.</summary>
    private bool CanAffordStamina(Lanvevex.Sim.ActionId id)
    {
        // Moves with no hits cost no stamina, and the negative-stamina setting lets every move
        // through.
        if (id.Def().Hits.Length == 0 || Settings.NegativeStamina.Value) return true;
        // The cost comes from the first hit's stamina and the item making the attack.
        float cost = AttackCost(id.Moveset, AttackItem(id, -1), HitStamina(id, 0));
        // The 0.1 margin means stamina must exceed the cost, e.g. a cost of 20 is refused at
        // 20.05.
        if (_vp.HaveStamina(cost + 0.1f)) return true;
        Hud.instance?.StaminaBarEmptyFlash();
        Log.Add($"stamina: {id} refused ({_vp.GetStamina():0.0} < {cost:0.0})");
        return false;
    }

    /// <summary>
    /// The same stamina gate for air attacks, without a log entry.
    /// </summary>
    private bool CanAffordAir(Lanvevex.Sim.Moveset m, Lanvevex.Sim.AirAttackDef def)
    {
        if (Settings.NegativeStamina.Value) return true;
        // Falls back to the unarmed item when the gripped hand is empty.
        ItemDrop.ItemData item = (Sim.Grip == Lanvevex.Sim.Grip.TwoHandLeft ? Left : Right) ?? Unarmed;
        if (_vp.HaveStamina(AttackCost(m, item, def.Stamina) + 0.1f)) return true;
        Hud.instance?.StaminaBarEmptyFlash();
        return false;
    }

    /// <summary>
    /// Stamina a weapon's own attack would cost after equipment, status effects and skill level; no
    /// attack or a non-positive base costs 0.
    /// </summary>
    private float WeaponStamina(ItemDrop.ItemData item)
    {
        Attack attack = item?.m_shared.m_attack;
        if (attack == null || attack.m_attackStamina <= 0f) return 0f;
        // E.g. a base of 20 with a +10% equipment modifier gives 22.
        float cost = attack.m_attackStamina * (1f + _vp.GetEquipmentAttackStaminaModifier());
        // The cost is passed in and written back through the same variable.
        _vp.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
        // Skill cuts up to 33%; at a skill factor of 0.5 an unchanged 22 becomes 22 - 3.63 =
        // 18.37.
        cost -= cost * 0.33f * _vp.GetSkillFactor(item.m_shared.m_skillType);
        return Mathf.Max(cost, 0f);
    }

    /// <summary>
    /// Edge-triggered, so the sound plays once when a guard counter starts; the flag clears when it
    /// ends, ready for the next one.
    /// </summary>
    private void GuardCounterSound(float late = 0f)
    {
        bool counter = Sim.State == Lanvevex.Sim.StateKind.Act && Sim.Act.Id.IsAttack
            && Sim.Act.Id.Kind == Lanvevex.Sim.AttackKind.GuardCounter;
        if (counter && !_counterSounded)
        {
            ErSounds.PlaySignature(_vp, Sim.Act.Id.Def().Source, late);
            Log.Add("guard counter sound " + Sim.Act.Id.Def().Source);
        }
        _counterSounded = counter;
    }

    private void RemoteSounds()
    {
        // The late offset is the action's elapsed frames at 30 per second, e.g. frame 15 gives
        // 0.5.
        GuardCounterSound(Sim.State == Lanvevex.Sim.StateKind.Act ? Sim.Act.F / 30f : 0f);
        bool broken = Sim.State == Lanvevex.Sim.StateKind.Act
            && Sim.Act.Id == Lanvevex.Sim.ActionId.GuardBreak;
        // The same once-per-start edge trigger, for guard breaks.
        if (broken && !_breakSounded) ErSounds.PlayGuardBreak(_vp);
        _breakSounded = broken;
    }

    /// <summary>
    /// Legs count as clear when airborne more than 0.35 above the level height under the sim
    /// position, or during an airborne skill.
    /// </summary>
    private bool LegsClear() =>
        Sim != null && (Sim.Airborne() && Sim.Pos.Y - _level.Height(Sim.Pos.X, Sim.Pos.Z) > 0.35f
            || SkillAirborne());

    private bool Below(Vector3 point) =>
        _retarget?.Hips != null && point.y < _retarget.Hips.position.y;

    /// <summary>
    /// Applies only to the active local controller; hits lower than the hips pass under airborne
    /// legs.
    /// </summary>
    public bool PassesUnder(Vector3 point) => Active && !Remote && LegsClear() && Below(point);

    /// <summary>
    /// Text for a debug readout of the current invincibility window.
    /// </summary>
    public string IframeStatus()
    {
        // The legs-in-the-air text wins whenever the player is not already fully invincible.
        if (Sim?.Invincible() != true && LegsClear())
            return "in the air: legs invincible (hits below the hips)";
        if (Sim == null || Sim.State != Lanvevex.Sim.StateKind.Act)
            return Sim != null && Sim.Invincible() ? "invincible" : "";
        Lanvevex.Sim.ActionDef def = Sim.Act.Id.Def();
        Lanvevex.Sim.ActionTag tag = Sim.Act.Id.Tag;
        // Rolls, backsteps and crouch rolls with dodge i-frames show the game's dodge window;
        // other actions show the action data's window, or none when it is empty.
        string frames = (tag == Lanvevex.Sim.ActionTag.Roll || tag == Lanvevex.Sim.ActionTag.Backstep
                || tag == Lanvevex.Sim.ActionTag.CrouchRoll) && Sim.DodgeIframes > 0f
            ? $"0-{Sim.DodgeIframes:0.#} (Valheim's)"
            : def.IframesTo > def.IframesFrom
                ? $"{def.IframesFrom:0}-{def.IframesTo:0} (Elden Ring's)"
                : "none";
        return $"{def.Name} frame {Sim.Act.F:0} of {def.Total:0}, i-frames {frames}"
            + (Sim.Invincible() ? "  INVINCIBLE" : "");
    }

    // Swaps in the parry effects without their sounds, so the mod's own
    // parry sound plays instead.
    public void QuietParry()
    {
        // Skipped while the mod, its parry sound, or the game's effect is off or missing.
        if (!Settings.Enabled.Value || !Settings.ParrySound.Value || _vp.m_perfectBlockEffect == null) return;
        // The filtered list is rebuilt when none exists or when the player's current list is not
        // the one last filtered.
        if (_quietParry == null || _vanillaParry != _vp.m_perfectBlockEffect)
        {
            _vanillaParry = _vp.m_perfectBlockEffect;
            // Keeps every effect whose prefab has no sound component in its children; entries with
            // null prefabs are kept as they are.
            _quietParry = new EffectList
            {
                m_effectPrefabs = _vanillaParry.m_effectPrefabs.Where(e => e.m_prefab == null
                    || e.m_prefab.GetComponentInChildren<ZSFX>(true) == null
                    && e.m_prefab.GetComponentInChildren<AudioSource>(true) == null).ToArray()
            };
        }
        // From here, parries play the quiet list, which Parried recognises by reference.
        _vp.m_perfectBlockEffect = _quietParry;
    }

    /// <summary>
    /// Restores the original only while the quiet list is still installed, so a list put there by
    /// other code is left alone.
    /// </summary>
    public void LoudParry()
    {
        if (_vanillaParry != null && _vp.m_perfectBlockEffect == _quietParry)
            _vp.m_perfectBlockEffect = _vanillaParry;
    }

    // A quiet parry plays the mod's sound and ticks the synced counter,
    // so other clients play it too.
    public static void Parried(EffectList list)
    {
        // Only the local controller's quiet list counts; any other effect list is ignored.
        Controller c = Local;
        if (c == null || list != c._quietParry) return;
        ErSounds.PlayParry(c._vp);
        // Only the owner writes, and the pre-increment makes each parry store a new value.
        if (c._nview != null && c._nview.IsValid() && c._nview.IsOwner())
            c._nview.GetZDO().Set(ParryKey, ++c._parries, false);
    }

    /// <summary>
    /// Plays a parry for a remote player whenever its synced counter changes.
    /// </summary>
    private void RemoteParries(ZDO zdo)
    {
        int parries = zdo.GetInt(ParryKey, 0);
        // A negative _seenParries means nothing has been read yet, so the first read only records
        // the value and plays no sound.
        if (_seenParries >= 0 && parries != _seenParries && Settings.ParrySound.Value)
            ErSounds.PlayParry(_vp);
        _seenParries = parries;
    }

    /// <summary>
    /// Acting makes 15 noise, sprinting 20, moving faster than walking plus 0.5 makes 10, and any
    /// other movement 5.
    /// </summary>
    private void NoiseFor(Lanvevex.Sim.Player p)
    {
        float noise = p.State == Lanvevex.Sim.StateKind.Act ? 15f
            : p.Sprinting ? 20f
            : p.Speed > ErData.WALK_SPEED + 0.5f ? 10f
            : p.Speed > 0.1f ? 5f : 0f;
        // E.g. a crouched run drops from 10 to 5; standing still adds no noise.
        if (p.Crouching) noise *= 0.5f;
        if (noise > 0f) _vp.AddNoise(noise);
    }

    /// <summary>
    /// True when any alerted enemy AI is within 25 of this player.
    /// </summary>
    private bool InCombat()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            BaseAI ai = c.GetBaseAI();
            if (ai != null && ai.IsAlerted() && BaseAI.IsEnemy(_vp, c)
                && Vector3.Distance(c.transform.position, transform.position) < 25f)
                return true;
        }
        return false;
    }

    private void Locking(Lanvevex.Sim.Input inp)
    {
        // A destroyed target still holds a reference but compares equal to null under Unity's ==,
        // so both checks together catch destroyed or dead targets.
        bool gone = !ReferenceEquals(LockTarget, null) && (LockTarget == null || LockTarget.IsDead());
        // The lock drops beyond 1.5 times the range, e.g. 30 at a range of 20; auto lock-on
        // re-picks only when the target is gone, not when it is out of range.
        if (gone || LockTarget != null
            && Vector3.Distance(LockTarget.transform.position, transform.position) > Settings.LockOnRange.Value * 1.5f)
            LockTarget = gone && Settings.AutoLockOn.Value ? NearestInView() : null;
        // A lock press toggles: it releases a held target, otherwise it picks one.
        if (!inp.Lock) return;
        if (LockTarget != null)
        {
            LockTarget = null;
            return;
        }
        LockTarget = NearestInView();
        // A press with nothing to lock queues a camera recentre, which TakeRecenter hands out
        // once.
        if (LockTarget == null && !Settings.NoLockOnRecentre.Value) _recenter = true;
    }

    /// <summary>
    /// Scores targets within 75° of the camera view by angle plus half their distance, e.g. 10° at
    /// 20 scores 20 and beats 30° at 4, which scores 32.
    /// </summary>
    private Character NearestInView()
    {
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (Character c in LockCandidates())
        {
            float angle = Vector3.Angle(c.GetCenterPoint() - view.position, view.forward);
            if (angle > 75f) continue;
            // Distance is measured from the player, while the angle is measured from the camera.
            float score = angle + Vector3.Distance(c.transform.position, transform.position) * 0.5f;
            if (score < bestScore)
            {
                bestScore = score;
                best = c;
            }
        }
        return best;
    }

    // Picks a nearby enemy toward the input direction on an attack press
    // and keeps it while the attack's hits are still to come.
    private Character AutoTarget(Lanvevex.Sim.Input inp)
    {
        // Swinging lasts until the end of the attack's last hit window.
        bool attacking = Sim.State == Lanvevex.Sim.StateKind.Act && Sim.Act.Id.IsAttack;
        Lanvevex.Sim.Hit[] hits = attacking ? Sim.Act.Id.Def().Hits : null;
        bool swinging = attacking && hits.Length != 0 && Sim.Act.F < hits[hits.Length - 1].To;
        // Cleared when the setting is off, or when there is no swing and no attack press.
        if (!Settings.AutoTarget.Value || !swinging && !inp.Light.Pressed && !inp.Heavy.Pressed)
        {
            _autoTarget = null;
            return null;
        }
        // A target that dies or moves more than 9 away is dropped.
        if (_autoTarget != null && (_autoTarget.IsDead()
            || Vector3.Distance(_autoTarget.transform.position, transform.position) > 9f))
            _autoTarget = null;
        if (_autoTarget == null && (inp.Light.Pressed || inp.Heavy.Pressed))
        {
            Lanvevex.Sim.Vec3 wish = default;
            // Aims along the wished input direction, or the current facing when there is none,
            // flattened to the ground.
            Vector3 aim = Space.ToUnity(Sim.Pos + (inp.Wish(out wish) ? wish : Sim.Facing()))
                - Space.ToUnity(Sim.Pos);
            aim.y = 0f;
            float bestScore = float.MaxValue;
            foreach (Character c in LockCandidates())
            {
                Vector3 to = c.transform.position - transform.position;
                to.y = 0f;
                float angle = Vector3.Angle(aim, to);
                if (to.magnitude > AUTO_TARGET_RANGE || angle > 75f) continue;
                // Each degree weighs 0.05, e.g. 3 at 40° scores 5 and loses to 4 straight ahead,
                // which scores 4.
                float score = to.magnitude + angle * 0.05f;
                if (score < bestScore)
                {
                    bestScore = score;
                    _autoTarget = c;
                }
            }
        }
        // A press can pick a target before the swing starts, but it is returned only while
        // swinging.
        return swinging ? _autoTarget : null;
    }

    /// <summary>
    /// While a throwing hit is live, returns a point 20 ahead along the camera's flat heading in
    /// sim space, so throws follow the camera.
    /// </summary>
    private Lanvevex.Sim.Vec3? ThrowFacing()
    {
        bool throwing;
        // Air attacks throw on any nonzero Throw value; ground hits throw only on values 1 or 2,
        // and only before that hit ends.
        if (Sim.AirAttackState is Lanvevex.Sim.AirAttack air)
            throwing = air.Def.Throw != 0 && air.F < air.Def.To;
        else
            throwing = Sim.State == Lanvevex.Sim.StateKind.Act && Sim.Act.Id.IsAttack
                && Sim.Act.Id.Def().Hits.Any(h => (h.Throw == 1 || h.Throw == 2) && Sim.Act.F < h.To);
        if (!throwing || GameCamera.instance == null) return null;
        Vector3 forward = GameCamera.instance.transform.forward;
        forward.y = 0f;
        // A camera looking straight up or down has no usable flat heading.
        if (forward.sqrMagnitude <= 0.0001f) return null;
        return Space.ToSim(transform.position + forward.normalized * 20f);
    }

    /// <summary>
    /// Turns a grounded, held guard toward the camera when the setting is on, using the same
    /// 20-ahead point.
    /// </summary>
    private Lanvevex.Sim.Vec3? GuardFacing(Lanvevex.Sim.Input inp)
    {
        if (!Settings.GuardTowardCamera.Value || !inp.Guard.Held || !Sim.Guarding
            || Sim.State != Lanvevex.Sim.StateKind.Ground || GameCamera.instance == null) return null;
        Vector3 forward = GameCamera.instance.transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude <= 0.0001f) return null;
        return Space.ToSim(transform.position + forward.normalized * 20f);
    }

    /// <summary>
    /// Vertical aim in radians for ground attacks without a target; it fades out after the last
    /// hit.
    /// </summary>
    private float FreeAim(Character aim)
    {
        if (!(Sim.State == Lanvevex.Sim.StateKind.Act && Sim.Act.Id.IsAttack
              && !Lanvevex.Sim.Player.IsJumpLanding(Sim.Act.Id.Kind) && !Sim.AirAttackState.HasValue)
            || aim != null) return 0f;
        float limit = Settings.FreeAimVertical.Value * Mathf.Deg2Rad;
        // Pitch is the arcsine of the look direction's height, clamped to the configured limit in
        // degrees.
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(_vp.GetLookDir().y, -1f, 1f)), -limit, limit);
        Lanvevex.Sim.ActionDef def = Sim.Act.Id.Def();
        float lastHit = def.Hits.Length != 0 ? def.Hits[def.Hits.Length - 1].To : 0f;
        // The fade ends at the move cancel when that comes more than a frame after the last hit,
        // else at the action's end; e.g. hits end at 20, end 30, frame 25 gives SmoothStep(0.5) =
        // 0.5, half the pitch.
        float end = def.CancelMove > lastHit + 1f ? def.CancelMove : def.Total;
        return pitch * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lastHit, end, Sim.Act.F)));
    }

    /// <summary>
    /// Yields living enemies, training dummies or PvP players within lock-on range and in sight.
    /// </summary>
    private IEnumerable<Character> LockCandidates()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == _vp || c.IsDead()) continue;
            // Non-enemies pass only as training dummies or players with PvP on.
            if (!BaseAI.IsEnemy(_vp, c) && c.GetFaction() != Character.Faction.TrainingDummy
                && !(c.IsPlayer() && c.IsPVPEnabled())) continue;
            // Any linecast hit that does not belong to the target blocks it.
            if (Physics.Linecast(_vp.GetEyePoint(), c.GetCenterPoint(), out RaycastHit hit, SightMask,
                    QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Character>() != c) continue;
            if (Vector3.Distance(c.transform.position, transform.position) <= Settings.LockOnRange.Value)
                yield return c;
        }
    }

    /// <summary>
    /// The stick must return below 0.3 before another push past 0.5 switches again; the mouse
    /// switches on a decaying sum of horizontal movement, with a 0.3 s wait.
    /// </summary>
    private void LockSwitching(bool input)
    {
        _switchWait -= Time.deltaTime;
        float stick = 0f;
        Gamepad pad = Gamepad.current;
        if (pad != null) stick = pad.rightStick.ReadValue().x;
        bool centred = Mathf.Abs(stick) < 0.3f;
        // With no target or input off, the flick resets and the stick state keeps tracking, so a
        // stick held over on lock does not switch at once.
        if (LockTarget == null || !input)
        {
            _flick = 0f;
            _stickCentred = centred;
            return;
        }
        Mouse mouse = Mouse.current;
        float dx = mouse != null ? mouse.delta.ReadValue().x : 0f;
        // The sum decays with a 0.15 s time constant, so only quick horizontal movement builds
        // past the threshold.
        _flick = _flick * Mathf.Exp(-Time.deltaTime / 0.15f) + dx;
        if (centred) _stickCentred = true;
        // The stick switch returns right away and does not wait on the mouse cooldown.
        if (_stickCentred && Mathf.Abs(stick) > 0.5f)
        {
            _stickCentred = false;
            SwitchTarget(stick > 0f ? 1 : -1);
            return;
        }
        // The flick is kept while below the threshold or cooling down.
        if (Mathf.Abs(_flick) < Settings.LockSwitchFlick.Value || _switchWait > 0f) return;
        int dir = _flick > 0f ? 1 : -1;
        _flick = 0f;
        _switchWait = 0.3f;
        SwitchTarget(dir);
    }

    /// <summary>
    /// Picks the candidate with the smallest flat turn from the current target in the direction of
    /// dir, over 1° and under 120°; a positive dir looks right.
    /// </summary>
    public void SwitchTarget(int dir)
    {
        if (LockTarget == null) return;
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : transform;
        Vector3 current = LockTarget.GetCenterPoint() - view.position;
        current.y = 0f;
        Character next = null;
        float best = 120f;
        foreach (Character c in LockCandidates())
        {
            if (c == LockTarget) continue;
            Vector3 to = c.GetCenterPoint() - view.position;
            // Candidates behind the camera are skipped.
            if (Vector3.Dot(to, view.forward) <= 0f) continue;
            to.y = 0f;
            // Multiplying by dir mirrors the angle, so one test serves both directions.
            float angle = Vector3.SignedAngle(current, to, Vector3.up) * dir;
            if (angle > 1f && angle < best)
            {
                best = angle;
                next = c;
            }
        }
        if (next != null)
        {
            LockTarget = next;
            Log.Add("lock: switched " + (dir > 0 ? "right" : "left") + " to " + next.name);
        }
    }

    /// <summary>
    /// Draws only on Repaint events, so the dot is drawn once per frame rather than once per GUI
    /// event.
    /// </summary>
    private void OnGUI()
    {
        if (!Active || !Settings.LockOnDot.Value || Event.current.type != EventType.Repaint
            || GameCamera.instance == null) return;
        Vector3? point = LockPoint();
        Camera cam = GameCamera.instance.GetComponent<Camera>();
        if (!point.HasValue || cam == null) return;
        // A z at or below zero means the point is behind the camera.
        Vector3 view = cam.WorldToViewportPoint(point.Value);
        if (view.z <= 0f) return;
        if (_dot == null) _dot = DotTexture(32);
        // At least 10 pixels, else a seventieth of screen height, e.g. 1080 gives about 15.4;
        // viewport y is flipped because GUI rows start at the top.
        float size = Mathf.Max(Screen.height / 70f, 10f);
        GUI.DrawTexture(new Rect(view.x * Screen.width - size / 2f, (1f - view.y) * Screen.height - size / 2f,
            size, size), _dot);
    }

    /// <summary>
    /// Builds a round dot: a light core, a dark rim, and an edge that fades out.
    /// </summary>
    private static Texture2D DotTexture(int n)
    {
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        float r = n / 2f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // d is the pixel centre's distance from the middle, as a fraction of the radius.
                float d = new Vector2(x + 0.5f - r, y + 0.5f - r).magnitude / r;
                // Alpha falls to zero over the outer eighth of the radius.
                float alpha = Mathf.Clamp01((1f - d) * 8f);
                // E.g. d = 0.5 gives core 0.96, nearly all light; d = 0.8 gives core 0, the dark
                // rim, at full alpha.
                float core = Mathf.Clamp01((0.62f - d) * 8f);
                Color c = Color.Lerp(new Color(0.1f, 0.08f, 0.05f, 0.75f), new Color(1f, 0.97f, 0.88f, 1f), core);
                c.a *= alpha;
                tex.SetPixel(x, y, c);
            }
        }
        tex.Apply();
        return tex;
    }

    public Vector3? LockPoint() => LockTarget != null ? LockTarget.GetCenterPoint() : null;

    /// <summary>
    /// Read-and-clear, so one queued recentre is taken by exactly one caller.
    /// </summary>
    public bool TakeRecenter()
    {
        bool recenter = _recenter;
        _recenter = false;
        return recenter;
    }
}
