// Stand-in for the game's Character: health, stagger, damage, ground contact and the per-step motion. Plain; not the game's code.
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
}

public class Character : MonoBehaviour, IDestructible, IMonoUpdater
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Boss,
        TrainingDummy
    }

    static readonly List<Character> s_characters = new();
    static readonly RaycastHit[] s_groundHits = new RaycastHit[16];
    static int s_groundMask;
    const float StaggerTime = 1f;

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_swimDepth = 1.5f;
    public float m_staggerDamageFactor = 0.4f;
    public float m_enemyAdrenalineMultiplier = 1f;
    public float m_deepSnowSlowMax = 0.5f;
    public float m_deepSnowSlowStartHeight = 0.2f;
    public float m_deepSnowSlowMaxHeight = 0.8f;
    public GameObject m_deepSnowWalkObj;
    public float m_deepSnowWalkObjDist = 1f;
    public float m_skatingControl = 0.2f;
    public float m_skatingControlRun = 0.2f;
    public float m_skatingBreaking = 0.1f;
    public float m_slipperyControl = 0.3f;
    public float m_slipperyControlRun = 0.3f;
    public float m_slipperyBreaking = 0.1f;
    public float m_snowWalkPieceDist = 1f;
    public float m_snowWalkPieceMin = 0.1f;
    public float m_snowWalkPieceRadius = 0.5f;
    public float m_snowWalkPieceRemove = 0.1f;
    public EffectList m_snowWalkPiecelEffect = new();
    public EffectList m_hitEffects = new();
    public EffectList m_deathEffects = new();
    public EffectList m_jumpEffects = new();
    public HitData.DamageModifiers m_damageModifiers;

    // The body's state, read and written by name from outside.
    public bool m_groundContact;
    public Vector3 m_groundContactNormal = Vector3.up;
    public Vector3 m_groundContactPoint;
    public Collider m_lowestContactCollider;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude = -10000f;
    public Vector3 m_rootMotion;
    public Vector3 m_currentVel;
    public Vector3 m_pushForce;
    public bool m_running;
    public bool m_walking;
    public float m_jumpTimer;
    public bool m_sliding;
    public bool m_wallRunning;
    public bool m_iceShoes;
    public bool m_skating;
    public Heightmap.Biome m_lastBiome;
    public Heightmap m_lastHeightmap;
    public Vector3 m_lastGroundHeight;
    public Vector3 m_lastDeepSnowWalkPos;
    public Vector3 m_lastSnowPieceRemove;
    public GameObject m_visual;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public float m_hp;
    public bool m_dead;
    public float m_staggerDamage;
    public float m_staggerTimer;
    public float m_freezeFrameTimer;
    public float m_noiseRange;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_queuedDodgeDir;
    public bool m_run;
    public bool m_walk;
    public bool m_crouch;
    public bool m_blocking;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(true);
        m_visual = m_animator != null ? m_animator.gameObject : gameObject;
        m_seman = new SEMan(this);
        m_hp = m_health;
        m_lookDir = transform.forward;
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool Owned() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    /// <summary>One physics step, run by MonoUpdaters: status effects, stagger, ground contact, then motion.</summary>
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!Owned()) return;
        m_seman.Update(dt);
        m_jumpTimer += dt;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_freezeFrameTimer > 0f) m_freezeFrameTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * m_staggerDamageFactor * 0.2f * dt);
        UpdateGroundContact(dt);
        UpdateMotion(dt);
    }

    /// <summary>
    /// Takes the contact found since the last step (by the motion's probe, or set from outside): touching down
    /// ends the fall and charges fall damage over 4 m. The contact is then cleared for the next step.
    /// </summary>
    public void UpdateGroundContact(float dt)
    {
        var pos = transform.position;
        if (!m_groundContact)
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, pos.y);
            return;
        }
        m_groundContact = false;
        m_lastGroundTouch = 0f;
        m_lastHeightmap = m_lowestContactCollider != null ? m_lowestContactCollider.GetComponent<Heightmap>() : null;
        m_lastGroundHeight = m_groundContactPoint;
        float fall = m_maxAirAltitude - pos.y;
        m_maxAirAltitude = pos.y;
        if (fall <= 4f || IsDead()) return;
        var hit = new HitData { m_point = pos, m_dir = Vector3.down, m_dodgeable = false, m_blockable = false };
        hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        Damage(hit);
    }

    /// <summary>A short sphere cast below the feet, ignoring the character's own colliders.</summary>
    void ProbeGround()
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float radius = m_collider != null ? m_collider.radius * 0.9f : 0.3f;
        int n = Physics.SphereCastNonAlloc(transform.position + Vector3.up * (radius + 0.3f), radius, Vector3.down, s_groundHits, 0.4f, s_groundMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        m_groundContact = false;
        for (int i = 0; i < n; i++)
        {
            var hit = s_groundHits[i];
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue;
            best = hit.distance;
            m_groundContact = true;
            m_groundContactPoint = hit.point;
            m_groundContactNormal = hit.normal;
            m_lowestContactCollider = hit.collider;
        }
        if (m_body.linearVelocity.y > 1f) m_groundContact = false;
    }

    /// <summary>The game's own motion: the body is moved from the controls.</summary>
    public void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        ProbeGround();
        float speed = m_crouch ? m_crouchSpeed : m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        speed *= 1f + (this is Humanoid h ? h.GetEquipmentMovementModifier() : 0f);
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        var dir = InDodge() ? m_queuedDodgeDir : m_moveDir;
        if (InDodge()) speed = m_runSpeed;
        if (IsDead() || IsStaggering() || m_freezeFrameTimer > 0f) dir = Vector3.zero;
        m_currentVel = dir * speed;
        m_seman.ModifyWalkVelocity(ref m_currentVel);
        bool moving = dir.sqrMagnitude > 0.01f;
        m_running = moving && m_run && !m_crouch;
        m_walking = moving && !m_running;
        var vel = m_body.linearVelocity;
        var target = m_currentVel + m_pushForce;
        m_pushForce *= Mathf.Exp(-dt / 0.1f);
        if (m_groundContact)
        {
            vel = new Vector3(target.x, Mathf.Max(0f, vel.y), target.z);
            if (vel.y <= 0f) m_body.position = new Vector3(m_body.position.x, m_groundContactPoint.y, m_body.position.z);
        }
        else
        {
            vel.x = Mathf.MoveTowards(vel.x, target.x, 2f * dt);
            vel.z = Mathf.MoveTowards(vel.z, target.z, 2f * dt);
        }
        m_body.linearVelocity = vel;
        if (moving && !IsDead()) m_body.rotation = Quaternion.Slerp(m_body.rotation, Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z)), Mathf.Clamp01(10f * dt));
    }

    /// <summary>
    /// The game sends the hit to the owner as an RPC through the ZNetView. This stub calls
    /// RPC_Damage in the same process, so on a non-owner the hit stops at RPC_Damage's Owned check.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && !m_nview.IsValid()) return;
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>The owner's side of a hit: dodge i-frames, a block, then health, stagger and push.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Owned() || IsDead() || IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            (this as Player)?.HitWhileDodging();
            return;
        }
        var attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        if (m_baseAI != null) m_baseAI.Alert();
        float damage = hit.GetTotalDamage();
        if (damage > 0f && !(this is Player { m_godMode: true }))
        {
            SetHealth(GetHealth() - damage);
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (IsDead()) return;
        var flat = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z).normalized;
        if (hit.m_pushForce > 0f) m_pushForce += flat * (hit.m_pushForce / Mathf.Max(1f, m_body != null ? m_body.mass : 1f));
        AddStaggerDamage(damage * hit.m_staggerMultiplier, flat);
    }

    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        float max = GetMaxHealth() * m_staggerDamageFactor;
        m_staggerDamage += damage;
        if (max <= 0f || m_staggerDamage < max) return;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
    }

    /// <summary>
    /// In the game, Stagger also goes to the owner as an RPC; here it runs RPC_Stagger locally.
    /// </summary>
    public void Stagger(Vector3 forceDirection) => RPC_Stagger(ZNet.GetUID(), forceDirection);

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!Owned() || IsDead() || IsStaggering()) return;
        if (forceDirection.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(-new Vector3(forceDirection.x, 0f, forceDirection.z));
        m_staggerTimer = StaggerTime;
    }

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => m_health > 0f ? m_hp / m_health : 0f;

    public void SetMaxHealth(float health)
    {
        m_health = health;
        m_hp = Mathf.Min(m_hp, health);
    }

    public void SetHealth(float h)
    {
        m_hp = Mathf.Clamp(h, 0f, m_health);
        if (m_hp <= 0f && !m_dead) OnDeath();
    }

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead()) SetHealth(m_hp + hp);
    }

    /// <summary>Dies: a creature is removed from the world, a player stays dead.</summary>
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (IsPlayer()) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public bool IsDead() => m_dead;

    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual void UseStamina(float stamina) { }
    public virtual void AddStamina(float v) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void AddEitr(float v) { }
    public virtual void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => Random.Range(0.75f, 1f);
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual bool InAttack() => false;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsSneaking() => m_crouch && IsOnGround();
    public virtual bool InEmote() => false;
    public virtual void StopEmote() { }
    public virtual bool InMinorActionSlowdown() => false;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsPlayer() => false;
    public virtual bool IsPVPEnabled() => false;

    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < 0.2f;
    public bool IsRunning() => m_running;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsEncumbered() => false;
    public bool InIntro() => false;
    public bool IsDebugFlying() => false;
    public bool IsTeleporting() => false;
    public bool InWater() => GetLiquidLevel() > transform.position.y;
    public bool IsSwimming() => GetLiquidLevel() - transform.position.y > m_swimDepth;
    /// <summary>
    /// This value is fixed in the stub, unlike the game, which tracks the water level around the
    /// character, so InWater and IsSwimming are always false here.
    /// </summary>
    public float GetLiquidLevel() => -10000f;
    public bool IsOnHeightmap() => m_groundContact && m_lastHeightmap != null;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public CapsuleCollider GetCollider() => m_collider;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public float GetHeight() => m_collider != null ? m_collider.height * transform.lossyScale.y : 1.8f;
    public Vector3 GetCenterPoint() => m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        m_lookDir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.0001f) m_lookYaw = Quaternion.LookRotation(flat);
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(m_lookDir.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public virtual void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateLookDir();
    }

    public void UpdateLookDir() => m_lookDir = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;

    public virtual void Jump(bool force = false)
    {
        if (m_body == null || IsDead() || !force && (!IsOnGround() || IsStaggering() || InAttack() || InDodge() || m_jumpTimer < 0.3f)) return;
        var vel = m_body.linearVelocity;
        vel.y = m_jumpForce;
        m_seman.ApplyStatusEffectJumpMods(ref vel);
        m_body.linearVelocity = vel + transform.forward * (m_moveDir.magnitude * m_jumpForceForward);
        m_jumpTimer = 0f;
        m_lastGroundTouch = 1f;
        m_groundContact = false;
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
        RaiseSkill(Skills.SkillType.Jump);
    }

    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel)
    {
        if (m_body == null || !IsOnGround() || IsDead() || InAttack() || InDodge()) return;
        m_body.linearVelocity = dir * forwardVel + Vector3.up * upVel;
        m_jumpTimer = 0f;
    }

    public void SetTempParent(Transform t) => transform.SetParent(t, true);

    public void FreezeFrame(float duration) => m_freezeFrameTimer = duration;
}
