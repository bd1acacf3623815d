// Stand-in for the game's skills, status effects and the status effect manager (SEMan). Plain; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Unarmed,
        Jump,
        Sneak,
        Run,
        Dodge
    }

    readonly Dictionary<SkillType, float> _levels = new();

    /// <summary>A skill by enum name, or by the absolute name hash for a skill the enum does not list.</summary>
    static SkillType Parse(string name) => Enum.TryParse(name, true, out SkillType t) ? t : (SkillType)Math.Abs(name.GetStableHashCode());

    public float GetSkillLevel(SkillType skillType) => _levels.TryGetValue(skillType, out var level) ? level : 0f;

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    /// <summary>The skill factor with a random spread, from 0.4 to 1 of a hit's full strength.</summary>
    public float GetRandomSkillFactor(SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        return Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(factor + UnityEngine.Random.Range(-0.15f, 0.15f)));
    }

    /// <summary>
    /// This stub adds a flat 0.1 per unit of factor, capped at 100. In the game, the gain depends
    /// on the skill's increase step and its current level, and a level-up is announced.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f) => _levels[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + 0.1f * factor);

    /// <summary>
    /// The showMessage argument is ignored here, so raising a skill this way is silent. The game
    /// shows a message for it.
    /// </summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        var t = Parse(name);
        _levels[t] = Mathf.Clamp(GetSkillLevel(t) + value, 0f, 100f);
    }

    public void CheatResetSkill(string name) => _levels[Parse(name)] = 0f;
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    public EffectList m_startEffects = new();
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
}

/// <summary>Poison: the damage left is dealt a share at a time, once a second.</summary>
public class SE_Poison : StatusEffect
{
    public float m_damageLeft;
    public float m_damagePerHit;
    public float m_damageInterval = 1f;
    float _timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if ((_timer += dt) < m_damageInterval || m_damageLeft <= 0f) return;
        _timer = 0f;
        var hit = new HitData { m_point = m_character.GetCenterPoint(), m_dodgeable = false, m_blockable = false };
        hit.m_damage.m_poison = Mathf.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.Damage(hit);
    }
}

public class SE_Harpooned : StatusEffect
{
}

/// <summary>A character's running status effects.</summary>
public class SEMan
{
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    readonly Character _character;
    readonly List<StatusEffect> _effects = new();

    public SEMan(Character character)
    {
        _character = character;
    }

    /// <summary>Starts the effect of that name from ObjectDB, or resets the running one.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long characterID = 0)
    {
        var running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        var source = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (source == null) return null;
        var effect = UnityEngine.Object.Instantiate(source);
        effect.name = source.name;
        _effects.Add(effect);
        effect.Setup(_character);
        return effect;
    }

    public StatusEffect GetStatusEffect(int hash) => _effects.Find(e => e.NameHash() == hash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public List<StatusEffect> GetStatusEffects() => _effects;

    public void Update(float dt)
    {
        foreach (var effect in _effects.ToArray()) effect.UpdateStatusEffect(dt);
        _effects.RemoveAll(e => e.IsDone());
    }

    /// <summary>
    /// These modifiers do nothing in this stub, so every ref value comes back exactly as given. In
    /// the game, each running status effect gets to adjust it.
    /// </summary>
    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public void ModifyStaminaRegen(ref float staminaRegen) { }
    public void ModifyWalkVelocity(ref Vector3 vel) { }

    /// <summary>
    /// Clamping at zero is the only change made here. No running effect alters the stamina cost.
    /// </summary>
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        if (minZero) staminaUse = Mathf.Max(0f, staminaUse);
    }
}
