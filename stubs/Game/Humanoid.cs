// Stand-in for the game's Humanoid: inventory, hand equipment, blocking and the vanilla attack. Plain; not the game's code.
using UnityEngine;

public class Humanoid : Character
{
    const float ParryWindow = 0.25f;

    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public EffectList m_blockEffects = new();
    public EffectList m_perfectBlockEffect = new();
    public float m_blockStaminaDrain = 10f;

    // Read and written by name from outside.
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;

    public Inventory m_inventory = new("Inventory", 8, 4);
    public VisEquipment m_visEquipment;
    public float m_blockTimer = -1f;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!Owned()) return;
        if (m_currentAttack != null)
        {
            if (IsStaggering() || IsDead()) m_currentAttack = null;
            else
            {
                m_currentAttack.Update(dt);
                if (m_currentAttack.IsDone()) m_currentAttack = null;
            }
        }
        // The block timer runs from the moment the block is raised; -1 while it is down.
        m_blockTimer = IsBlocking() ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public virtual float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (var item in new[] { m_rightItem, m_leftItem, m_shoulderItem })
            if (item != null) sum += item.m_shared.m_movementModifier;
        return sum;
    }

    public float GetStaggerPercentage()
    {
        float max = GetMaxHealth() * m_staggerDamageFactor;
        return max > 0f ? Mathf.Clamp01(m_staggerDamage / max) : 0f;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_shoulderItem);

    /// <summary>Puts the item in its slot by type, clearing what the slot held.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) || item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                ClearRight();
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                ClearRight();
                ClearLeft();
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                ClearLeft();
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow) ClearRight();
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    void ClearRight()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_hiddenRightItem, false);
    }

    void ClearLeft()
    {
        UnequipItem(m_leftItem, false);
        UnequipItem(m_hiddenLeftItem, false);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_hiddenRightItem, false);
        UnequipItem(m_hiddenLeftItem, false);
    }

    /// <summary>Sheathes the hand items: they stay equipped and hang on the back.</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        // The animation argument is ignored in this stub, so the swap to the back happens at once;
        // the game plays a sheathe animation.
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return;
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        SetupEquipment();
    }

    /// <summary>Draws the sheathed items back into the hands.</summary>
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        // As in HideHandItems, the animation argument is ignored here and the items return to the
        // hands at once, with no draw animation.
        var right = m_hiddenRightItem;
        var left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) right.m_equipped = false;
        if (left != null) left.m_equipped = false;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
        SetupEquipment();
    }

    public void SetupEquipment() => SetupVisEquipment(m_visEquipment);

    /// <summary>Tells the visuals what each hand and the back hold.</summary>
    public void SetupVisEquipment(VisEquipment vis)
    {
        if (vis == null) return;
        vis.SetRightItem(Prefab(m_rightItem), m_rightItem?.m_quality ?? 0);
        vis.SetLeftItem(Prefab(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
        vis.SetRightBackItem(Prefab(m_hiddenRightItem));
        vis.SetLeftBackItem(Prefab(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0);
        vis.SetShoulderItem(Prefab(m_shoulderItem), 0);
    }

    static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    /// <summary>
    /// TriggerEquipEffect has an empty body in this stub, so equipping plays no effect; the game's
    /// Humanoid plays the item's equip effects.
    /// </summary>
    public void TriggerEquipEffect(ItemDrop.ItemData item)
    {
    }

    public override bool InAttack() => m_currentAttack != null;

    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering() || InDodge()) return false;
        var weapon = GetCurrentWeapon();
        var attack = (secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public override bool IsBlocking() => m_blocking && !InAttack() && !InDodge() && !IsStaggering() && !IsDead() && GetCurrentBlocker() != null;

    /// <summary>
    /// A block from the front: the blocker's power takes the damage, the rest goes through. Raised within the
    /// parry window it is a perfect block, which staggers the attacker.
    /// </summary>
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer >= 0f && m_blockTimer < ParryWindow && blocker.m_shared.m_timedBlockBonus > 1f;
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float damage = hit.GetTotalDamage();
        float held = Mathf.Min(damage, power);
        UseStamina(m_blockStaminaDrain);
        AddStaggerDamage(parry ? 0f : held, new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized);
        hit.m_damage.Modify(damage > 0f ? (damage - held) / damage : 0f);
        hit.m_staggerMultiplier = 0f;
        hit.m_pushForce *= parry ? 0f : 0.5f;
        (parry ? m_perfectBlockEffect : m_blockEffects).Create(hit.m_point, Quaternion.identity);
        if (parry && attacker != null) attacker.Stagger(-hit.m_dir);
        RaiseSkill(Skills.SkillType.Blocking);
        return true;
    }

    /// <summary>Turns the body to face what it interacts with.</summary>
    public void DoInteractAnimation(GameObject obj)
    {
        var dir = obj.transform.position - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    /// <summary>Takes an item lying in the world into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay)
    {
        // autoPickupDelay is ignored in this stub; the game uses it to keep a freshly dropped item
        // from being picked up straight away.
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead()) return false;
        var item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null && ObjectDB.instance != null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(go.name.Replace("(Clone)", ""));
        if (!m_inventory.AddItem(item)) return false;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && item.IsWeapon() && m_rightItem == null) EquipItem(item);
        return true;
    }
}
