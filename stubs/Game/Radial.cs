// Stand-in for the game's radial menu (Valheim.UI): configs build element lists, the radial holds, selects and closes them. Plain; not the game's code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialMenuAnimationManager
    {
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public Image m_icon;
        public Func<bool> Interact;
        public Func<bool> SecondaryInteract;
        public Func<bool> TryOpenSubRadial;
        public Func<bool> HoverMenuInteract;
        public Func<bool> CloseOnInteract;

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>An inventory item: picking it equips or unequips it.</summary>
    public class ItemElement : RadialMenuElement
    {
        public ItemDrop.ItemData m_data;
        public TMP_Text m_amount;
        public GuiBar m_durability;

        public void Init(ItemDrop.ItemData item)
        {
            m_data = item;
            Name = item.m_shared.m_name;
            Description = "";
            if (m_icon != null) m_icon.sprite = item.GetIcon();
            SetAmount(item);
            SetDurability(item);
            Interact = () =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return false;
                if (player.IsItemEquiped(item)) player.UnequipItem(item);
                else player.EquipItem(item);
                return true;
            };
            CloseOnInteract = () => true;
        }

        public void SetAmount(ItemDrop.ItemData item)
        {
            if (m_amount == null) return;
            m_amount.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
        }

        public void SetDurability(ItemDrop.ItemData item)
        {
            if (m_durability == null) return;
            m_durability.gameObject.SetActive(item.m_shared.m_useDurability);
            m_durability.SetValue(item.GetMaxDurability() > 0f ? item.m_durability / item.GetMaxDurability() : 0f);
        }
    }

    /// <summary>Opens another config's wheel, with a way back.</summary>
    public class GroupElement : RadialMenuElement
    {
        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            Name = config.LocalizedName;
            if (m_icon != null) m_icon.sprite = config.Sprite;
            Interact = () =>
            {
                radial.Open(config, backConfig);
                return true;
            };
            CloseOnInteract = () => false;
        }
    }

    /// <summary>The centre of the wheel: the selected element's icon.</summary>
    public class ElementInfo : MonoBehaviour
    {
        public Image m_icon;
        Material _iconMaterial;
        float _alpha = 1f;

        public Material IconMaterial => _iconMaterial ??= new Material((Shader)null);

        public float Alpha
        {
            get => _alpha;
            set
            {
                _alpha = value;
                var c = IconMaterial.color;
                c.a = value;
                IconMaterial.color = c;
            }
        }

        public void Set(RadialMenuElement element, RadialMenuAnimationManager anim)
        {
            if (m_icon != null) m_icon.sprite = element != null && element.m_icon != null ? element.m_icon.sprite : null;
            Alpha = element != null ? 0.8f : 0f;
        }
    }

    /// <summary>The wheel: a config fills it with elements; one is selected; a queued close shuts it after the frame.</summary>
    public class RadialBase : MonoBehaviour
    {
        public Action<float> OnInteractionDelay;
        public ElementInfo m_elementInfo;
        public List<RadialMenuElement> m_elements = new();
        public IRadialConfig m_config;
        public bool m_open;
        bool _closeQueued;
        RadialMenuElement _selected;

        public bool CanOpen { get; set; } = true;
        public bool ShouldAnimateIn { get; set; }
        public int StartItemIndex { get; set; } = -1;

        public RadialMenuElement Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                if (m_elementInfo != null) m_elementInfo.Set(value, null);
            }
        }

        /// <summary>The wheel comes with its centre info and the centre's icon.</summary>
        public void Awake()
        {
            if (m_elementInfo != null) return;
            var info = new GameObject("ElementInfo", typeof(RectTransform));
            info.transform.SetParent(transform, false);
            m_elementInfo = info.AddComponent<ElementInfo>();
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(info.transform, false);
            m_elementInfo.m_icon = icon.GetComponent<Image>();
        }

        public void Open(IRadialConfig config, IRadialConfig backConfig = null)
        {
            if (!CanOpen || config == null) return;
            m_config = config;
            m_open = true;
            _closeQueued = false;
            StartItemIndex = -1;
            Refresh();
        }

        public void Refresh() => m_config?.InitRadialConfig(this);

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            Clear();
            m_elements = new List<RadialMenuElement>(elements);
            foreach (var element in m_elements)
            {
                if (element == null) continue;
                element.transform.SetParent(transform, false);
                element.gameObject.SetActive(true);
            }
            int start = StartItemIndex > 0 ? StartItemIndex - 1 : 0;
            Selected = start < m_elements.Count ? m_elements[start] : null;
        }

        public void QueuedClose() => _closeQueued = true;

        public void LateUpdate()
        {
            if (!_closeQueued) return;
            _closeQueued = false;
            m_open = false;
            Clear();
            Selected = null;
            StartItemIndex = -1;
            OnInteractionDelay?.Invoke(0.2f);
        }

        void Clear()
        {
            foreach (var element in m_elements)
                if (element != null) Destroy(element.gameObject);
            m_elements.Clear();
        }
    }

    /// <summary>The element prefabs the configs copy.</summary>
    public class RadialData : ScriptableObject
    {
        static RadialData s_so;
        public GroupElement GroupElement;
        public ItemElement ItemElement;

        /// <summary>Made on first use: inactive element prefabs, each with its icon, and for items an amount and a durability bar.</summary>
        public static RadialData SO
        {
            get
            {
                if (s_so != null) return s_so;
                s_so = CreateInstance<RadialData>();
                s_so.GroupElement = Prefab<GroupElement>("GroupElement");
                s_so.ItemElement = Prefab<ItemElement>("ItemElement");
                var amount = new GameObject("amount", typeof(RectTransform), typeof(TextMeshProUGUI));
                amount.transform.SetParent(s_so.ItemElement.transform, false);
                s_so.ItemElement.m_amount = amount.GetComponent<TextMeshProUGUI>();
                var bar = new GameObject("durability", typeof(RectTransform), typeof(GuiBar));
                bar.transform.SetParent(s_so.ItemElement.transform, false);
                s_so.ItemElement.m_durability = bar.GetComponent<GuiBar>();
                return s_so;
            }
            set => s_so = value;
        }

        static T Prefab<T>(string name) where T : RadialMenuElement
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            var element = go.AddComponent<T>();
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(go.transform, false);
            element.m_icon = icon.GetComponent<Image>();
            return element;
        }
    }

    /// <summary>A group of the local player's items; the base lists the weapons, shields and torches carried.</summary>
    public class ItemGroupConfig : ScriptableObject, IRadialConfig
    {
        public string GroupName { get; set; } = "";
        public string LocalizedName => GroupName;
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            var player = Player.m_localPlayer;
            if (player != null && RadialData.SO.ItemElement != null)
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    if (!item.IsWeapon() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) continue;
                    var element = Instantiate(RadialData.SO.ItemElement);
                    element.Init(item);
                    elements.Add(element);
                }
            radial.ConstructRadial(elements);
        }
    }

    public class OpenRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
        }
    }

    /// <summary>The top wheel: one group element per item group.</summary>
    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => "";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            // Only this one group is added in this stub. The game's top wheel lists several groups
            // beyond weapons and tools.
            AddItemGroup(radial, elements, "weaponstools");
            radial.ConstructRadial(elements);
        }

        public void AddItemGroup(RadialBase radial, List<RadialMenuElement> elements, string groupName)
        {
            if (RadialData.SO.GroupElement == null) return;
            var config = CreateInstance<ItemGroupConfig>();
            config.GroupName = groupName;
            var group = Instantiate(RadialData.SO.GroupElement);
            group.Init(config, this, radial);
            elements.Add(group);
        }
    }
}
