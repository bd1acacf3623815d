// Stand-in for the game's Player (stamina, adrenaline, eitr, dodge, controls) and PlayerController (input). Plain; not the game's code.
using UnityEngine;

public class Player : Humanoid
{
    const float DodgeTime = 0.7f;
    const float DodgeIframes = 0.45f;

    public static Player m_localPlayer;

    public string m_playerName = "Player";
    public string m_guardianPower = "";
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_maxAdrenaline;
    public float m_maxEitr = 100f;
    public EffectList m_dodgeEffects = new();

    // Read and written by name from outside.
    public float m_stamina;
    public float m_staminaRegenTimer;
    public string m_emoteState = "";

    public float m_adrenaline;
    public float m_eitr;
    public bool m_godMode;
    public bool m_pvp;
    public bool m_autoRun;
    public bool m_inDodge;
    public float m_dodgeTimer;
    public Skills m_skills;
    public CraftingStation m_currentStation;

    public override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    public void Update()
    {
        if (this != m_localPlayer) return;
        UpdateLookDir();
        HandleRadialInput();
    }

    public void HandleRadialInput()
    {
        var hud = Hud.instance;
        if (hud != null && hud.m_radialMenu != null && ZInput.GetButtonDown("JoyRadial") && !Hud.InRadial() && hud.m_radialMenu.CanOpen)
            hud.m_radialMenu.Open(hud.m_config);
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (!Owned()) return;
        if (m_inDodge && (m_dodgeTimer += dt) >= DodgeTime) m_inDodge = false;
        UpdateStats(dt);
    }

    /// <summary>Run and sneak drain, then stamina regeneration once the regen delay has passed.</summary>
    public void UpdateStats(float dt)
    {
        // Stamina is the only stat this stub updates each step: eitr never regenerates here and
        // m_encumberedStaminaDrain is never read, so carrying too much costs nothing, whereas the
        // game's Player also regenerates eitr over time and drains stamina while encumbered.
        if (IsDead()) return;
        if (IsRunning() && IsOnGround() && !InAttack() && !InDodge()) UseStamina(m_runStaminaDrain * dt * Game.m_moveStaminaRate);
        if (IsSneaking() && m_moveDir.sqrMagnitude > 0.01f) OnSneaking(dt);
        m_staminaRegenTimer -= dt;
        float max = GetMaxStamina();
        if (m_stamina >= max || m_staminaRegenTimer > 0f) return;
        float factor = InAttack() || InDodge() ? 0f : IsBlocking() ? 0.8f : 1f;
        float regen = (m_staminaRegen + (1f - m_stamina / max) * m_staminaRegen * m_staminaRegenTimeMultiplier) * factor;
        float effects = 1f;
        m_seman.ModifyStaminaRegen(ref effects);
        m_stamina = Mathf.Min(max, m_stamina + regen * effects * dt * Game.m_staminaRegenRate);
    }

    public void OnSneaking(float dt)
    {
        UseStamina(m_sneakStaminaDrain * dt);
        RaiseSkill(Skills.SkillType.Sneak, dt);
    }

