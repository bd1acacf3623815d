// Stand-in for the game's world components: the step driver (MonoUpdaters), equipment visuals, trails, projectiles, pieces and props. Plain; not the game's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>Runs the game's own per-step work: every character's step, then every weapon trail's; and the input each frame.</summary>
public class MonoUpdaters : MonoBehaviour
{
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c != null && c.enabled && c.gameObject.activeInHierarchy) c.CustomFixedUpdate(dt);
        foreach (var u in MeleeWeaponTrail.Instances.ToArray())
            if (u is MeleeWeaponTrail t && t != null) u.CustomFixedUpdate(dt);
    }

    public void Update() => ZInput.Update(Time.deltaTime);
}

/// <summary>Records a blade's base and tip positions while it emits; points older than the lifetime drop off.</summary>
public class MeleeWeaponTrail : MonoBehaviour, IMonoUpdater
{
    public class Point
    {
        public Vector3 tipPosition;
        public float timeCreated;
    }

    public static List<IMonoUpdater> Instances = new();

    public Transform _base;
    public Transform _tip;
    public bool _emit = true;
    public float _emitTime;
    public Material _material;
    public float _lifeTime = 1f;
    public Color[] _colors = new Color[0];
    public float[] _sizes = new float[0];
    public float _minVertexDistance = 0.1f;
    public float _maxVertexDistance = 10f;
    public float _maxAngle = 3f;
    public int subdivisions = 4;
    public GameObject m_trailObject;
    public List<Point> m_points = new();
    public List<Point> m_smoothedPoints = new();
    public float m_minVertexDistanceSqr;

    public bool Emit { get => _emit; set => _emit = value; }

    public void Awake()
    {
        Instances.Add(this);
        m_minVertexDistanceSqr = _minVertexDistance * _minVertexDistance;
        m_trailObject = new GameObject("Trail");
        m_points = new List<Point>();
        m_smoothedPoints = new List<Point>();
    }

    public void OnDestroy()
    {
        Instances.Remove(this);
        if (m_trailObject != null) Destroy(m_trailObject);
    }

    public void CustomFixedUpdate(float deltaTime)
    {
        if (_base == null || _tip == null) return;
        float now = Time.time;
        m_points.RemoveAll(p => now - p.timeCreated > _lifeTime);
        if (Emit && (m_points.Count == 0 || (m_points[m_points.Count - 1].tipPosition - _tip.position).sqrMagnitude > m_minVertexDistanceSqr))
            m_points.Add(new Point { tipPosition = _tip.position, timeCreated = now });
        // The smoothed list is a plain copy in this stub, so subdivisions, _maxAngle and
        // _maxVertexDistance have no effect. The game's trail inserts interpolated points between
        // the recorded ones and builds its mesh from them.
        m_smoothedPoints.Clear();
        m_smoothedPoints.AddRange(m_points);
    }
}

