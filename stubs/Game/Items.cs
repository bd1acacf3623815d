// Stand-in for the game's items, inventory, attacks, hits and effect lists. Plain; not the game's code.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Torch,
            Shoulder
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public float m_movementModifier;
            public float m_attackStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_runStaminaModifier;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 1f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public int m_toolTier;
            public float m_blockPower = 10f;
            public float m_timedBlockBonus = 1.5f;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public int m_hitVariant = -1;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public EffectList m_hitEffect = new();
            public EffectList m_hitTerrainEffect = new();
            public EffectList m_startEffect = new();
            public EffectList m_triggerEffect = new();
            public EffectList m_trailStartEffect = new();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        /// <summary>A new entry sharing m_shared, with its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Torch;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // This stub's tooltip holds only the name, total damage, durability and quality;
            // crafting, worldLevel, stackOverride and appending are ignored, unlike the game's far
            // fuller tooltip.
            var text = new StringBuilder();
            text.Append(item.m_shared.m_name).Append('\n');
            var damage = item.GetDamage();
            if (damage.GetTotalDamage() > 0f) text.Append("Damage: ").Append(damage.GetTotalDamage().ToString("0")).Append('\n');
            if (item.m_shared.m_useDurability) text.Append("Durability: ").Append(item.m_durability.ToString("0")).Append('/').Append(item.GetMaxDurability().ToString("0")).Append('\n');
            text.Append("Quality: ").Append(qualityLevel);
            return text.ToString();
        }
    }
}

/// <summary>The items a character carries, in a grid.</summary>
public class Inventory
{
    public int m_width;
    public int m_height;
    readonly List<ItemDrop.ItemData> _items = new();

    public Inventory(string name, int w, int h)
    {
        // The name argument is not stored in this stub.
        m_width = w;
        m_height = h;
    }

    /// <summary>Fills a stack of the same item first, then takes a free slot.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var had in _items)
            {
                if (had.m_shared.m_name != item.m_shared.m_name || had.m_quality != item.m_quality || had.m_stack + item.m_stack > had.m_shared.m_maxStackSize) continue;
                had.m_stack += item.m_stack;
                return true;
            }
        }
        for (int y = 0; y < m_height; y++)
        for (int x = 0; x < m_width; x++)
        {
            if (_items.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) continue;
            item.m_gridPos = new Vector2i(x, y);
            _items.Add(item);
            return true;
        }
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => _items.Remove(item);

    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    public List<ItemDrop.ItemData> GetEquippedItems() => _items.FindAll(i => i.m_equipped);
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit
    }

    public enum DamageModifier
    {
        Normal,
        Immune
    }

    public struct DamageModifiers
    {
        public DamageModifier m_frost;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public int m_toolTier;
    public short m_itemLevel;
    public float m_itemWorldLevel;
    public int m_variant;
    public int m_statusEffectHash;
    public float m_healthReturn;
    public float m_eitrAdd;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker() => HaveAttacker() ? Character.GetAllCharacters().Find(c => c != null && c.GetZDOID() == m_attacker) : null;
}

/// <summary>Effect prefabs made together at a point.</summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled prefab at the point, under baseParent when one is given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID? rpcSenderId = null)
    {
        // variant and rpcSenderId are ignored in this stub; each enabled prefab is simply
        // instantiated.
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>One swing or shot of a weapon: its data, and the vanilla melee hit it deals.</summary>
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Area
    }

    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 firstPoint;
        public int count;
    }

    /// <summary>
    /// This stub times every attack on a fixed clock, with the hit at half of this duration; the
    /// game triggers hits from events in the attack animation.
    /// </summary>
    const float Duration = 0.8f;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_attackOriginJoint = "";
    public float m_attackStamina = 10f;
    public float m_attackAdrenaline = 1f;
    public float m_attackEitrAdd;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackHealthReturnHit;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_attackHitNoise = 30f;
    public bool m_consumeItem;
    public float m_damageMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectileBursts = 1;
    public float m_launchAngle;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public GameObject m_spawnOnTrigger;
    public EffectList m_hitEffect = new();
    public EffectList m_hitTerrainEffect = new();
    public EffectList m_startEffect = new();
    public EffectList m_triggerEffect = new();
    public EffectList m_trailStartEffect = new();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    float _time;
    bool _triggered;
    static readonly Collider[] Overlap = new Collider[64];

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!character.HaveStamina(m_attackStamina)) return false;
        m_character = character;
        m_weapon = weapon;
        character.UseStamina(m_attackStamina);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        return true;
    }

    public bool IsDone() => _time >= Duration;

    /// <summary>The hit lands halfway through the swing.</summary>
    public void Update(float dt)
    {
        _time += dt;
        if (_triggered || _time < Duration * 0.5f) return;
        _triggered = true;
        var t = m_character.transform;
        m_triggerEffect.Create(t.position, t.rotation);
        if (m_attackProjectile != null)
        {
            var shot = UnityEngine.Object.Instantiate(m_attackProjectile, t.position + Vector3.up * m_attackHeight + t.forward * 0.5f, t.rotation);
            shot.GetComponent<IProjectile>()?.Setup(m_character, t.forward * m_projectileVel, m_attackHitNoise, NewHit(t.forward), m_weapon, null);
            return;
        }
        DoMeleeAttack();
    }

    void DoMeleeAttack()
    {
        var t = m_character.transform;
        var centre = t.position + Vector3.up * m_attackHeight + t.forward * (m_attackRange * 0.5f);
        var hits = new List<HitPoint>();
        int n = Physics.OverlapSphereNonAlloc(centre, m_attackRange * 0.5f + m_attackRayWidth, Overlap, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var go = Projectile.FindHitObject(Overlap[i]);
            if (go == null || go == m_character.gameObject) continue;
            var point = Overlap[i].ClosestPoint(centre);
            AddHitPoint(hits, go, Overlap[i], point, Vector3.Distance(point, centre), false);
        }
        foreach (var hit in hits)
        {
            var target = hit.go.GetComponent<IDestructible>();
            if (target == null) continue;
            var data = NewHit(t.forward);
            data.m_point = hit.firstPoint;
            data.m_hitCollider = hit.collider;
            target.Damage(data);
            m_hitEffect.Create(hit.firstPoint, Quaternion.identity);
        }
    }

    HitData NewHit(Vector3 dir)
    {
        var data = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_dir = dir,
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_staggerMultiplier = m_staggerMultiplier,
            m_dodgeable = m_weapon.m_shared.m_dodgeable,
            m_blockable = m_weapon.m_shared.m_blockable,
            m_skill = m_weapon.m_shared.m_skillType,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        data.m_damage.Modify(m_damageMultiplier);
        data.SetAttacker(m_character);
        return data;
    }

    /// <summary>One entry per object hit; a new entry is reported true.</summary>
    public bool AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        var had = list.Find(h => h.go == go);
        if (had != null && !multiCollider)
        {
            had.count++;
            return false;
        }
        list.Add(new HitPoint { go = go, collider = collider, firstPoint = point, count = 1 });
        return true;
    }
}

public class ItemStand : MonoBehaviour
{
    /// <summary>The item's held model: its child named "attach".</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        var attach = item.transform.Find("attach");
        return attach != null ? attach.gameObject : null;
    }

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab;
}
