using Lanvevex.Sim;
using UnityEngine;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// The held items as the data's weapons and a default grip; false for an item that is not
    /// playable.
    /// </summary>
    bool Map(ItemDrop.ItemData right, ItemDrop.ItemData left, out int weapon, out int other, out Grip grip)
    {
        grip = Grip.OneHand;
        other = -1;
        if (right == null)
        {
            // Bare hands play the BareHands class; a class that needs something held gives the fist.
            weapon = Weapon(Settings.ClassFor("BareHands") ?? "Fist");
            if (!Handless(weapon)) weapon = ErData.FIST;
        }
        else if (Playable(right)) weapon = Weapon(MovesetClass(right));
        else { weapon = -1; return false; }
        // A pair, or one item in both hands, is the one weapon in both hands.
        if (Hands.IsPair(right) || right != null && ReferenceEquals(left, right)) { other = weapon; return true; }
        if (left == null)
        {
            // An empty left hand is the bare hands' other hand, or a fist beside a weapon. A
            // Valheim two-hander held alone is held in both hands.
            other = right == null ? weapon : ErData.FIST;
            if (right != null && IsTwoHanded(right)) grip = Grip.TwoHandRight;
            return true;
        }
        ItemDrop.ItemData.ItemType type = left.m_shared.m_itemType;
        other = type == ItemDrop.ItemData.ItemType.Shield ? ErData.SHIELD
            : type == ItemDrop.ItemData.ItemType.Torch ? ErData.TORCH
            : Playable(left) ? Weapon(MovesetClass(left)) : -1;
        return other >= 0;
    }

    /// <summary>
    /// A pick plays the pickup clip PickupSpeed times as fast (as long as Valheim's interaction
    /// without the clip) and holds the player to a walk for Valheim's own pickup slowdown; a feed
    /// holds it through Valheim's interaction. Keeps the chooser's pickup frame.
    /// </summary>
    bool Picking
    {
        get
        {
            float since = Time.time - Mathf.Max(_pickupStart, _feedStart);
            float frames = _chooser != null ? _chooser.PickupFrames : 0f;
            float length = frames > 0f ? frames / (30f * PickupSpeed) : VanillaInteract;
            if (_chooser != null) _chooser.PickupAt = since < length ? since * 30f * PickupSpeed : -1f;
            return Time.time - _pickupStart < VanillaPickupWalk || Time.time - _feedStart < VanillaInteract;
        }
    }

    internal void PickedUp() => _pickupStart = Time.time;

    /// <summary>At a fire, smelter or cooking station the body keeps the facing the game gave it.</summary>
    internal void Fed(float yaw)
    {
        Sim.Yaw = Space.YawToSim(yaw);
        _yawFrom = _yawTo = yaw;
        _feedStart = Time.time;
    }

    /// <summary>
    /// While invincible, or carried up by a skill, the body passes through characters and does
    /// not stand on them.
    /// </summary>
    void Ghost()
    {
        bool ghost = Sim.Invincible() || SkillAirborne();
        if (ghost == _level.Ghost) return;
        _level.Ghost = ghost;
        _body.excludeLayers = ghost ? GhostLayers : 0;
    }

    /// <summary>
    /// Raptor of the Mists: its crouch (part 1) summons the raptor, which lifts the player (part 2)
    /// at the crouch's frame RaptorTo (or its end), or at once when a hit lands between RaptorFrom
    /// and RaptorTo (Incoming). An attack press, the end of the carry or RaptorMore seconds let go
    /// RaptorPeak up, falling RaptorGravity times as fast as a jump, so the press plays a plunging
    /// attack.
    /// </summary>
    void RaptorAir(bool attackPressed)
    {
        int part = RaptorPart();
        if (part == 1 && Sim.Act.F >= Mathf.Min(RaptorTo, Sim.Act.Id.Def().Total - 1f)) { Lift(); part = RaptorPart(); }
        if (!_raptorUp) return;
        // A hit, a death or a dodge that ends the carry ends the lift with it.
        if (part != 2) { _raptorUp = false; return; }
        if (!attackPressed && Time.time < _catchUpUntil && Sim.Act.F < Sim.Act.Id.Def().Total - 1f) return;
        _raptorUp = false;
        Sim.TakeToAir(RaptorPeak, 0f, RaptorGravity);
        Log.Add("raptor: let go");
    }

    /// <summary>1 while Raptor of the Mists crouches, 2 while the raptor carries; 0 otherwise.</summary>
    int RaptorPart()
    {
        int skill = Sim.State == StateKind.Act ? Sim.Act.Id.Skill : -1;
        return skill >= 0 && skill < ErData.Skills.Length && ErData.Skills[skill].Name == "Raptor of the Mists"
            ? Lanvevex.Sim.Player.ChainPart(Sim.Act.Id) : 0;
    }

    /// <summary>The raptor takes the player up, when the carry has data and can be paid.</summary>
    bool Lift()
    {
        if (!Sim.Escape()) return false;
        _raptorUp = true;
        _catchUpUntil = Time.time + RaptorMore;
        Log.Add("raptor: lifted");
        return true;
    }

    /// <summary>Valheim's guardian-power animation holds the body, so no input is gathered.</summary>
    bool Powering() => _animator != null && _animator.isInitialized
        && _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == GuardianPowerState;

    /// <summary>
    /// Carried by the raptor, or lifted by a skill's own motion more than a jump's 0.35 m clear of
    /// the ground.
    /// </summary>
    bool SkillAirborne() => _raptorUp || Sim != null && Sim.State == StateKind.Act && Sim.Act.Id.Skill >= 0
        && ErData.Action(Sim.Act.Id) is { } def && def.UpAt(Sim.Act.F) > 0.35f;
}