/// <summary>
/// Hangs the held items' models on the hand and back joints. The owner's choice is kept in the ZDO, where a
/// non-owner reads it; an instance is rebuilt whenever its item hash, quality or variant changes.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    static readonly int s_rightItem = "RightItem".GetStableHashCode();
    static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    static readonly int s_rightQuality = "RightItemQuality".GetStableHashCode();
    static readonly int s_leftQuality = "LeftItemQuality".GetStableHashCode();
    static readonly int s_leftVariant = "LeftItemVariant".GetStableHashCode();
    static readonly int s_leftBackVariant = "LeftBackItemVariant".GetStableHashCode();

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backShield;

    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_shoulderItemInstance;
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentRightItemQuality;
    public int m_currentLeftItemQuality;
    public int m_currentLeftItemVariant;
    public int m_currentLeftBackItemVariant;

    int _right, _left, _rightBack, _leftBack, _shoulder, _rightQuality, _leftQuality, _leftVariant, _leftBackVariant;
    ZNetView _nview;

    public void Awake() => _nview = GetComponentInParent<ZNetView>();

    static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void SetRightItem(string name, int quality)
    {
        _right = Hash(name);
        _rightQuality = quality;
        Changed();
    }

    public void SetLeftItem(string name, int variant, int quality)
    {
        _left = Hash(name);
        _leftVariant = variant;
        _leftQuality = quality;
        Changed();
    }

    public void SetRightBackItem(string name)
    {
        _rightBack = Hash(name);
        Changed();
    }

    public void SetLeftBackItem(string name, int variant)
    {
        _leftBack = Hash(name);
        _leftBackVariant = variant;
        Changed();
    }

    public void SetShoulderItem(string name, int variant)
    {
        _shoulder = Hash(name);
        Changed();
    }

    void Changed()
    {
        var zdo = _nview != null && _nview.IsOwner() ? _nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(s_rightItem, _right);
            zdo.Set(s_leftItem, _left);
            zdo.Set(s_rightBackItem, _rightBack);
            zdo.Set(s_leftBackItem, _leftBack);
            zdo.Set(s_rightQuality, _rightQuality);
            zdo.Set(s_leftQuality, _leftQuality);
            zdo.Set(s_leftVariant, _leftVariant);
            zdo.Set(s_leftBackVariant, _leftBackVariant);
        }
        UpdateEquipmentVisuals();
    }

    public void LateUpdate() => UpdateEquipmentVisuals();

    public void UpdateEquipmentVisuals()
    {
        var zdo = _nview != null && _nview.IsValid() && !_nview.IsOwner() ? _nview.GetZDO() : null;
        if (zdo != null)
        {
            _right = zdo.GetInt(s_rightItem);
            _left = zdo.GetInt(s_leftItem);
            _rightBack = zdo.GetInt(s_rightBackItem);
            _leftBack = zdo.GetInt(s_leftBackItem);
            _rightQuality = zdo.GetInt(s_rightQuality);
            _leftQuality = zdo.GetInt(s_leftQuality);
            _leftVariant = zdo.GetInt(s_leftVariant);
            _leftBackVariant = zdo.GetInt(s_leftBackVariant);
        }
        if (_right != m_currentRightItemHash || _rightQuality != m_currentRightItemQuality)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_currentRightItemHash = _right;
            m_currentRightItemQuality = _rightQuality;
            m_rightItemInstance = _right != 0 ? AttachItem(_right, 0, m_rightHand) : null;
        }
        if (_left != m_currentLeftItemHash || _leftQuality != m_currentLeftItemQuality || _leftVariant != m_currentLeftItemVariant)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_currentLeftItemHash = _left;
            m_currentLeftItemQuality = _leftQuality;
            m_currentLeftItemVariant = _leftVariant;
            m_leftItemInstance = _left != 0 ? AttachItem(_left, _leftVariant, m_leftHand) : null;
        }
        if (_rightBack != m_currentRightBackItemHash)
        {
            if (m_rightBackItemInstance != null) Destroy(m_rightBackItemInstance);
            m_currentRightBackItemHash = _rightBack;
            m_rightBackItemInstance = _rightBack != 0 ? AttachBackItem(_rightBack, 0, true, 0) : null;
        }
        if (_leftBack != m_currentLeftBackItemHash || _leftBackVariant != m_currentLeftBackItemVariant)
        {
            if (m_leftBackItemInstance != null) Destroy(m_leftBackItemInstance);
            m_currentLeftBackItemHash = _leftBack;
            m_currentLeftBackItemVariant = _leftBackVariant;
            m_leftBackItemInstance = _leftBack != 0 ? AttachBackItem(_leftBack, _leftBackVariant, false, 0) : null;
        }
        if (_shoulder != m_currentShoulderItemHash)
        {
            if (m_shoulderItemInstance != null) Destroy(m_shoulderItemInstance);
            m_currentShoulderItemHash = _shoulder;
            // Worn like armour: beside the body model, not on a joint.
            m_shoulderItemInstance = _shoulder != 0 ? AttachItem(_shoulder, 0, m_bodyModel != null ? m_bodyModel.transform.parent : null) : null;
        }
    }

    /// <summary>A copy of the item's "attach" model under the joint, at the model's own local pose.</summary>
    public GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        var attach = prefab != null ? ItemStand.GetAttachPrefab(prefab) : null;
        if (attach == null) return null;
        var go = Instantiate(attach, joint != null ? joint : transform, false);
        go.transform.localPosition = attach.transform.localPosition;
        go.transform.localRotation = attach.transform.localRotation;
        go.SetActive(true);
        return go;
    }

    /// <summary>A sheathed item on the back joint its type hangs from.</summary>
    public GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var type = prefab != null && prefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
        var joint = type is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow ? m_backTwohandedMelee
            : type == ItemDrop.ItemData.ItemType.Shield ? m_backShield : m_backMelee;
        return AttachItem(hash, variant, joint);
    }

    public void SetWeaponTrails(bool enabled)
    {
        foreach (var instance in new[] { m_rightItemInstance, m_leftItemInstance })
            if (instance != null)
                foreach (var trail in instance.GetComponentsInChildren<MeleeWeaponTrail>(true)) trail.Emit = enabled;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Vector3 m_headLookDir;

    public void Awake() => m_character = GetComponentInParent<Character>();

    public void OnAnimatorIK(int layerIndex)
    {
        if (m_character != null) m_headLookDir = m_character.GetLookDir();
    }
}

public class FootStep : MonoBehaviour
{
    public List<Transform> m_feet = new();
    public EffectList m_footstepEffects = new();

    public void OnFoot(Transform foot) => m_footstepEffects.Create(foot != null ? foot.position : transform.position, Quaternion.identity);
}

