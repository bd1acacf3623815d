/*
 * Adds two sub-wheels to the game's weapons-and-tools radial group: one chooses a skill for the
 * held weapon, the other a moveset. Harmony patches on the vanilla radial classes make this work.
 * Each wheel's InitRadialConfig builds ItemElements from clones of the held item. It registers
 * every clone in Labels and every element in Shown. The patched SetAmount, SetDurability and
 * centre-icon methods use Labels to recognise those clones and restyle them. Picking an element
 * runs a closure that saves the choice through Settings, either on the item itself or under the
 * weapon's key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace Lanvevex;

// The weapon skill wheel: choose the skill for the held weapon, with its own
// icons and blurbs; a second wheel chooses the weapon's moveset.
internal static class SkillWheel
{
    /// <summary>
    /// Serves as both the skill config's GroupName and its LocalizedName.
    /// </summary>
    private const string Title = "Weapon Skill";

    /// <summary>
    /// Created on first use by Config(); _movesetConfig is created the same way by MovesetConfig().
    /// </summary>
    private static SkillGroupConfig _config;

    // One opener for both wheels; OpenMovesets picks which one opens.
    private static Opener _opener;

    // Which wheel Open shows.
    public static bool OpenMovesets;

    private static MovesetGroupConfig _movesetConfig;

    /// <summary>
    /// The elements of the most recently built wheel, in the order they were built. Entry adds here
    /// just before the caller adds the same element to its list, so index i in Shown matches index
    /// i in the constructed wheel, and Hover and Pick rely on that.
    /// </summary>
    private static readonly List<ItemElement> Shown = new();
    /// <summary>
    /// A delegate to the setter of RadialBase.Selected, looked up by reflection so it can be called
    /// from outside the class.
    /// </summary>
    private static readonly Action<RadialBase, RadialMenuElement> SetSelected = AccessTools
        .MethodDelegate<Action<RadialBase, RadialMenuElement>>(AccessTools.PropertySetter(typeof(RadialBase), "Selected"));
    // Our own label per element copy.
    private static readonly Dictionary<ItemDrop.ItemData, string> Labels = new();

    /// <summary>
    /// Reaches ElementInfo's m_icon field, which is the image in the wheel's centre display.
    /// </summary>
    private static readonly AccessTools.FieldRef<ElementInfo, Image> CentreIconOf =
        AccessTools.FieldRefAccess<ElementInfo, Image>("m_icon");
    private static readonly AccessTools.FieldRef<RadialMenuElement, Image> IconOf =
        AccessTools.FieldRefAccess<RadialMenuElement, Image>("m_icon");
    /// <summary>
    /// Binds the three-argument ImageConversion.LoadImage overload, resolved by its exact parameter
    /// types.
    /// </summary>
    private static readonly Func<Texture2D, byte[], bool, bool> LoadImage = AccessTools
        .MethodDelegate<Func<Texture2D, byte[], bool, bool>>(AccessTools.Method(typeof(ImageConversion),
            nameof(ImageConversion.LoadImage), new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }));
    /// <summary>
    /// Caches sprites by skill name, including null for missing or unreadable files, so each file
    /// is probed at most once.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new();
    /// <summary>
    /// The index of the next name in _toWarm to load; it stays -1 until the first WarmUp call
    /// builds the list.
    /// </summary>
    private static int _warmed = -1;

    /// <summary>
    /// Entry enlarges custom icons by this factor, and SetAmount divides the label's scale by the
    /// same factor so the text is not enlarged with the icon.
    /// </summary>
    private const float IconScale = 1.3f;
    /// <summary>
    /// CentreIcon writes this flag and CentreAlpha reads it, so the alpha rule always follows the
    /// element most recently passed to ElementInfo.Set.
    /// </summary>
    private static bool _ownCentre;
    private static readonly Action<RadialMenuElement, string> SetName = AccessTools
        .MethodDelegate<Action<RadialMenuElement, string>>(AccessTools.PropertySetter(typeof(RadialMenuElement), "Name"));
    private static readonly Action<RadialMenuElement, string> SetDescription = AccessTools
        .MethodDelegate<Action<RadialMenuElement, string>>(AccessTools.PropertySetter(typeof(RadialMenuElement), "Description"));

    /// <summary>
    /// Registers five patches. SetAmount and SetDurability pass their handler in the prefix slot,
    /// so returning false there skips the game's own method.
    /// </summary>
    public static void Apply(Harmony h)
    {
        Patch(h, AccessTools.Method(typeof(ValheimRadialConfig), "AddItemGroup"), postfix: nameof(AfterItemGroup));
        Patch(h, AccessTools.Method(typeof(ItemElement), "SetAmount"), nameof(SetAmount));
        Patch(h, AccessTools.Method(typeof(ItemElement), "SetDurability"), nameof(SetDurability));
        // The Set overload is picked by parameter types, and one of those types is found by its
        // full name.
        Patch(h, AccessTools.Method(typeof(ElementInfo), "Set",
            new[] { typeof(RadialMenuElement), AccessTools.TypeByName("Valheim.UI.RadialMenuAnimationManager") }),
            postfix: nameof(CentreIcon));
        // This postfix runs after every Alpha assignment and overrides the alpha that was just
        // written to the icon material.
        Patch(h, AccessTools.PropertySetter(typeof(ElementInfo), "Alpha"), postfix: nameof(CentreAlpha));
    }

    // Each patch on its own: a missing game method costs only its own feature.
    private static void Patch(Harmony h, MethodInfo method, string prefix = null, string postfix = null)
    {
        // Any exception is reported and swallowed, so the remaining Apply calls still patch their
        // methods.
        try
        {
            h.Patch(method,
                prefix != null ? new HarmonyMethod(typeof(SkillWheel), prefix) : null,
                postfix != null ? new HarmonyMethod(typeof(SkillWheel), postfix) : null);
        }
        catch (Exception e)
        {
            // The null-conditional on method keeps the report itself from throwing when the lookup
            // returned null.
            Plugin.Report("patch: skill wheel (" + method?.Name + ") failed: " + e.Message);
        }
    }

    // The skill and moveset wheels join the vanilla weapons group as sub-groups.
    private static void AfterItemGroup(ValheimRadialConfig __instance, RadialBase radial,
        List<RadialMenuElement> elements, string groupName)
    {
        // Acts only on the "weaponstools" group, and only when the group template exists and the
        // local controller is active; otherwise the vanilla list is left unchanged.
        if (groupName != "weaponstools" || RadialData.SO == null || RadialData.SO.GroupElement == null
            || Controller.Local == null || !Controller.Local.Active) return;
        // Each sub-group is a fresh copy of the game's group template, initialised with one of the
        // two cached configs.
        GroupElement skills = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
        skills.Init(Config(), __instance, radial);
        elements.Add(skills);
        GroupElement movesets = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
        movesets.Init(MovesetConfig(), __instance, radial);
        elements.Add(movesets);
        // Shrinks the skill group icon to 90%. The moveset icon is moved down by 7% of its height,
        // falling back to 64 when the rect height is 1 or less: a 100-unit icon drops 7 units, an
        // unsized one 4.48.
        Image skillIcon = IconOf(skills);
        if (skillIcon is not null) skillIcon.rectTransform.localScale *= 0.9f;
        Image movesetIcon = IconOf(movesets);
        if (movesetIcon is not null)
        {
            float height = movesetIcon.rectTransform.rect.height;
            movesetIcon.rectTransform.anchoredPosition += new Vector2(0, -0.07f * (height > 1 ? height : 64));
        }
    }

    // The skill icons ship as plugin files named by skill name; missing or
    // unreadable files give no icon.
    public static Sprite Icon(string name)
    {
        // Returns early because a null key cannot be looked up in the dictionary.
        if (name == null) return null;
        if (!Icons.TryGetValue(name, out Sprite sprite))
        {
            // Colons are removed from the file name, so a name "A:B" looks for "AB.png".
            string path = Path.Combine(Plugin.Dir, "skill_icons", name.Replace(":", "") + ".png");
            if (File.Exists(path))
            {
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    texture.wrapMode = TextureWrapMode.Clamp;
                    sprite = Sprite.Create(texture,
                        new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                    sprite.name = "Lanvevex " + name;
                }
            }
            // The result is cached even when it is null.
            Icons[name] = sprite;
        }
        return sprite;
    }

    // Icons load from their png files two per call, not all at once, so the
    // loading is spread over several frames.
    public static void WarmUp()
    {
        // The first call loads skill_text.txt and builds the name list: "_ashofwar" and "No Skill"
        // first, then all skill and bare-hands names, with duplicates dropped.
        if (_toWarm == null)
        {
            Text("No Skill");
            _toWarm = new[] { "_ashofwar", "No Skill" }.Concat(Settings.SkillNames).Concat(Settings.BareSkills).Distinct().ToArray();
            _warmed = 0;
        }
        // Loads at most two names per call. For example, 21 names take 11 calls, and after that
        // each call does nothing. Later Icon calls from the wheels hit the cache.
        for (int n = 0; n < 2 && _warmed < _toWarm.Length; n++) Icon(_toWarm[_warmed++]);
    }

    // Descriptions and the wheel's order, both from skill_text.txt.

    private static Dictionary<string, string> _texts;
    /// <summary>
    /// Maps each name to the position where it was stored. A repeated name is re-stored at the
    /// current count: lines A, B, A give B 1 and A 2.
    /// </summary>
    private static Dictionary<string, int> _order;

    /// <summary>
    /// Calls Text first so the file is loaded. Skills not in the file sort at 1000, after every
    /// listed one; OrderBy is stable, so they keep their SkillNames order.
    /// </summary>
    private static int Order(string skill) { Text(skill); return _order.TryGetValue(skill, out int i) ? i : 1000; }
    private static string[] _toWarm;

    // The blurbs, one line per skill as tab-separated name\ttext (newlines
    // are literal \n); a missing file shows the wheel without blurbs.
    private static string Text(string skill)
    {
        // The file is read only on the first call. If the file is absent, both dictionaries stay
        // empty and the problem is reported once.
        if (_texts == null)
        {
            _texts = new();
            _order = new();
            string path = Path.Combine(Plugin.Dir, "skill_text.txt");
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    // A line is used only when it has a tab after at least one character; other
                    // lines are skipped.
                    int tab = line.IndexOf('\t');
                    if (tab > 0) { _texts[line.Substring(0, tab)] = line.Substring(tab + 1).Replace("\\n", "\n"); _order[line.Substring(0, tab)] = _order.Count; }
                }
            else
                Plugin.Report("skill wheel: no skill_text.txt (see README); the wheel shows names only");
        }
        // An unknown skill yields the empty string, which the callers treat as "no blurb".
        return _texts.TryGetValue(skill, out string t) ? t : "";
    }

    // The skill's adrenaline cost, scaled by the setting:
    // "cost ( extra ) ( extra )" depending on the skill's kind.
    internal static string Cost(int skill)
    {
        // Indexes the skill table directly, so callers must pass an index of at least 0, as they
        // do after checking SkillIndex.
        Lanvevex.Sim.SkillInfo info = Lanvevex.Sim.ErData.Skills[skill];
        float[] fp = info.Fp;
        float k = Settings.AdrenalineCostScale.Value;
        // Negative values count as 0, then the value is scaled and shown with at most one decimal.
        // With scale 1.5, 12 gives "18", 7 gives "10.5" and -1 gives "0".
        string F(float v) { return (Mathf.Max(v, 0) * k).ToString("0.#"); }
        string c0 = F(fp[1]);
        // Stance skills and Stamp show three numbers: the base, the hold value (fp[2], or fp[3]
        // when fp[2] is negative), and fp[3]. With fp 10, -1, 4 at scale 1 this reads "10 ( 4 ) (
        // 4 )".
        if (info.Stance || info.Name == "Stamp")
        {
            float holdStops = fp[2] >= 0 ? fp[2] : fp[3];
            return c0 + " ( " + F(holdStops) + " ) ( " + F(fp[3]) + " )";
        }
        // A non-negative fp[3] adds one bracketed value, except for Palm Blast, which shows the
        // base cost alone.
        if (fp[3] >= 0 && info.Name != "Palm Blast")
            return c0 + " ( " + F(fp[3]) + " )";
        return c0;
    }

    // The buff sentence, from the skill's element: skills without a coat
    // or element say nothing.
    private static string Buff(string skill)
    {
        // A coat duration of zero or less ends the method before the element is checked.
        if (Combat.CoatSeconds(skill) <= 0f) return "";
        string what;
        switch (Combat.SkillElement(skill))
        {
            case Combat.Element.Fire: what = "fire"; break;
            case Combat.Element.Lightning: what = "lightning"; break;
            case Combat.Element.Poison: what = "poison"; break;
            case Combat.Element.Frost: what = "frost"; break;
            default: return "";  // no element tag: nothing to advertise
        }
        // Fire is worded with 5% and ablaze; the other elements are worded with 10%. The seconds
        // are rounded to whole numbers, so 30.4 reads "30".
        return Combat.SkillElement(skill) == Combat.Element.Fire
            ? $"\n\n<color=orange>Buff:</color> for {Combat.CoatSeconds(skill):0} seconds, the armament deals {5f:0}% of its damage "
              + "as additional fire damage and sets enemies ablaze."
            : $"\n\n<color=orange>Buff:</color> for {Combat.CoatSeconds(skill):0} seconds, the armament deals {10f:0}% of its damage as additional {what} damage.";
    }

    // Opens the radial straight onto the skill or moveset wheel.
    private class Opener : OpenRadialConfig, IRadialConfig
    {
        /// <summary>
        /// Opens a wheel config inside the same radial. OpenMovesets is read at this moment, so it
        /// must be set before Open is called.
        /// </summary>
        void IRadialConfig.InitRadialConfig(RadialBase radial)
        {
            radial.OnInteractionDelay = delay => PlayerController.SetTakeInputDelay(delay);
            radial.ShouldAnimateIn = true;
            radial.Open(OpenMovesets ? (IRadialConfig)MovesetConfig() : Config(), null);
        }
    }

    public static void Open()
    {
        // Does nothing without a HUD radial. CanOpen is set before Open, and one Opener instance
        // is created once and reused.
        RadialBase radial = Hud.instance?.m_radialMenu;
        if (radial == null) return;
        radial.CanOpen = true;
        _opener ??= ScriptableObject.CreateInstance<Opener>();
        radial.Open(_opener, null);
    }

    // Highlights the shown element i.
    public static void Hover(int i)
    {
        // Out-of-range indices and null entries are ignored; UnityEngine.Object's overloaded ==
        // also treats destroyed elements as null.
        if (i < 0 || i >= Shown.Count || Shown[i] == null) return;
        SetSelected(Hud.instance.m_radialMenu, Shown[i]);
        Plugin.Report("wheel: " + Shown[i].Name + " | " + Shown[i].Description?.Replace('\n', '/'));
    }

    public static void Pick(int i)
    {
        if (i < 0 || i >= Shown.Count || Shown[i] == null) return;
        // Whether to close is decided before Interact runs. Elements with no CloseOnInteract close
        // the wheel, while the toggle's false keeps it open.
        bool close = Shown[i].CloseOnInteract == null || Shown[i].CloseOnInteract();
        Shown[i].Interact?.Invoke();
        if (close) Hud.instance.m_radialMenu.QueuedClose();
    }

    /// <summary>
    /// Created once with MovesetTitle as its group name and reused by both the weapons group and
    /// the Opener.
    /// </summary>
    private static MovesetGroupConfig MovesetConfig()
    {
        if (_movesetConfig == null)
        {
            _movesetConfig = ScriptableObject.CreateInstance<MovesetGroupConfig>();
            _movesetConfig.GroupName = MovesetTitle;
        }
        return _movesetConfig;
    }

    private static SkillGroupConfig Config()
    {
        if (_config == null)
        {
            _config = ScriptableObject.CreateInstance<SkillGroupConfig>();
            _config.GroupName = Title;
        }
        return _config;
    }


    // Our elements show their label in the amount text, placed as a strip
    // below the element's icon.
    private static bool SetAmount(ItemElement __instance, ItemDrop.ItemData item)
    {
        // Items without a label are not ours, so returning true lets the game's method run; our
        // items return false at the end, so the game never writes their amount.
        if (item == null || !Labels.TryGetValue(item, out string label)) return true;
        TMP_Text a = __instance.m_amount;
        // Restyles only when the text differs, so repeated calls with the same label change
        // nothing.
        if (a != null && a.text != label)
        {
            a.gameObject.SetActive(true);
            // The text shrinks (and wraps) to fit its box.
            a.color = Color.white;
            a.enableAutoSizing = true;
            a.fontSizeMin = 10;
            a.fontSizeMax = 17;
            a.enableWordWrapping = true;
            a.alignment = TextAlignmentOptions.Top;
            // Parented to the icon, so it follows the icon's placement.
            Transform icon = IconOf(__instance)?.transform;
            if (icon != null)
            {
                RectTransform rect = a.rectTransform;
                // Passing false keeps the local layout values rather than preserving the world
                // position.
                rect.SetParent(icon, false);
                // A strip overhanging both sides of the icon.
                rect.anchorMin = new Vector2(-0.35f, 0);
                rect.anchorMax = new Vector2(1.35f, 0);
                rect.pivot = new Vector2(0.5f, 1);
                rect.anchoredPosition = new Vector2(0, -2);
                rect.sizeDelta = new Vector2(0, 40);
                rect.localScale = Vector3.one / IconScale;  // the icon is scaled too
            }
            a.text = label;
        }
        return false;
    }

    // The centre icon is shown larger for our own elements; every other
    // selection keeps the vanilla look.
    private static void CentreIcon(ElementInfo __instance, RadialMenuElement element)
    {
        // A postfix on ElementInfo.Set, which runs each time the centre display changes element.
        Image icon = CentreIconOf(__instance);
        if (icon == null) return;
        // The element counts as ours only when its item data is a key in Labels, that is, a clone
        // made by Entry for the current wheel.
        _ownCentre = element is ItemElement o && o.m_data != null && Labels.ContainsKey(o.m_data);
        // Doubles the centre icon for our elements and sets the scale back to 1 otherwise, so an
        // earlier enlargement does not carry over.
        icon.rectTransform.localScale = Vector3.one * (_ownCentre ? 2f : 1f);
        // Reapplies the current alpha, because _ownCentre may have just changed.
        CentreAlpha(__instance, __instance.Alpha);
    }

    // Our centre icons run at full alpha where vanilla stops at 0.8.
    private static void CentreAlpha(ElementInfo __instance, float value)
    {
        Material mat = __instance.IconMaterial;
        Color c = mat.color;
        // For our icons the value is divided by 0.8 and clamped, so 0.8 becomes 1 and 0.4 becomes
        // 0.5.
        c.a = _ownCentre ? Mathf.Clamp01(value / 0.8f) : value;
        mat.color = c;
    }

    private static bool SetDurability(ItemElement __instance, ItemDrop.ItemData item)
    {
        // Hides the durability bar for our clones and skips the game's method; every other item is
        // handled by the game.
        if (item == null || !Labels.ContainsKey(item)) return true;
        __instance.m_durability?.gameObject.SetActive(false);
        return false;
    }

    // An image file from the plugin folder as a sprite; missing files give none.
    internal static Sprite PluginIcon(string file)
    {
        // Works like Icon but is keyed by a file path relative to the plugin folder; missing files
        // are cached as null as well.
        if (!PluginIcons.TryGetValue(file, out Sprite sprite))
        {
            string path = Path.Combine(Plugin.Dir, file);
            if (File.Exists(path))
            {
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    texture.wrapMode = TextureWrapMode.Clamp;
                    sprite = Sprite.Create(texture,
                        new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            PluginIcons[file] = sprite;
        }
        return sprite;
    }

    private static readonly Dictionary<string, Sprite> PluginIcons = new();

    internal class SkillGroupConfig : ItemGroupConfig, IRadialConfig
    {
        string IRadialConfig.LocalizedName => Title;
        /// <summary>
        /// Falls back to the SwordIron item's icon when the skill-wheel icon file is missing; the
        /// result is null when ObjectDB is not loaded.
        /// </summary>
        Sprite IRadialConfig.Sprite => Icon("_ashofwar") ?? ObjectDB.instance?.GetItemPrefab("SwordIron")
            ?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

        void IRadialConfig.InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            // Clearing here means Labels and Shown only ever describe the wheel being built.
            Labels.Clear();
            Shown.Clear();
            Controller me = Controller.Local;
            // the held weapon, bare hands when nothing is in either hand
            ItemDrop.ItemData held = me?.SkillItem
                ?? Player.m_localPlayer?.m_unarmedWeapon?.m_itemData;
            // Without a controller, a held item, the element template or any skill data, an empty
            // wheel is built.
            if (me == null || held == null || RadialData.SO?.ItemElement == null
                || Lanvevex.Sim.ErData.Skills.Length == 0)
            {
                radial.ConstructRadial(elements);
                return;
            }
            // True when held came from the unarmed fallback.
            bool bare = me.SkillItem == null;
            string wkey = bare ? "BareHands" : me.SkillKey();
            int classSkill = me.ClassSkill();
            // A per-item pin is read only when per-weapon skills are on, a real weapon is held and
            // it has a key.
            string pinned = Settings.PerWeaponSkills.Value && !bare && wkey != null
                ? Settings.ItemChoice(me.SkillItem, "lanvevex.skill") : null;
            // The pin wins, otherwise the key's saved choice is used; with no key, "Kick" is the
            // choice and the only offer.
            string chosen = wkey != null ? (pinned ?? Settings.SkillChoice(wkey)) : "Kick";
            var offered = new List<string>();
            if (bare)
                // bare hands keep their own list
                offered.AddRange(Settings.BareSkills);
            else if (wkey != null)
            {
                // For weapons the toggle comes first, then "Class default", "None", and the skills
                // found in the table, sorted by their order in skill_text.txt.
                elements.Add(Toggle(held, Settings.PerWeaponSkills, "skills", Icon("_ashofwar"), radial));
                offered.Add("Class default");
                offered.Add("None");
                offered.AddRange(Settings.SkillNames.Where(n => Lanvevex.Sim.ErData.SkillIndex(n) >= 0).OrderBy(Order));
            }
            else offered.Add("Kick");
            foreach (string g in offered)
            {
                // Maps each offer to a skill. "Class default" becomes the class skill's name, or
                // null when ClassSkill is negative; "None" becomes null. For example, a class
                // skill of 3 gives Skills[3].Name.
                string skill = g == "Class default" ? (classSkill >= 0 ? Lanvevex.Sim.ErData.Skills[classSkill].Name : null)
                    : g == "None" ? null : g;
                int index = skill != null ? Lanvevex.Sim.ErData.SkillIndex(skill) : -1;
                // The key is the text shown under the icon, and the title is the orange name, such
                // as "Class default: X" or "No Skill".
                string key = g == "Class default" ? "Class default" : g == "None" ? "No Skill" : g;
                string title = (g == "Class default" ? "Class default: " : "") + (skill ?? "No Skill");
                // Page: the cost and the effect words; skills without a
                // table entry read as having no skill.
                string description = index < 0 ? (Text("No Skill") is { Length: > 0 } n ? n
                    : "This armament has no skill.\nIf the armament in the other hand has a skill, that skill will be used instead.")
                    : "Adrenaline Cost: <color=orange>" + Cost(index) + "</color>\n\n" + Text(skill) + Buff(skill);
                // A fresh local in each iteration, so every closure keeps its own entry's name.
                string pick = g;  // the element's own copy for the handler
                // Only the entry matching the saved choice is marked equipped; a missing skill
                // icon falls back to "No Skill" and then to the wheel icon.
                elements.Add(Entry(held, key, title, description,
                    Icon(skill ?? "No Skill") ?? Icon("_ashofwar"), g == chosen,
                    () => {
                        // The handler reads the controller and hand again at pick time rather than
                        // using the values from when the wheel was built.
                        Controller me = Controller.Local;
                        ItemDrop.ItemData hand = me?.SkillItem;
                        string key = me == null ? null : (hand == null ? "BareHands" : me.SkillKey());
                        // With no weapon key nothing is saved, and the wheel still closes.
                        if (key == null) return true;
                        // per-weapon on: the choice lives on this weapon
                        if (Settings.PerWeaponSkills.Value && hand != null)
                        {
                            Settings.SetItemChoice(hand, "lanvevex.skill", pick);
                            Plugin.Report("skill wheel: " + hand.m_shared.m_name + " -> " + pick);
                        }
                        else
                        {
                            Settings.SetSkill(key, pick);
                            Plugin.Report("skill wheel: " + key + " -> " + pick);
                        }
                        return true;
                    }));
            }
            Construct(radial, elements);
        }
    }

    internal class MovesetGroupConfig : ItemGroupConfig, IRadialConfig
    {
        string IRadialConfig.LocalizedName => MovesetTitle;
        Sprite IRadialConfig.Sprite => PluginIcon("lanvevex_wheel.png");
        void IRadialConfig.InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            Labels.Clear();
            Shown.Clear();
            Controller me = Controller.Local;
            // Same held-weapon rules as the skill wheel: bare hands get only the bare-hands classes.
            ItemDrop.ItemData item = me?.SkillItem;
            ItemDrop.ItemData held = item
                ?? Player.m_localPlayer?.m_unarmedWeapon?.m_itemData;
            // Evaluated before the null check. When item is null, me is not dereferenced; a
            // non-null item came from me, so me is set.
            string wkey = item == null ? "BareHands" : me.SkillKey();
            if (me == null || held == null || wkey == null || RadialData.SO?.ItemElement == null)
            {
                radial.ConstructRadial(elements);
                return;
            }
            // Per-weapon mode applies only to a real item, never to bare hands.
            bool local = Settings.PerWeaponMovesets.Value && item != null;
            if (item != null)
                elements.Add(Toggle(held, Settings.PerWeaponMovesets, "movesets", PluginIcon("lanvevex_wheel.png"), radial));
            string key = Settings.MovesetChoice(wkey);  // the weapon type's own choice
            string pinned = local ? Settings.ItemChoice(item, "lanvevex.moveset") : null;
            // the type default (top entry) is chosen unless this weapon has its own
            string chosen = pinned ?? (local ? TypeDefault : key);
            var classes = new List<string>();
            if (local) classes.Add(TypeDefault);
            // Bare hands are offered only these three classes; weapons get the full list.
            classes.AddRange(item == null
                ? Settings.ErClasses.Where(c => c == "Fist" || c == "Dryleaf Arts" || c == "Dane's Footwork")
                : Settings.ErClasses);
            foreach (string @class in classes)
            {
                string pick = @class;
                // The "Type default" entry is labelled "Class Default" and uses the type's saved
                // class for its title, description and "moveset " icon.
                elements.Add(Entry(held, @class == TypeDefault ? "Class Default" : @class, @class == TypeDefault ? "Class Default: " + key : @class,
                    Settings.MovesetDescription(@class == TypeDefault ? key : @class), Icon("moveset " + Settings.DataClass(@class == TypeDefault ? key : @class)), pick == chosen,
                    () => {
                        Controller me = Controller.Local;
                        ItemDrop.ItemData hand = me?.SkillItem;
                        string key = hand == null ? "BareHands" : me.SkillKey();
                        if (key == null) return true;
                        // on: per-weapon (the default pick clears this weapon's own choice)
                        if (Settings.PerWeaponMovesets.Value && hand != null)
                        {
                            // In per-weapon mode, picking the type default stores null, which
                            // drops this weapon's own choice.
                            Settings.SetItemChoice(hand, "lanvevex.moveset", pick == TypeDefault ? null : pick);
                            Plugin.Report("moveset wheel: " + hand.m_shared.m_name + " -> " + pick);
                        }
                        else if (pick != TypeDefault)
                        {
                            Settings.SetMoveset(key, pick);
                            Plugin.Report("moveset wheel: " + key + " -> " + pick);
                        }
                        return true;
                    }));
            }
            Construct(radial, elements);
        }
    }

    /// <summary>
    /// A marker entry name that is compared against pick and chosen; it is never saved as a
    /// moveset.
    /// </summary>
    private const string TypeDefault = "Type default";
    private const string MovesetTitle = "Lanvevex";

    // The per-weapon toggle element: on, choices are per weapon; off, per
    // weapon class. Picking it flips the setting and keeps the wheel open.
    private static ItemElement Toggle(ItemDrop.ItemData held, ConfigEntry<bool> setting, string what, Sprite icon, RadialBase radial)
    {
        // Reads the setting when the element is built. The kind drops trailing s's, so "movesets"
        // becomes "moveset".
        bool on = setting.Value;
        string kind = what.TrimEnd('s');
        return Entry(held, "Per weapon: " + (on ? "On" : "Off"), "Per-weapon " + what + ": " + (on ? "On" : "Off"), "On: a " + kind
                + " picked here is for this one weapon only.\nOff: it is for every weapon of its class.\n\nPick to turn it "
                + (on ? "off" : "on") + ".", icon, on, () => {
            // Flips the setting, bumps Settings.MovesetVersion and refreshes the radial; closes
            // false keeps the wheel open in Pick.
            setting.Value = !setting.Value;
            Settings.MovesetVersion++;
            radial.Refresh();
            return true;
        }, closes: false);
    }

    private static ItemElement Entry(ItemDrop.ItemData held, string label, string title, string description,
        Sprite icon, bool chosen, Func<bool> interact, bool closes = true)
    {
        // Each element gets its own clone, so each has a distinct Labels key, and changing the
        // equipped state and durability never touches the player's real item.
        ItemDrop.ItemData copy = held.Clone();
        // Only the current choice shows equipped: the frame reads as "this is chosen".
        copy.m_equipped = chosen;
        // Full durability for every element.
        copy.m_durability = copy.GetMaxDurability();
        Labels[copy] = label;
        ItemElement item = UnityEngine.Object.Instantiate(RadialData.SO.ItemElement);
        item.Init(copy);
        if (icon != null)
        {
            IconOf(item).sprite = icon;
            // IconScale enlarges the custom icon, and SetAmount's label scale cancels the
            // enlargement for the text.
            IconOf(item).rectTransform.localScale = Vector3.one * IconScale;  // skill icon vs weapon icon
        }
        SetName(item, "<color=orange>" + title + "</color>");
        SetDescription(item, description);
        item.Interact = interact;
        // Clears the other handlers so only Interact acts on a pick.
        item.SecondaryInteract = null;
        item.TryOpenSubRadial = null;
        item.HoverMenuInteract = null;
        item.CloseOnInteract = () => closes;
        Shown.Add(item);
        return item;
    }

    // Builds the wheel, starting on the chosen element.
    private static void Construct(RadialBase radial, List<RadialMenuElement> list)
    {
        // The chosen element is the equipped one, never the per-weapon toggle.
        int chosen = list.FindIndex(e => e is ItemElement i && i.m_data != null && i.m_data.m_equipped
            && !(Labels.TryGetValue(i.m_data, out string l) && l.StartsWith("Per weapon")));  // NOT our own toggles
        // The equipped element's index plus one is used only when no start index has been set yet
        // (-1); a choice at list index 2 gives 3.
        if (chosen >= 0 && radial.StartItemIndex == -1) radial.StartItemIndex = chosen + 1;
        radial.ConstructRadial(list);
    }
}
