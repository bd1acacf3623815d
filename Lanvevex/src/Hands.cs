/*
 * Lets the local player hold a one- or two-handed weapon in the left hand by patching the game's
 * equip, hand-redraw, inventory-load and pickup methods through Harmony. Each prefix sets a static
 * flag (_showingLeft, _loading, _pickingUp) that its postfix clears, and WantsLeft reads these
 * flags to decide whether an equip goes left. EquipLeft then writes the item straight into the
 * private left-hand field. Left-hand weapons carry LeftMark in their custom data, so equipping on
 * inventory load can send them back to the left hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Lanvevex
{
  internal static class Hands
  {
    /// <summary>
    /// Key stored in an item's custom data while it is held left as a hand weapon; EquipLeft adds
    /// it, and it is removed when the item leaves the left hand or ends up in the right.
    /// </summary>
    public const string LeftMark = "lanvevex.left";
    /// <summary>
    /// Direct references to Humanoid's private hand fields, so the code can read and overwrite them
    /// without going through the game's equip logic.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    /// <summary>
    /// Looked up by name; each call site uses ?. so a missing method is skipped rather than
    /// invoked.
    /// </summary>
    private static readonly MethodInfo ShowHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
    private static readonly MethodInfo SetupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
    private static readonly MethodInfo TriggerEquipEffect = AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");
    /// <summary>
    /// Holds the item hidden in the left hand only between ShowPrefix and ShowPostfix.
    /// </summary>
    private static ItemDrop.ItemData _showingLeft;
    private static bool _loading;
    private static bool _pickingUp;
    /// <summary>
    /// True while EquipLeft runs its own redraw, so equips inside it ignore the modifier key.
    /// </summary>
    private static bool _drawing;

    private static ItemDrop.ItemData.ItemType Type(ItemDrop.ItemData i) => i.m_shared.m_itemType;

    /// Weapons held as a pair: unarmed-skill weapons, dual attacks, or a prefab with an attach_skin.
    public static bool IsPair(ItemDrop.ItemData i) => i != null && (i.m_shared.m_skillType == Skills.SkillType.Unarmed
      || (i.m_shared.m_attack?.m_attackAnimation ?? "").Contains("dual")
      || (i.IsWeapon() && i.m_dropPrefab != null && i.m_dropPrefab.transform.Find("attach_skin") != null));

    public static bool IsHandWeapon(ItemDrop.ItemData i)
    {
      // A pair-held weapon never counts, even though its type is one- or two-handed;
      // Controller.Playable also has to accept it.
      return i != null && (Type(i) == ItemDrop.ItemData.ItemType.OneHandedWeapon || Type(i) == ItemDrop.ItemData.ItemType.TwoHandedWeapon)  && !IsPair(i) && Controller.Playable(i);
    }

    public static bool IsLeftWeapon(ItemDrop.ItemData left)
    {
      return IsHandWeapon(left);
    }

    private static bool IsOffHand(ItemDrop.ItemData i)
    {
      // A hand weapon counts as off-hand too, so a left-hand weapon is kept when another hand
      // weapon is equipped.
      return i != null && (Type(i) == ItemDrop.ItemData.ItemType.Shield || Type(i) == ItemDrop.ItemData.ItemType.Torch || IsHandWeapon(i));
    }

    public static void Apply(Harmony h)
    {
      Patch(h, typeof(Humanoid), "EquipItem", nameof(EquipPrefix), nameof(EquipPostfix));
      Patch(h, typeof(Humanoid), "ShowHandItems", nameof(ShowPrefix), nameof(ShowPostfix));
      Patch(h, typeof(Player), "EquipInventoryItems", nameof(LoadPrefix), nameof(LoadPostfix));
      Patch(h, typeof(Humanoid), "Pickup", nameof(PickupPrefix), nameof(PickupPostfix));
    }

    /// <summary>
    /// A patch that can't be found or applied is reported and skipped, so the other patches still
    /// go in.
    /// </summary>
    private static void Patch(Harmony h, Type type, string method, string prefix, string postfix)
    {
      try
      {
        MethodInfo m = AccessTools.Method(type, method);
        if (m == null) { Plugin.Report($"patch: {type.Name}.{method} not found (no left-hand weapons)"); return; }
        h.Patch(m, prefix: new HarmonyMethod(typeof(Hands), prefix), postfix: new HarmonyMethod(typeof(Hands), postfix));
      }
      catch (Exception ex)
      {
        Plugin.Report($"patch: {type.Name}.{method} failed: {ex.Message}");
      }
    }

    /// <summary>Keeps the hand items as they are while the local player's attack runs; otherwise notes the
    /// hidden left item so that its redraw goes back to the left hand.</summary>
    private static bool ShowPrefix(Humanoid __instance)
    {
      // Returning false skips the game's redraw, so the hands stay as they are mid-attack; Harmony
      // still runs the postfix, which clears _showingLeft.
      if (__instance == Player.m_localPlayer && Controller.Local != null && Controller.Local.Attacking) return false;
      _showingLeft = HiddenLeft(__instance);
      return true;
    }

    private static void ShowPostfix()
    {
      _showingLeft = null;
    }

    private static void LoadPrefix() => _loading = true;

    private static void PickupPrefix() => _pickingUp = true;

    private static void PickupPostfix() => _pickingUp = false;

    private static void LoadPostfix() => _loading = false;

    private static bool WantsLeft(ItemDrop.ItemData item)
    {
      if (!IsHandWeapon(item) || !Settings.Enabled.Value) return false;
      // A hidden left item, or one marked left while loading, goes back to the left hand.
      if (ReferenceEquals(item, _showingLeft) || _loading && item.m_customData.ContainsKey(LeftMark)) return true;
      // Checked after the hidden-item and load cases, so EquipLeft's own redraw can still put the
      // hidden left item back but never reads the modifier.
      if (_drawing) return false;
      // While loading or picking up, a held modifier does not redirect the equip.
      return !_loading && !_pickingUp && Bindings.ModifierHeld();
    }

    /// <summary>
    /// Items taken out of a hand by EquipPrefix and handed to EquipPostfix through Harmony's
    /// __state.
    /// </summary>
    public struct Kept { public ItemDrop.ItemData Left, Right; }

    /// <summary>Holding the modifier on a hand weapon equips it to the left hand, and a torch goes left beside
    /// a hand weapon. A hand weapon keeps the off-hand item, and a shield keeps the hand weapon in the right
    /// hand: both are put back after the game's equip.</summary>
    private static bool EquipPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects,
      ref bool __result, out Kept __state)
    {
      // Harmony passes this value to the postfix, which also runs when the prefix returns false;
      // left at default, both fields are null and nothing is put back.
      __state = default;
      if (__instance is not Player p || p != Player.m_localPlayer || item == null || !Settings.Enabled.Value)
        return true;
      if (WantsLeft(item))
      {
        Patches.UseEquipped = true;
        // The game's EquipItem is skipped, and EquipLeft's result becomes its return value.
        __result = EquipLeft(p, item, triggerEquipEffects);
        return false;
      }
      ItemDrop.ItemData left = LeftItem(p);
      ItemDrop.ItemData right = RightItem(p);
      // Example: with a right-hand axe that passes IsHandWeapon, equipping a torch goes straight
      // to the left hand.
      if (Type(item) == ItemDrop.ItemData.ItemType.Torch && IsHandWeapon(right))
      {
        __result = EquipLeft(p, item, triggerEquipEffects);
        return false;
      }
      // Clearing the field hides the left item from the game's equip so it isn't displaced; the
      // postfix restores it.
      if (IsHandWeapon(item) && left != null && !ReferenceEquals(left, item) && IsOffHand(left))
      {
        __state.Left = left;
        LeftItem(p) = null;
      }
      if (Type(item) == ItemDrop.ItemData.ItemType.Shield && IsHandWeapon(right))
      {
        __state.Right = right;
        RightItem(p) = null;
      }
      return true;
    }

    /// Puts the kept items back into hands the game's equip left empty.
    private static void EquipPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, Kept __state)
    {
      bool putBack = false;
      if (__state.Left != null)
      {
        // Restored only if the game left the left hand empty and didn't move the same item into
        // the right hand; otherwise its equipped flag follows the real state and it loses the left
        // mark.
        if (LeftItem(__instance) == null && !ReferenceEquals(RightItem(__instance), __state.Left))
        {
          LeftItem(__instance) = __state.Left;
          __state.Left.m_equipped = true;
        }
        else
        {
          __state.Left.m_equipped = __instance.IsItemEquiped(__state.Left);
          __state.Left.m_customData.Remove(LeftMark);
        }
        putBack = true;
      }
      if (__state.Right != null)
      {
        if (RightItem(__instance) == null && !ReferenceEquals(LeftItem(__instance), __state.Right))
        {
          RightItem(__instance) = __state.Right;
          __state.Right.m_equipped = true;
        }
        else
        {
          __state.Right.m_equipped = __instance.IsItemEquiped(__state.Right);
        }
        putBack = true;
      }
      if (putBack)
      {
        // Rebuilds the visible equipment after the hand fields were written directly.
        SetupEquipment?.Invoke(__instance, null);
      }
      // An item that ended up in the right hand is no longer a left-hand weapon.
      if (__result && item != null && ReferenceEquals(RightItem(__instance), item))
      {
        item.m_customData.Remove(LeftMark);
      }
    }

    /// <summary>Equips the item to the left hand, marking a hand weapon in its custom data.</summary>
    private static bool EquipLeft(Player p, ItemDrop.ItemData item, bool effects)
    {
      // Already in the left hand: nothing changes, and false is returned.
      if (p.IsItemEquiped(item) && ReferenceEquals(LeftItem(p), item)) return false;
      // Refused when the item is not in the inventory, during an attack or dodge, or when it uses
      // durability and has none left.
      if (!p.GetInventory().ContainsItem(item) || p.InAttack() || p.InDodge() || (item.m_shared.m_useDurability && item.m_durability <= 0))
      {
        return false;
      }
      // Sheathed items are drawn first: the hidden left item is dropped and unmarked (unless it is
      // the item being equipped), then the game redraws the rest.
      if (HiddenLeft(p) != null || HiddenRight(p) != null)
      {
        ItemDrop.ItemData removing = HiddenLeft(p);
        HiddenLeft(p) = null;
        if (removing != null && !ReferenceEquals(removing, item))
        {
          removing.m_equipped = false;
          removing.m_customData.Remove(LeftMark);
        }
        _drawing = true;
        try
        {
          // Each parameter gets its declared default, or null when it has none.
          ShowHandItems?.Invoke(p, ShowHandItems.GetParameters().Select((ParameterInfo a) => a.HasDefaultValue ? a.DefaultValue : null).ToArray());
        }
        finally
        {
          _drawing = false;
        }
      }
      // An item moving from the right hand to the left leaves the right hand first, without
      // effects.
      if (ReferenceEquals(RightItem(p), item)) p.UnequipItem(item, false);
      p.UnequipItem(LeftItem(p), effects);
      ItemDrop.ItemData right = RightItem(p);
      // A right item that is neither a hand weapon nor of one-handed type, such as a two-handed
      // pair weapon, is unequipped before the left item goes in.
      if (right != null && !IsHandWeapon(right) && Type(right) != ItemDrop.ItemData.ItemType.OneHandedWeapon) p.UnequipItem(right, effects);
      LeftItem(p) = item;
      item.m_equipped = true;
      if (IsHandWeapon(item))
      {
        // Only hand weapons get the mark; a torch sent left does not.
        item.m_customData[LeftMark] = "1";
      }
      SetupEquipment?.Invoke(p, null);
      if (effects)
      {
        TriggerEquipEffect?.Invoke(p, new object[] { item });
      }
      return true;
    }

    /// <summary>Unequips a left-hand weapon, or the left item beside a two-handed weapon.</summary>
    public static void Release(Player p)
    {
      ItemDrop.ItemData left = LeftItem(p); ItemDrop.ItemData right = RightItem(p);
      // A left-hand weapon is unequipped and unmarked, and nothing else is touched.
      if (IsLeftWeapon(left))
      {
        p.UnequipItem(left, false);
        left.m_customData.Remove(LeftMark);
        return;
      } 
      // Otherwise, a left item beside a two-handed right weapon is unequipped.
      if (left != null && right != null && Type(right) == ItemDrop.ItemData.ItemType.TwoHandedWeapon) p.UnequipItem(left, false);
    }
  }
}