public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name) => Animator.StringToHash(name);

    /// <summary>
    /// Both arguments are ignored in this stub. The game's version sets the animator parameter and
    /// syncs it to other peers.
    /// </summary>
    public void SetFloat(int hash, float value) { }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minDelay;
    public float m_volumeModifier = 1f;
    public float m_pitchModifier = 1f;
    public float m_delay;

    /// <summary>
    /// This stub plays nothing. The game's version picks one of m_audioClips and plays it with a
    /// pitch between m_minPitch and m_maxPitch.
    /// </summary>
    public void Play()
    {
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>Flies with gravity, sweeping a sphere along each step; the first valid thing it meets takes the hit.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    static readonly RaycastHit[] Hits = new RaycastHit[16];
    static int s_mask;

    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public EffectList m_hitEffects = new();
    public bool m_didHit;
    public bool m_didBounce;
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_damage;
    public ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_weapon = item;
        if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        var destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component c) return c.gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if ((m_ttl -= dt) <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        if (m_didHit) return;
        if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
        m_vel += Vector3.down * (m_gravity * dt);
        var step = m_vel * dt;
        var from = transform.position;
        int n = step.sqrMagnitude > 0f ? Physics.SphereCastNonAlloc(from, Mathf.Max(m_rayRadius, 0.01f), step.normalized, Hits, step.magnitude, s_mask, QueryTriggerInteraction.Ignore) : 0;
        RaycastHit? first = null;
        for (int i = 0; i < n; i++)
        {
            var hit = Hits[i];
            if (hit.collider == null || m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform)) continue;
            if (first == null || hit.distance < first.Value.distance) first = hit;
        }
        if (first is { } h)
        {
            transform.position = h.point;
            OnHit(h.collider, h.point, false, h.normal);
            if (m_didHit) return;
        }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        UpdateVisual(dt);
    }

    public void UpdateVisual(float dt)
    {
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var go = FindHitObject(collider);
        var target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null && !IsValidTarget(target)) return;
        m_didHit = true;
        if (target != null && m_damage != null)
        {
            m_damage.m_point = hitPoint;
            m_damage.m_dir = m_vel.normalized;
            m_damage.m_hitCollider = collider;
            target.Damage(m_damage);
        }
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        if (m_spawnOnHit != null && Random.value < m_spawnOnHitChance) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }

    public bool IsValidTarget(IDestructible destr)
    {
        if (destr is not Character c) return true;
        return c != m_owner && !c.IsDead() && (m_owner == null || BaseAI.IsEnemy(m_owner, c) || c.GetFaction() == Character.Faction.TrainingDummy);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new();
    public float m_radius = 4f;
    public float m_ttl = 4f;
}

/// <summary>A breakable prop: health drops with each hit, and at zero it is destroyed.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public EffectList m_hitEffect = new();
    public EffectList m_destroyedEffect = new();

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        if (m_health > 0f) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public float m_snowBuildup;

    public void ChangeSnow(float change) => m_snowBuildup = Mathf.Clamp01(m_snowBuildup + change);

    /// <summary>
    /// This stub subtracts the raw total damage. The game's piece first applies its damage
    /// modifiers and keeps its health in the network object.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() => m_creator;
}

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new();
    public Character m_attachedTo;

    public void Awake() => m_instances.Add(this);

    public void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None,
        DeepNorth
    }

    /// <summary>
    /// This stub always returns 0, whatever the position. The game's heightmap reads the
    /// cultivated-ground mask at that point.
    /// </summary>
    public float GetCultivationMask(Vector3 worldPos) => 0f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    public void Awake() => instance = this;
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Fireplace : MonoBehaviour, Interactable
{
    /// <summary>
    /// This stub changes nothing and simply reports a success for any press that is not a hold. The
    /// game's fireplace adds fuel from the user's inventory.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

public class Smelter : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

public class CookingStation : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

/// <summary>Picked once: the plant's item goes to the user's inventory.</summary>
public class Pickable : MonoBehaviour, Interactable
{
    public GameObject m_itemPrefab;
    public bool m_picked;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_picked) return false;
        m_picked = true;
        if (m_itemPrefab != null) user.GetInventory().AddItem(m_itemPrefab, 1);
        return true;
    }
}

public class Container : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
}

public class TimedDestruction : MonoBehaviour
{
}

public class LightLod : MonoBehaviour
{
}

public class AutoJumpLedge : MonoBehaviour
{
}

public class WeakSpot : MonoBehaviour
{
}

public class AnimationEffect : MonoBehaviour
{
    public void Effect(AnimationEvent e)
    {
    }
}

public class GrapplingPoint : MonoBehaviour
{
    public static Character m_localGrappler;
}

/// <summary>A creature's awareness: alerted once hit. Factions decide who is an enemy; a tamed creature sides with players.</summary>
public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    public bool m_alerted;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (fa == fb) return fa == Character.Faction.Players && a.IsPVPEnabled() && b.IsPVPEnabled();
        if (a.IsTamed() && fb == Character.Faction.Players || b.IsTamed() && fa == Character.Faction.Players) return false;
        // A training dummy is there to be hit by players, and by nothing else.
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy) return fa == Character.Faction.Players || fb == Character.Faction.Players;
        return true;
    }

    public static bool InStealthRange(Character me)
    {
        foreach (var c in Character.GetAllCharacters())
            if (c != null && c.GetBaseAI() != null && IsEnemy(me, c) && Vector3.Distance(c.transform.position, me.transform.position) < 20f) return true;
        return false;
    }

    public void Alert() => m_alerted = true;

    public bool IsAlerted() => m_alerted;

    public bool IsAggravatable() => m_aggravatable;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    public void Awake() => instance = this;
}