    /// <summary>The controls of one step; movedir is in world space.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead())
        {
            m_moveDir = Vector3.zero;
            m_blocking = false;
            return;
        }
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir.sqrMagnitude > 0.01f) m_autoRun = false;
        m_moveDir = m_autoRun ? m_lookYaw * Vector3.forward : (movedir.sqrMagnitude > 1f ? movedir.normalized : movedir);
        if (crouch) m_crouch = !m_crouch;
        m_run = (run || m_autoRun) && HaveStamina() && !m_crouch;
        m_blocking = blockHold;
        if (dodge) Dodge(movedir.sqrMagnitude > 0.01f ? movedir : transform.forward);
        if (jump) Jump();
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    void Dodge(Vector3 dir)
    {
        if (InDodge() || InAttack() || IsStaggering() || !IsOnGround()) return;
        float cost = GetDodgeStaminaUse();
        if (!HaveStamina(cost))
        {
            if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            return;
        }
        UseStamina(cost);
        m_inDodge = true;
        m_dodgeTimer = 0f;
        m_queuedDodgeDir = new Vector3(dir.x, 0f, dir.z).normalized;
        transform.rotation = Quaternion.LookRotation(m_queuedDodgeDir);
        m_dodgeEffects.Create(transform.position, transform.rotation, transform);
    }

    public float GetDodgeStaminaUse() => m_dodgeStaminaUsage;

    public override void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !HaveStamina(m_jumpStaminaUsage))) return;
        float before = m_jumpTimer;
        base.Jump(force);
        if (m_jumpTimer < before) UseStamina(m_jumpStaminaUsage);
    }

    public override bool InDodge() => m_inDodge;
    public override bool IsDodgeInvincible() => m_inDodge && m_dodgeTimer < DodgeIframes;
    public override bool InAttack() => base.InAttack();
    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;
    public bool IsCrouching() => m_crouch && !IsDead();

    public void HitWhileDodging() => RPC_HitWhileDodging(ZNet.GetUID());

    public void RPC_HitWhileDodging(long sender) => RaiseSkill(Skills.SkillType.Dodge);

    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() || m_stamina > amount;

    /// <summary>Spends stamina at the game's rate; regeneration waits out the delay.</summary>
    public override void UseStamina(float stamina)
    {
        if (stamina == 0f) return;
        m_stamina = Mathf.Clamp(m_stamina - stamina * Game.m_staminaRate, 0f, GetMaxStamina());
        if (stamina > 0f) m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());

    public override void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline());

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override float GetRandomSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetRandomSkillFactor(skill) : base.GetRandomSkillFactor(skill);

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public Skills GetSkills() => m_skills;
    public string GetPlayerName() => m_playerName;
    public string GetGuardianPowerName() => m_guardianPower;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public float GetEquipmentAttackStaminaModifier() => EquipmentSum(s => s.m_attackStaminaModifier);
    public float GetEquipmentJumpStaminaModifier() => EquipmentSum(s => s.m_jumpStaminaModifier);
    public float GetEquipmentRunStaminaModifier() => EquipmentSum(s => s.m_runStaminaModifier);

    float EquipmentSum(System.Func<ItemDrop.ItemData.SharedData, float> f)
    {
        float sum = 0f;
        foreach (var item in new[] { m_rightItem, m_leftItem, m_shoulderItem })
            if (item != null) sum += f(item.m_shared);
        return sum;
    }

    public void SetGodMode(bool g) => m_godMode = g;

    /// <summary>Adds the guardian power's status effect, found in ObjectDB by name.</summary>
    public bool ActivateGuardianPower()
    {
        // This stub keeps no cooldown, so every call adds the effect again while a power is set
        // and the player is alive, whereas the game's guardian power must wait out a cooldown
        // between uses.
        if (string.IsNullOrEmpty(m_guardianPower) || IsDead()) return false;
        return m_seman.AddStatusEffect(m_guardianPower.GetStableHashCode(), true) != null;
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (InAttack() || InDodge() || IsDead()) return false;
        m_emoteState = oneshot ? "" : emote;
        return true;
    }

    public override bool InEmote() => !string.IsNullOrEmpty(m_emoteState);
    public override void StopEmote() => m_emoteState = "";

    /// <summary>Uses what the object is, after turning to it.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        if (target == null || IsDead() || InAttack() || InDodge()) return false;
        DoInteractAnimation(go);
        return target.Interact(this, hold, alt);
    }

    /// <summary>Equips what was equipped when the inventory was saved.</summary>
    public void EquipInventoryItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped && !IsItemEquiped(item))
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
    }
}

/// <summary>
/// Reads the local player's buttons and hands them to Player.SetControls each step. Presses are latched in
/// Update, so a press in a frame without a physics step still reaches the next step.
/// </summary>
public class PlayerController : MonoBehaviour
{
    static readonly string[] Presses = { "Attack", "SecondaryAttack", "Block", "Jump", "Crouch", "AutoRun", "Dodge" };
    static float s_takeInputDelay;
    public Player m_character;
    readonly bool[] _pressed = new bool[Presses.Length];

    public void Awake() => m_character = GetComponent<Player>();

    public static void SetTakeInputDelay(float delay) => s_takeInputDelay = Mathf.Max(s_takeInputDelay, delay);

    public bool TakeInput(bool look)
    {
        return s_takeInputDelay <= 0f && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible();
    }

    public void Update()
    {
        for (int i = 0; i < Presses.Length; i++) _pressed[i] |= ZInput.GetButtonDown(Presses[i]);
    }

    bool Pressed(int i)
    {
        bool down = _pressed[i] || ZInput.GetButtonDown(Presses[i]);
        _pressed[i] = false;
        return down;
    }

    public void FixedUpdate()
    {
        if (s_takeInputDelay > 0f) s_takeInputDelay -= Time.fixedDeltaTime;
        if (m_character == null || m_character != Player.m_localPlayer) return;
        bool take = TakeInput(false);
        var stick = Vector3.zero;
        if (ZInput.GetButton("Forward")) stick.z += 1f;
        if (ZInput.GetButton("Backward")) stick.z -= 1f;
        if (ZInput.GetButton("Right")) stick.x += 1f;
        if (ZInput.GetButton("Left")) stick.x -= 1f;
        var pressed = new bool[Presses.Length];
        for (int i = 0; i < Presses.Length; i++) pressed[i] = Pressed(i) && take;
        float yaw = GameCamera.instance != null ? GameCamera.instance.transform.eulerAngles.y : m_character.m_lookYaw.eulerAngles.y;
        var move = take ? Quaternion.Euler(0f, yaw, 0f) * (stick.sqrMagnitude > 1f ? stick.normalized : stick) : Vector3.zero;
        m_character.SetControls(move,
            pressed[0], take && ZInput.GetButton("Attack"),
            pressed[1], take && ZInput.GetButton("SecondaryAttack"),
            pressed[2], take && ZInput.GetButton("Block"),
            pressed[3], pressed[4],
            take && ZInput.GetButton("Run"), pressed[5],
            pressed[6]);
    }
}
