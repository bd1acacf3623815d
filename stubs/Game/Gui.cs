// Stand-in for the game's HUD, menus, camera, localisation and global rates. Plain; not the game's code.
using TMPro;
using UnityEngine;
using Valheim.UI;

public class Game : MonoBehaviour
{
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_durabilityRate = 1f;
}

/// <summary>Follows the local player from behind along its look direction.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    public void Awake() => instance = this;

    public void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var look = player.GetLookDir();
        transform.position = player.GetEyePoint() - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class GuiBar : MonoBehaviour
{
    /// <summary>
    /// SetValue has an empty body in this stub, so the bar never changes; the game's GuiBar shows
    /// the given value.
    /// </summary>
    public void SetValue(float v) { }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_gpRoot;
    public TextMeshProUGUI m_gpName;
    public RectTransform m_adrenalineBarRoot;
    public GuiBar m_adrenalineBarFast;
    public GuiBar m_adrenalineBarSlow;
    public TextMeshProUGUI m_adrenalineText;
    public Animator m_adrenalineAnimator;
    public RadialBase m_radialMenu;
    public ValheimRadialConfig m_config;
    public bool m_userHidden;

    /// <summary>The root with the guardian power's name text, the radial and its top config come with the HUD.</summary>
    public void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
            m_gpRoot = (RectTransform)new GameObject("GuardianPower", typeof(RectTransform)).transform;
            m_gpRoot.SetParent(m_rootObject.transform, false);
            var gpName = new GameObject("GuardianPowerName", typeof(RectTransform), typeof(TextMeshProUGUI));
            gpName.transform.SetParent(m_gpRoot, false);
            m_gpName = gpName.GetComponent<TextMeshProUGUI>();
        }
        if (m_radialMenu == null)
        {
            var radial = new GameObject("Radial");
            radial.transform.SetParent(transform, false);
            m_radialMenu = radial.AddComponent<RadialBase>();
        }
        if (m_config == null) m_config = ScriptableObject.CreateInstance<ValheimRadialConfig>();
    }

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateAdrenaline(Player.m_localPlayer, Time.deltaTime);
    }

    public void UpdateAdrenaline(Player player, float dt)
    {
        float max = player.GetMaxAdrenaline();
        float fill = max > 0f ? player.GetAdrenaline() / max : 0f;
        if (m_adrenalineBarFast != null) m_adrenalineBarFast.SetValue(fill);
        if (m_adrenalineBarSlow != null) m_adrenalineBarSlow.SetValue(fill);
        if (m_adrenalineText != null) m_adrenalineText.text = Mathf.CeilToInt(player.GetAdrenaline()).ToString();
    }

    public void StaminaBarEmptyFlash() { }

    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.m_open;
    /// <summary>
    /// This stub always reports false; the game's Hud reports whether the build piece selection is
    /// open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>Open or shut; counts the frames it has been shown.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public RectTransform m_skillsDialog;
    public RectTransform m_textsDialog;
    public RectTransform m_variantDialog;
    public SplitDialog m_splitDialog;
    public bool m_visible;
    public int m_shownFrames;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        // The container and activeGroup arguments are ignored in this stub, which only marks the
        // panel visible; the game's InventoryGui opens the container's grid as well.
        m_visible = true;
        m_shownFrames = 0;
    }

    public void Hide() => m_visible = false;

    public void Update()
    {
        if (m_visible) m_shownFrames++;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    /// <summary>
    /// This stub only writes the type and text to the console and ignores amount, icon and
    /// showOnLoadingScreen; the game's MessageHud shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnLoadingScreen = false) => System.Console.WriteLine("[" + type + "] " + text);
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;

    public static bool IsOpen() => s_open;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Localization
{
    public static Localization instance = new();

    /// <summary>
    /// This stub returns the text unchanged; the game's Localization replaces its $-prefixed tokens
    /// with translated strings.
    /// </summary>
    public string Localize(string text) => text;
}
