/*
 * Declares Lanvevex's BepInEx settings and the helpers that read and write the per-weapon-type
 * moveset and skill choices. Per-item overrides are kept as strings in an item's m_customData.
 * Bind(ConfigFile) fills every entry and both lookup dictionaries, so until it runs the fields are
 * null and the lookups fall back to null or ClassDefaultSkill. Before binding, it takes BepInEx's
 * orphaned entries and moves or rewrites the values saved under earlier sections, keys or class
 * names, so they load into the current entries. Menu names and the data class names behind them
 * are converted through Shown, and old saved names through Renamed. MovesetVersion is a shared
 * counter: it is bumped whenever an item's choice, a type's moveset or the per-item mode changes,
 * so readers can see that something changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Lanvevex;

/// <summary>
/// Lanvevex's configuration, bound to BepInEx's config file.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Every entry below stays null until Bind(ConfigFile) assigns it, so reading .Value before
    /// then throws a NullReferenceException.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static ConfigEntry<bool> SeparateSprint;
    /// <summary>
    /// Bound under the key "DodgeTrigger", not "Dodge".
    /// </summary>
    public static ConfigEntry<DodgeTrigger> Dodge;
    public static ConfigEntry<bool> EmptyHandGuard;
    public static ConfigEntry<bool> ValheimEmptyHanded;
    public static ConfigEntry<bool> GuardTowardCamera;
    public static ConfigEntry<int> FreeAimVertical;
    public static ConfigEntry<bool> BetterJumping;
    public static ConfigEntry<bool> LeftJoystickInventory;
    public static ConfigEntry<bool> DodgeInInventory;
    /// <summary>
    /// Bound under the key "LockOnSwitchFlick", within 10 to 400 pixels.
    /// </summary>
    public static ConfigEntry<int> LockSwitchFlick;
    public static ConfigEntry<int> LockOnRange;
    public static ConfigEntry<bool> NoLockOnRecentre;
    public static ConfigEntry<bool> CameraAutoRotation;
    /// <summary>
    /// Bound under the key "ToggleAutoLock-On".
    /// </summary>
    public static ConfigEntry<bool> AutoLockOn;
    /// <summary>
    /// Bound under the key "UnlockedAimAssist"; the older CONTROLS "Auto-Target" value is dropped
    /// from the orphans rather than carried over.
    /// </summary>
    public static ConfigEntry<bool> AutoTarget;
    public static ConfigEntry<bool> LockOnDot;
    /// <summary>
    /// Bound with no acceptable range, unlike AdrenalineCostScale, WeaponKnockbackScale and
    /// PoiseScale, and with no rounding handler.
    /// </summary>
    public static ConfigEntry<float> DamageScale;
    /// <summary>
    /// Bound under the key "StaggerScale", within 0 to 3, and rounded to one decimal whenever it
    /// changes.
    /// </summary>
    public static ConfigEntry<float> PoiseScale;
    public static ConfigEntry<bool> SwingTrails;
    public static ConfigEntry<bool> HitStop;
    /// <summary>
    /// The old "Balance/KnockdownShare" value is dropped, not migrated, so this starts from its
    /// default of 50 in a file that only had the old key.
    /// </summary>
    public static ConfigEntry<int> KnockdownPercent;
    public static ConfigEntry<bool> GearPenalties;
    /// <summary>
    /// The old "Balance/GuardBlowAt" value is dropped the same way, so this starts from 85.
    /// </summary>
    public static ConfigEntry<int> GuardBlowPercent;
    public static ConfigEntry<bool> ValheimIframes;
    public static ConfigEntry<bool> RemoveBlockForce;
    public static ConfigEntry<bool> SledgeAoeChargedOnly;
    public static ConfigEntry<float> WeaponKnockbackScale;
    public static ConfigEntry<bool> ParrySound;
    public static ConfigEntry<int> ParryVolume;
    public static ConfigEntry<bool> IframeDebug;
    public static ConfigEntry<bool> SkillsFree;
    public static ConfigEntry<bool> NoDamageRoll;
    public static ConfigEntry<string> RadialWheelButton;
    public static ConfigEntry<bool> GuardCounterSound;
    /// <summary>
    /// The three volume fields are bound under keys ending in "VolumePercent"; their old keys
    /// without the suffix are dropped rather than migrated.
    /// </summary>
    public static ConfigEntry<int> GuardCounterVolume;
    public static ConfigEntry<int> GuardBreakVolume;
    public static ConfigEntry<int> SkillVolume;
    public static ConfigEntry<bool> CombatLog;
    public static ConfigEntry<bool> EventLog;
    public static ConfigEntry<bool> HitboxDebug;
    public static ConfigEntry<bool> ThrowSpears;
    public static ConfigEntry<bool> NegativeStamina;
    public static ConfigEntry<int> StaminaRegenRate;
    public static ConfigEntry<bool> SneakStamina;
    /// <summary>
    /// Bound under "SprintLeanPercent"; an old 0-1 "SprintLean" value is converted to a percentage
    /// before binding.
    /// </summary>
    public static ConfigEntry<int> SprintLean;
    public static ConfigEntry<bool> PerWeaponMovesets;
    public static ConfigEntry<bool> PerWeaponSkills;
    public static ConfigEntry<float> AdrenalineCostScale;
    // An item's own choices, keys in its custom data.
    public const string ItemMoveset = "lanvevex.moveset";
    /// <summary>
    /// Key for an item's own skill name; ItemChoice returns this value exactly as stored, with no
    /// renaming.
    /// </summary>
    public const string ItemSkill = "lanvevex.skill";
    /// <summary>
    /// Bumped when an item's chosen moveset or skill changes, and when the mode
    /// does, so the player swaps its moveset and skills controller.
    /// </summary>
    public static int MovesetVersion;
    /// <summary>
    /// The skill setting's value for the one the moveset's Elden Ring class has there.
    /// </summary>
    public const string ClassDefaultSkill = "Class default";
    /// <summary>
    /// Same text as the second entry of the non-bare-hands skill dropdown built in Bind; BareSkills
    /// has no such entry.
    /// </summary>
    public const string NoSkill = "None";
    /// <summary>
    /// Maps a bare-hands data class to its default skill. Any class not named in the switch,
    /// including "Fist" or null, falls to the discard arm: BareClassSkill("Fist") gives "Kick".
    /// </summary>
    public static string BareClassSkill(string dataClass) => dataClass switch
    {
        "Dryleaf Arts" => "Palm Blast",
        "Dane's Footwork" => "Dryleaf Whirlwind",
        _ => "Kick",
    };

    /// <summary>
    /// An unknown key, or any key before Bind has filled Skills, gives ClassDefaultSkill, so
    /// callers then follow the class's own skill.
    /// </summary>
    public static string SkillChoice(string key) =>
        Skills.TryGetValue(key, out ConfigEntry<string> entry) ? entry.Value : ClassDefaultSkill;
    /// <summary>
    /// An unknown key is ignored silently. The value is not checked here; only the entry's own
    /// acceptable-value list, set in Bind, restricts it.
    /// </summary>
    public static void SetSkill(string key, string value)
    {
        if (Skills.TryGetValue(key, out ConfigEntry<string> entry))
            entry.Value = value;
    }

    /// <summary>An item's own moveset or skill, or null when it has none.</summary>
    public static string ItemChoice(ItemDrop.ItemData item, string what)
    {
        // Returns null for a null item, an item with no custom data, a missing key or an empty
        // value. Callers can therefore treat null as "fall back to the weapon type's setting".
        if (item?.m_customData == null || !item.m_customData.TryGetValue(what, out string value) ||
            string.IsNullOrEmpty(value))
            return null;
        // Only moveset values go through Renamed: an item saved with "Club" returns "Mace", and
        // one saved with "Longsword" returns "Longsword". Skill values come back unchanged.
        return what == ItemMoveset && Renamed.TryGetValue(value, out string now) ? now : value;
    }

    /// <summary>
    /// A null value removes the key, so ItemChoice then returns null for it. The custom-data
    /// dictionary is created on first use.
    /// </summary>
    public static void SetItemChoice(ItemDrop.ItemData item, string what, string value)
    {
        // A null item returns before MovesetVersion is touched.
        if (item == null) return;
        item.m_customData ??= new Dictionary<string, string>();
        if (value == null)
            item.m_customData.Remove(what);
        else
            item.m_customData[what] = value;
        // Bumped for skills as well as movesets, and even when the stored value is unchanged, so
        // any call makes readers of MovesetVersion reselect.
        MovesetVersion++;
    }

    /// <summary>
    /// Returns the menu name as stored (for example "Scimitar"), not its data class; use ClassFor
    /// or DataClass for that. An unknown key gives null.
    /// </summary>
    public static string MovesetChoice(string key) =>
        Moveset.TryGetValue(key, out ConfigEntry<string> entry) ? entry.Value : null;
    /// <summary>
    /// Only names in ErClasses are accepted, so a divider heading or a data-class name such as
    /// "Curved Sword" is refused and the entry keeps its value. Setting Value runs the
    /// SettingChanged handler attached in Bind.
    /// </summary>
    public static void SetMoveset(string key, string menuName)
    {
        if (Moveset.TryGetValue(key, out ConfigEntry<string> entry) && ErClasses.Contains(menuName))
            entry.Value = menuName;
    }

    /// <summary>
    /// Reverse lookup over Shown by value, one entry at a time. Shown's values are all distinct, so
    /// the first match is the only one: "Curved Sword" gives "Scimitar". A class with no entry,
    /// such as "Longsword", comes back unchanged.
    /// </summary>
    public static string MenuName(string dataClass)
    {
        foreach (KeyValuePair<string, string> pair in Shown)
            if (pair.Value == dataClass)
                return pair.Key;
        return dataClass;
    }

    /// <summary>
    /// A null name returns null without reaching TryGetValue, which would throw on a null key.
    /// "Great Épée" gives "Great Epee"; names absent from Shown pass through unchanged.
    /// </summary>
    public static string DataClass(string menuName) =>
        menuName != null && Shown.TryGetValue(menuName, out string dataClass) ? dataClass : menuName;

    /// <summary>
    /// Searches each group's members, skipping its heading, so "Rapier" finds the Thrusting Swords
    /// group and reads "Elden Ring's Rapier moveset (Thrusting Swords)." A heading such as
    /// "Daggers", a divider string or an unknown name gives an empty string.
    /// </summary>
    public static string MovesetDescription(string menuName)
    {
        string[] group = ErClassGroups.FirstOrDefault(g => g.Skip(1).Contains(menuName));
        return group != null
            ? "Elden Ring's " + menuName + " moveset (" + group[0] + ").\n\nThe held weapon plays its attacks, guard and power stance."
            : "";
    }

    /// <summary>
    /// Resolves a weapon type's saved menu name to its data class: OneHandedSwords set to
    /// "Scimitar" gives "Curved Sword", and set to "Longsword" gives "Longsword". An unknown key
    /// gives null. Per-item choices are not consulted here.
    /// </summary>
    public static string ClassFor(string key)
    {
        if (!Moveset.TryGetValue(key, out ConfigEntry<string> entry))
            return null;
        return Shown.TryGetValue(entry.Value, out string dataClass) ? dataClass : entry.Value;
    }

    /// <summary>
    /// Current section names. "General", "Input - Behaviour", "Weapons", "Balance", "Visuals",
    /// "Sound" and the other strings passed as trailing Bind arguments are earlier section names
    /// whose saved values are carried over.
    /// </summary>
    public const string GENERAL = "1 - General";

    public const string CONTROLS = "2 - Controls";
    public const string KEYBOARD = "3 - Keyboard & Mouse";
    public const string GAMEPAD = "4 - Gamepad";
    public const string MOVESETS = "5 - Movesets";
    /// <summary>
    /// In ordinal string order, "5b - Weapon Skills" sorts after "5 - Movesets" (a space sorts
    /// before 'b') and before "6 - Combat (server)".
    /// </summary>
    public const string SKILLS = "5b - Weapon Skills";
    public const string COMBAT = "6 - Combat (server)";
    public const string STAMINA = "7 - Stamina & Movement (server)";
    public const string VISUALS = "8 - Visuals";
    public const string SOUND = "9 - Sound";
    public const string DEBUG = "Debug";
    /// <summary>
    /// BepInEx's orphaned entries (values in the file with no setting bound),
    /// so a setting's value carries over from its earlier section or name.
    /// </summary>
    private static Dictionary<ConfigDefinition, string> _orphans;
    // A "---" value is one of the movesets dropdown's headings, not a class.
    private static bool IsDivider(string value) => value != null && value.Contains("---");
    /// <summary>
    /// Filled in Bind, keyed by each Actions row's name. Values are either "Valheim:Name"
    /// references or input paths such as "&lt;Keyboard&gt;/capsLock".
    /// </summary>
    public static readonly Dictionary<string, ConfigEntry<string>> Keyboard = new();
    /// <summary>
    /// Same keys as Keyboard. An empty value means the action has no gamepad button, as Walk's
    /// default does.
    /// </summary>
    public static readonly Dictionary<string, ConfigEntry<string>> Gamepad = new();
    /// <summary>
    /// The BareHands skill dropdown. Its first item equals ClassDefaultSkill, and it has no "None"
    /// entry, so that dropdown offers no way to set bare hands to no skill.
    /// </summary>
    public static readonly string[] BareSkills = ["Class default", "Kick", "Palm Blast", "Dryleaf Whirlwind"];
    /// <summary>
    /// Appended after "Class default" and "None" to form the dropdown for every weapon type except
    /// BareHands.
    /// </summary>
    public static readonly string[] SkillNames =
    [
        "Spinning Slash", "Double Slash", "Sword Dance",
        "Impaling Thrust", "Piercing Fang", "Repeating Thrust",
        "Square Off", "Unsheathe", "Overhead Stance", "Stamp", "Wild Strikes",
        "Spinning Strikes", "Lion's Claw", "Savage Lion's Claw",
        "Dryleaf Whirlwind", "Palm Blast", "Charge Forth", "Giant Hunt",
        "Storm Blade", "Storm Assault", "Stormcaller", "Vacuum Slice", "Phantom Slash",
        "Wing Stance", "Storm Stomp", "Determination", "Royal Knight's Resolve",
        "Earthshaker", "Kick", "Ground Slam", "Loretta's Slash", "Gravitas",
        "Waves of Darkness", "Flaming Strike", "Lightning Slash", "Poisonous Mist",
        "Chilling Mist", "Bloody Slash", "Raptor of the Mists", "Piercing Throw",
        "Scattershot Throw", "Flame of the Redmanes", "Black Flame Tornado",
        "Ice Spear", "Hoarfrost Stomp", "Thunderbolt", "Raging Beast", "Savage Claws",
        "Flame Skewer", "Flame Spear", "Weed Cutter", "Dynastic Sickleplay",
        "Blinkbolt", "Blinkbolt: Twinaxe", "Blinkbolt: Long-hafted Axe",
        "Lightning Ram",
    ];
    /// <summary>
    /// Private, so reads and writes go through SkillChoice and SetSkill. It is keyed by the
    /// Movesets keys, BareHands included.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>> Skills = new();
    // Each weapon type's moveset setting; its values are Elden Ring class names.
    public static readonly Dictionary<string, ConfigEntry<string>> Moveset = new();

    /// <summary>Running menu orders: the controls page's and the combat page's.</summary>
    private struct MenuOrder
    {
        /// <summary>
        /// Passed by ref, so each Ordered call lowers the caller's own counter. Passed by value,
        /// every entry would get the same Order.
        /// </summary>
        public int order;
        /// <summary>
        /// Lowered only by CombatOrdered. It stays 0 in the controls page's counter.
        /// </summary>
        public int combat;
    }

    /// <summary>
    /// Each row holds the action name, the keyboard default, the gamepad default and the
    /// description. Bind reads them by index 0 to 3, so every row needs all four. Sprint and Crouch
    /// share the same gamepad default.
    /// </summary>
    private static readonly string[][] Actions =
    [
        ["Dodge", "Valheim:Run", "<Gamepad>/buttonEast", "Roll or backstep (and, with SeparateSprint off, hold to sprint)."],
        ["Sprint", "<Keyboard>/leftShift", "<Gamepad>/leftStickPress", "Hold to sprint. Only used when SeparateSprint is on."],
        ["Jump", "Valheim:Jump", "<Gamepad>/buttonSouth", "Jump."],
        ["LightAttack", "Valheim:Attack", "<Gamepad>/rightShoulder", "Light attack."],
        ["HeavyAttack", "Valheim:SecondaryAttack", "<Gamepad>/rightTrigger", "Heavy attack; hold to charge."],
        ["Guard", "Valheim:Block", "<Gamepad>/leftShoulder", "Guard, or the left-hand attack."],
        ["Crouch", "Valheim:Crouch", "<Gamepad>/leftStickPress", "Crouch (toggle)."],
        ["Walk", "Valheim:ToggleWalk", "", "Walk (toggle)."],
        ["Skill", "<Keyboard>/z", "<Gamepad>/leftTrigger",
            "The weapon skill (Elden Ring's Ash of War; which one: 5b - Weapon Skills). Press again in a chain skill for its next part; hold for a stance skill, then light or heavy attack. Each attack spends adrenaline as Elden Ring spends FP; without enough, it plays weaker. On the gamepad, a Valheim button on the same trigger moves: the radial wheel to RadialWheelButton, sheathing (in the layout that has it there) is off while Lanvevex plays."],
        ["LockOn", "<Keyboard>/capsLock", "<Gamepad>/rightStickPress",
            "Lock on; with nothing to lock onto, recentre the camera (unless NoLockOnRecentre)."],
        ["TwoHandModifier", "Valheim:Use", "Valheim:JoyUse", "Hold, then attack (right) or guard (left) to two-hand; held while equipping, the item goes to the left hand. On a gamepad it counts for equipping once held a moment, so the Use tap that equips in the inventory goes to the right hand."],
    ];

    /// <summary>
    /// Elden Ring's weapon classes, each group's heading first, for the
    /// Movesets dropdowns.
    /// </summary>
    public static readonly string[][] ErClassGroups =
    [
        ["Daggers", "Dagger", "Erdsteel Dagger", "Main-gauche"],
        ["Throwing Blades", "Smithscript Dagger"],
        ["Straight Swords", "Longsword", "Warhawk's Talon", "Carian Knight's Sword"],
        ["Light Greatswords", "Milady"],
        ["Greatswords", "Claymore", "Knight's Greatsword"],
        ["Colossal Swords", "Greatsword", "Zweihander", "Godslayer's Greatsword"],
        ["Thrusting Swords", "Rapier", "Estoc", "Rogier's Rapier"],
        ["Heavy Thrusting Swords", "Bloody Helice", "Great Épée", "Godskin Stitcher"],
        ["Curved Swords", "Scimitar", "Beastman's Curved Sword", "Shamshir", "Flowing Curved Sword"],
        ["Curved Greatswords", "Dismounter", "Zamor Curved Sword"],
        ["Katanas", "Uchigatana", "Serpentbone Blade", "Meteoric Ore Blade"],
        ["Great Katanas", "Great Katana", "Rakshasa's Great Katana"],
        ["Twinblades", "Twinblade", "Godskin Peeler"],
        ["Axes", "Battle Axe", "Hand Axe", "Warped Axe", "Smithscript Axe"],
        ["Greataxes", "Greataxe", "Crescent Moon Axe"],
        ["Hammers", "Mace", "Morning Star", "Stone Club"],
        ["Flails", "Flail"],
        ["Great Hammers", "Great Mace", "Smithscript Hammer"],
        ["Colossal Weapons", "Prelate's Inferno Crozier", "Giant-Crusher", "Golem's Halberd"],
        ["Spears", "Short Spear", "Smithscript Spear", "Cross-Naginata", "Swift Spear"],
        ["Great Spears", "Lance", "Spear of the Impaler", "Messmer Soldier's Spear"],
        ["Halberds", "Glaive", "Banished Knight's Halberd", "Guardian's Swordspear", "Lucerne"],
        ["Reapers", "Scythe", "Grave Scythe"],
        ["Whips", "Whip"],
        ["Fists", "Fist"],
        ["Hand-to-Hand Arts", "Dryleaf Arts", "Dane's Footwork"],
        ["Claws", "Hookclaws", "Raptor Talons"],
        ["Beast Claws", "Beast Claw"],
        ["Torches", "Torch"],
    ];

    /// <summary>
    /// The flattened menu names without the group headings, built after ErClassGroups because
    /// static initializers run in textual order. SetMoveset validates against this list.
    /// </summary>
    public static readonly string[] ErClasses =
        ErClassGroups.SelectMany(g => g.Skip(1)).ToArray();
    // With the group headings as dividers.
    private static readonly string[] MovesetChoices =
        ErClassGroups.SelectMany(g => new[] { "<b><color=#6EC6FF>---" + g[0] + "---</color></b>" }
            .Concat(g.Skip(1))).ToArray();

    /// <summary>
    /// Each weapon type's setting: its key, its default class and its description.
    /// </summary>
    private static readonly string[][] Movesets =
    [
        ["BareHands", "Fist", "Nothing in the hands. Fist: Elden Ring's fists (the Caestus's moveset). Dryleaf Arts, Dane's Footwork: the hand-to-hand arts, punching and kicking (held in both hands, as knuckles are; Dane's Footwork kicks more)."],
        ["OneHandedSwords", "Longsword", "Valheim's one-handed swords. Longsword: Elden Ring's straight swords. Shamshir: its curved sword's style (sweeping slashes). Flowing Curved Sword: its own charged heavies. Warhawk's Talon, Carian Knight's Sword: straight swords of their own styles."],
        ["TwoHandedSwords", "Claymore", "Valheim's two-handed swords (the Krom...). Claymore: Elden Ring's greatsword (style 125). Knight's Greatsword: that family and the Inseparable Sword (style 128). Milady: a light greatsword. Zamor Curved Sword: a curved greatsword of its own style."],
        ["Knives", "Dagger", "Valheim's knives, Skoll and Hati included (a pair plays the class's power stance). Smithscript Dagger: every attack throws the knife, which reforms in the hand. Main-gauche: in the left hand, it power-stances with a Rapier in the right."],
        ["OneHandedClubs", "Morning Star", "Valheim's one-handed clubs and maces. Morning Star: the hammer category's own heavies. Mace: the earlier moveset (the hammer category's own). Stone Club: its own style."],
        ["TwoHandedClubs", "Great Mace", "Valheim's sledges. Smithscript Hammer: its heavies spin and throw the sledge, which slams (its area blow) where it lands and reforms in the hand."],
        ["OneHandedAxes", "Hand Axe", "Valheim's one-handed axes, and the dual axes (as a power stance). Hand Axe: its style (a170). Battle Axe: the earlier moveset (the axe category's own). Warped Axe: its own style. Smithscript Axe: its heavies throw the axe, which reforms in the hand."],
        ["TwoHandedAxes", "Greataxe", "Valheim's battleaxes."],
        ["Polearms", "Glaive", "Valheim's atgeirs. Glaive: the halberd category's own moveset. Lucerne: its own heavies. Banished Knight's Halberd: its style (a210, swung like a great spear). Guardian's Swordspear: its own style."],
        ["Spears", "Smithscript Spear", "Valheim's spears. Smithscript Spear: its heavy attacks throw the spear, which reforms in the hand (with ThrowSpears it flies off for good); any other class swings it. Cross-Naginata: a spear of its own style."],
        ["Knuckles", "Hookclaws", "Valheim's knuckles and claws, held two-handed. Hookclaws: the claw category's moveset. Raptor Talons: its style (a227). Beast Claw: Shadow of the Erdtree's beast claws. Fist: the earlier moveset (the Caestus)."],
        ["PairedSwords", "Scimitar", "Paired swords from other mods (Therzie's Warfare's Blackmetal Scimitar Swords), in power stance."],
        ["Scythes", "Scythe", "Scythes from other mods (Therzie's Warfare; its dual scythes play the class's power stance). Scythe: Elden Ring's Scythe's style. Grave Scythe: the reaper category's own moveset."],
        ["ThrowingAxes", "Smithscript Axe", "Throwing axes from other mods (Therzie's Warfare), a pair in power stance. Smithscript Axe: its heavies throw an axe, one from the stack each time."],
    ];

    /// <summary>The data class behind each menu name that differs from it.</summary>
    private static readonly Dictionary<string, string> Shown = new()
    {
        ["Knight's Greatsword"] = "Inseparable Sword",
        ["Great Épée"] = "Great Epee",
        ["Bloody Helice"] = "Heavy Thrusting Sword",
        ["Scimitar"] = "Curved Sword",
        ["Dismounter"] = "Curved Greatsword",
        ["Mace"] = "Club",
        ["Great Mace"] = "Great Hammer",
        ["Lance"] = "Great Spear",
        ["Glaive"] = "Halberd",
        ["Scythe"] = "Reaper",
        ["Hookclaws"] = "Claw",
        ["Prelate's Inferno Crozier"] = "Colossal Weapon",
    };

    /// <summary>
    /// Earlier class names, to the current ones, for values saved under them.
    /// </summary>
    private static readonly Dictionary<string, string> Renamed = new()
    {
        ["InseparableSword"] = "Knight's Greatsword",
        ["Inseparable Sword"] = "Knight's Greatsword",
        ["Colossal Sword"] = "Greatsword",
        ["Heavy Thrusting Sword"] = "Bloody Helice",
        ["Curved Sword"] = "Scimitar",
        ["Curved Greatsword"] = "Dismounter",
        ["Club"] = "Mace",
        ["Great Hammer"] = "Great Mace",
        ["Great Spear"] = "Lance",
        ["Halberd"] = "Glaive",
        ["Reaper"] = "Scythe",
        ["Claw"] = "Hookclaws",
        ["Colossal Weapon"] = "Prelate's Inferno Crozier",
    };

    /// <summary>
    /// A plain static flag, not bound to the config file, so it is not saved and starts true each
    /// run.
    /// </summary>
    public static bool ArmsOutOfTorso = true;

    /// <summary>
    /// A description ordered on the controls page, each next one lower.
    /// </summary>
    private static ConfigDescription Ordered(string text, [Optional, DefaultParameterValue(null)] AcceptableValueBase range, ref MenuOrder counter) =>
        new(text, range, new ConfigurationManagerAttributes { Order = counter.order-- });

    /// <summary>Likewise on the combat page.</summary>
    private static ConfigDescription CombatOrdered(string text, [Optional, DefaultParameterValue(null)] AcceptableValueBase range, ref MenuOrder counter) =>
        new(text, range, new ConfigurationManagerAttributes { Order = counter.combat-- });

    /// <summary>
    /// Before binding, it moves any value saved under an earlier section with the same key into the
    /// current section. ConfigFile.Bind then takes it from the orphans as the entry's value. For
    /// example, "[General] Enabled = false" in an old file makes Enabled load as false. If several
    /// earlier sections hold the key, the last one listed in `was` wins.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, ConfigDescription description,
        params string[] was)
    {
        foreach (string earlier in was)
        {
            // _orphans is null when Bind(ConfigFile) has not run yet or the reflected property
            // gave null. Nothing is migrated in that case.
            if (_orphans is null) break;
            ConfigDefinition old = new(earlier, key);
            if (!_orphans.TryGetValue(old, out string text)) continue;
            _orphans[new ConfigDefinition(section, key)] = text;
            _orphans.Remove(old);
        }
        return c.Bind(section, key, value, description);
    }
    /// <summary>
    /// A plain string description carries no range and no menu order.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, string description,
        params string[] was) =>
        Bind(c, section, key, value, new ConfigDescription(description), was);

    /// <summary>
    /// Must run before the helpers above are used, since it fills Moveset, Skills, Keyboard and
    /// Gamepad. Every orphan migration runs just before the Bind call for the entry it feeds,
    /// because an orphan placed after its entry is bound is not picked up.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        // Reads ConfigFile's OrphanedEntries through Harmony's Traverse. Edits below go to the
        // dictionary that property returns, and the ?. uses that follow cover a null result.
        _orphans = Traverse.Create(c).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        // Settings no longer read.
        foreach (ConfigDefinition orphan in new ConfigDefinition[]
        {
            new("Balance", "KnockdownShare"),
            new("Balance", "GuardBlowAt"),
            new(CONTROLS, "Auto-Target")
        })
            _orphans?.Remove(orphan);

        // Looks in the earlier "General" section as well.
        Enabled = Bind(c, GENERAL, "Enabled", true,
            "Master switch. Off, Valheim's own combat is untouched.", "General");
        // A default KeyboardShortcut has no key, so the toggle starts unbound.
        ToggleKey = Bind(c, GENERAL, "ToggleKey", new KeyboardShortcut(),
            "Optional key that flips Enabled. Unbound by default.", "General");

        // Only order counts down on this page; combat stays 0 because the combat page uses its own
        // counter, combatOrder.
        MenuOrder order = new() { order = 100 };

        // The first Ordered call takes Order 100, Dodge 99, and so on down to DodgeInInventory at
        // 85, sixteen entries in all. This keeps the page in the order written here.
        SeparateSprint = Bind(c, CONTROLS, "SeparateSprint", false, Ordered(
            "Off: one button, tap to dodge and hold to sprint (Elden Ring). On: Dodge only dodges and Sprint sprints.", null, ref order), "Input - Behaviour");
        Dodge = Bind(c, CONTROLS, "DodgeTrigger", DodgeTrigger.Release, Ordered(
            "Release (Elden Ring): the dodge comes out when the button is let go. Press: as soon as it goes down. With SeparateSprint off, Press leaves no way to sprint on that button.", null, ref order), "Input - Behaviour");
        EmptyHandGuard = Bind(c, CONTROLS, "EmptyHandGuard", false, Ordered(
            "Off (Elden Ring): with nothing in the left hand, the guard button throws a left punch. On (Valheim-like): it guards with the right-hand weapon, held in both hands.", null, ref order), "Input - Behaviour");
        ValheimEmptyHanded = Bind(c, CONTROLS, "ValheimEmptyHanded", false, Ordered(
            "On: with nothing in either hand, Valheim's own movement, jumping, physics and animations take over (as with a tool or a bow). Off: bare hands are Elden Ring's fists (the BareHands moveset).", null, ref order));
        GuardTowardCamera = Bind(c, CONTROLS, "GuardTowardCamera", false, Ordered(
            "Off (Elden Ring): guarding unlocked, the player turns the way it moves. On (Valheim-like): while guarding it faces the crosshair (the camera's way) and moves sideways and back as when locked on. Also for EmptyHandGuard's guard.", null, ref order));
        // Bound within 0 to 30 degrees; 0 turns free aim off.
        FreeAimVertical = Bind(c, CONTROLS, "FreeAimVertical", 10, Ordered(
            "Unlocked, attacks aim up or down the way the camera looks, as in Elden Ring, by up to this many degrees either way (the swing's reach and the upper body tilt about the hips). 0 = off.",
            new AcceptableValueRange<int>(0, 30), ref order));
        // BetterJumping was InstantJump.
        if (_orphans?.TryGetValue(new ConfigDefinition(CONTROLS, "InstantJump"), out string instantJump) == true)
        {
            // The InstantJump value is moved before BetterJumping is bound, so a saved "false"
            // loads into BetterJumping. The `== true` is needed because `?.` yields a bool?, which
            // is null when _orphans is null.
            _orphans.Remove(new ConfigDefinition(CONTROLS, "InstantJump"));
            _orphans[new ConfigDefinition(CONTROLS, "BetterJumping")] = instantJump;
        }
        BetterJumping = Bind(c, CONTROLS, "BetterJumping", true, Ordered(
            "On (Valheim-like): a jump leaves the ground at once, and landing with a direction held you keep running (or sprinting) at your speed instead of stopping for the landing. Off (Elden Ring): a jump crouches first, and every landing plays out. Heavy landings (long falls) and jump attacks' landings are the same either way.", null, ref order));
        // Bound within 10 to 60 metres.
        LockOnRange = Bind(c, CONTROLS, "LockOnRange", 30, Ordered(
            "How far away (metres) an enemy can be locked on to; a lock breaks at half as far again. Elden Ring's sandbox used 15.",
            new AcceptableValueRange<int>(10, 60), ref order));
        NoLockOnRecentre = Bind(c, CONTROLS, "NoLockOnRecentre", true, Ordered(
            "On: the lock-on button does nothing when there is nothing to lock onto. Off (Elden Ring): it recentres the camera behind the player.", null, ref order));
        CameraAutoRotation = Bind(c, CONTROLS, "CameraAutoRotation", true, Ordered(
            "On (Elden Ring): with a gamepad and no lock-on, the camera gently turns to follow the way the player moves (not while the right stick turns it, nor for 3 seconds after). Off: the camera turns only by the right stick.", null, ref order));
        // The pixel threshold for a mouse flick, with its earlier section "Input - Behaviour".
        LockSwitchFlick = Bind(c, CONTROLS, "LockOnSwitchFlick", 45, Ordered(
            "Locked on, flick the mouse this far (pixels, within about a fifth of a second) left or right to switch to the next target that way; the right stick switches when pushed over. Higher: a bigger flick.",
            new AcceptableValueRange<int>(10, 400), ref order), "Input - Behaviour");
        AutoLockOn = Bind(c, CONTROLS, "ToggleAutoLock-On", false, Ordered(
            "Set auto lock-on to new target when former target dies: the lock moves to the enemy nearest the crosshair, as Elden Ring's Auto Lock-On. Off: the lock ends with the target.", null, ref order));
        AutoTarget = Bind(c, CONTROLS, "UnlockedAimAssist", false, Ordered(
            "Automatically target an enemy when attacking with no lock, as Elden Ring's Auto Target: an attack turns toward the nearest enemy within 6 m in the direction pushed (or faced), as far as the attack can turn, without locking on.", null, ref order));
        LeftJoystickInventory = Bind(c, CONTROLS, "LeftJoystickInventory", true, Ordered(
            "Gamepad, inventory open. Off (Valheim): the left stick and the D-pad move the selection and the player stands still. On: the left stick walks and only the D-pad moves the selection.", null, ref order));
        // A string path, not a KeyboardShortcut; an empty string leaves the radial wheel on its
        // own button.
        RadialWheelButton = Bind(c, CONTROLS, "RadialWheelButton", "<Gamepad>/dpad/down", Ordered(
            "Where Valheim's radial wheel (held) goes when its gamepad button is the one the Skill action uses (the left trigger in Valheim's alternative layouts). D-pad down: a tap still sits, a hold opens the wheel. Empty: the wheel stays where it is.", null, ref order));
        DodgeInInventory = Bind(c, CONTROLS, "DodgeInInventory", true, Ordered(
            "Gamepad, inventory open. Off (Valheim): B closes the inventory. On: B dodges and sprints as usual (with LeftJoystickInventory, in the stick's direction) and only Y closes the inventory. B still closes the dialogs opened from it (split, skills...).", null, ref order));

        // Each action's bindings as a pair of editable strings. The path's own
        // form is what Binding parsing accepts; Valheim's names follow its settings.
        foreach (string[] action in Actions)
        {
            // The value returned by InputDrawer.For travels as the ConfigDescription's tag, with
            // false here and true for the gamepad. The action's description from Actions[3] leads
            // the text.
            Keyboard[action[0]] = Bind(c, KEYBOARD, action[0], action[1], new ConfigDescription(
                $"{action[3]} Set, then press the key or mouse button. 'Valheim:Name' follows Valheim's own binding for that button; otherwise an input path such as <Keyboard>/capsLock.",
                null, InputDrawer.For(false)),
                "Input - Keyboard & Mouse");
            // Same key as the keyboard entry, but in the GAMEPAD section, with the earlier section
            // "Input - Gamepad".
            Gamepad[action[0]] = Bind(c, GAMEPAD, action[0], action[2], new ConfigDescription(
                $"{action[3]} Set, then press the gamepad button; 'Valheim:Name' follows Valheim's own binding (JoyUse: its Use button); or an input path such as <Gamepad>/buttonEast, empty for none.",
                null, InputDrawer.For(true)),
                "Input - Gamepad");
        }
        // An earlier default; changed bindings stay.
        if (Gamepad["TwoHandModifier"].Value == "<Gamepad>/buttonNorth")
            Gamepad["TwoHandModifier"].Value = "Valheim:JoyUse";

        // Counts down from 14 (the number of Movesets rows), so BareHands gets Order 14 and
        // ThrowingAxes 1. PerWeaponMovesets, at 1000, sits above them all.
        int movesetOrder = Movesets.Length;
        foreach (string[] spec in Movesets)
        {
            // A value saved under a class's earlier name shows under its new one.
            foreach (string section in (string[])["Weapons", MOVESETS])
            {
                // Rewrites a class name saved under its old name, in both the earlier "Weapons"
                // section and the current one, before Bind migrates and reads it. A saved "Club"
                // therefore loads as "Mace", which is in MovesetChoices.
                ConfigDefinition old = new(section, spec[0]);
                if (_orphans != null && _orphans.TryGetValue(old, out string saved) &&
                    Renamed.TryGetValue(saved, out string now))
                    _orphans[old] = now;
            }

            // The dropdown is MovesetChoices, group headings included. Those headings contain
            // "---" and are filtered out as values just below.
            ConfigEntry<string> entry = Bind(c, MOVESETS, spec[0], spec[1],
                new ConfigDescription(spec[2] + " Any Elden Ring class can be picked.",
                    new AcceptableValueList<string>(MovesetChoices),
                    new ConfigurationManagerAttributes { Order = movesetOrder-- }),
                "Weapons");
            // A saved divider falls back to the type's default class.
            string kept = IsDivider(entry.Value) ? spec[1] : entry.Value;
            // A saved divider is replaced by the type's default class. This happens before the
            // SettingChanged handler is attached, so the fallback does not bump MovesetVersion.
            if (entry.Value != kept) entry.Value = kept;
            // A divider is a heading, not a choice: picking one puts the last value back.
            entry.SettingChanged += (_, _) =>
            {
                // `kept` is declared inside the loop, so each entry's handler captures its own
                // last valid value. Picking a heading restores that value instead of storing the
                // heading.
                if (IsDivider(entry.Value)) { entry.Value = kept; return; }
                // Any real class change is recorded as the new fallback and bumps MovesetVersion.
                kept = entry.Value; MovesetVersion++;
            };
            // Stored under the weapon type key, which MovesetChoice, SetMoveset and ClassFor look
            // up.
            Moveset[spec[0]] = entry;
        }

        // The weapon skill per moveset; Class default follows the class's own.
        int skillOrder = Movesets.Length;
        // The two leading literals match ClassDefaultSkill and NoSkill, so the stored values
        // compare equal to those constants.
        string[] skillChoices = ["Class default", "None", .. SkillNames];
        // BareHands has its own, shorter list.
        foreach (string[] spec in Movesets.Where(m => m[0] != "BareHands"))
            Skills[spec[0]] = Bind(c, SKILLS, spec[0], ClassDefaultSkill,
                new ConfigDescription("The weapon skill (Skill button) for these weapons. Class " +
                    "default: the one its Elden Ring class has in Elden Ring (Curved Swords: " +
                    "Spinning Slash; Straight Swords: Square Off; Thrusting Swords: Impaling " +
                    "Thrust; Katanas: Unsheathe; Great Katanas: Overhead Stance; Greatswords: " +
                    "Stamp; Axes: Wild Strikes; Halberds: Charge Forth; Clubs and maces: Kick), " +
                    "or none. Any skill plays on any weapon, in its variant for the weapon's size " +
                    "where Elden Ring has one.",
                    new AcceptableValueList<string>(skillChoices), new ConfigurationManagerAttributes { Order = skillOrder-- }));
        // Bound after the other 13 types, which took Orders 14 to 2, so BareHands comes last at 1.
        // It uses the shorter BareSkills list.
        Skills["BareHands"] = Bind(c, SKILLS, "BareHands", ClassDefaultSkill,
            new ConfigDescription("The skill with nothing in the hands. Class default: Kick with Fist, " +
                "Palm Blast with Dryleaf Arts, Dryleaf Whirlwind with Dane's Footwork.",
                new AcceptableValueList<string>(BareSkills), new ConfigurationManagerAttributes { Order = skillOrder-- }));

        // Per item: their own moveset or skill, overriding the type's; the lists
        // above stay the defaults.
        PerWeaponMovesets = Bind(c, MOVESETS, "PerWeaponMovesets", false,
            new ConfigDescription(
                "On: each weapon can have a moveset of its own, picked on the radial wheel's Lanvevex page " +
                "with it held (kept with that item; two swords of one type can play different classes). A weapon " +
                "without one plays its type's (the list above). Off: every weapon plays its type's.",
                null, new ConfigurationManagerAttributes { Order = 1000 }),
            "Weapons");
        // Switching between per-item and per-type movesets changes which moveset any weapon
        // resolves to, hence the bump.
        PerWeaponMovesets.SettingChanged += (_, _) => MovesetVersion++;
        // Order 1000 puts it above the per-type skill entries on the SKILLS page.
        PerWeaponSkills = Bind(c, SKILLS, "PerWeaponSkills", false,
            new ConfigDescription(
                "On: each weapon can have a skill of its own, picked on the radial wheel's Weapon Skill page " +
                "with it held (kept with that item). A weapon without one has its type's (the list below). " +
                "Off: every weapon has its type's.",
                null, new ConfigurationManagerAttributes { Order = 1000 }));
        // The earlier section "Weapons" is searched for a saved value.
        ThrowSpears = Bind(c, MOVESETS, "ThrowSpears", false,
            "Off (Elden Ring's Smithscript Spear): the spear heavy throws a spear and the one in your hand stays. On (Valheim): the spear itself flies, leaves your inventory and lands where it hits, to be picked up.", "Weapons");

        // A counter separate from `order`. Combat entries count down from 100: DamageScale takes
        // 100 and ValheimIframes 91.
        MenuOrder combatOrder = new() { combat = 100 };

        DamageScale = Bind(c, COMBAT, "DamageScale", 1f, CombatOrdered(
            "Multiplies the damage of every Lanvevex swing (1 = the weapon's own damage on a first light attack).",
            null, ref combatOrder), "Balance");
        AdrenalineCostScale = Bind(c, COMBAT, "AdrenalineCostScale", 1f, CombatOrdered(
            "Multiplies what every weapon skill costs in adrenaline (1 = Elden Ring's FP; 0 = free).",
            new AcceptableValueRange<float>(0f, 2f), ref combatOrder), "Balance");
        // Rounds to one decimal: 1.27 becomes Mathf.Round(12.7) / 10 = 1.3. Mathf.Round sends
        // halves to the even number, so 0.25 becomes 0.2. Writing r fires this handler again, and
        // the inequality check then stops the recursion.
        AdrenalineCostScale.SettingChanged += (_, _) =>
        {
            float r = Mathf.Round(AdrenalineCostScale.Value * 10) / 10;
            if (r != AdrenalineCostScale.Value) AdrenalineCostScale.Value = r;
        };
        // Bound within 0 to 100; its old "Balance/GuardBlowAt" value was dropped above.
        GuardBlowPercent = Bind(c, COMBAT, "GuardBlowPercent", 85, CombatOrdered(
            "A blocked blow that alone fills at least this percent of Valheim's block meter, without filling it, throws the player back in Elden Ring's back roll. A full meter is a guard break instead, so 100 = never.",
            new AcceptableValueRange<int>(0, 100), ref combatOrder), "Balance");
        // Listed on the combat page, but its saved value is still looked for in the earlier
        // "Visuals" section.
        HitStop = Bind(c, COMBAT, "HitStop", false, CombatOrdered(
            "Elden Ring's hit-stop: the attacker's swing and the target freeze for a moment when a hit lands. Off: swings carry straight through.",
            null, ref combatOrder), "Visuals");
        KnockdownPercent = Bind(c, COMBAT, "KnockdownPercent", 50, CombatOrdered(
            "A single hit taking at least this percent of maximum health (after armour) knocks the player down, as Elden Ring's knockdown; smaller hits don't stagger.",
            new AcceptableValueRange<int>(0, 100), ref combatOrder), "Balance");
        // No earlier section is given, so only a value already in COMBAT loads.
        RemoveBlockForce = Bind(c, COMBAT, "RemoveBlockForce", true, CombatOrdered(
            "On (Elden Ring): blocking a melee blow doesn't push the attacker back. Off (Valheim): the guarding item's Block Force shoves it away.",
            null, ref combatOrder));
        SledgeAoeChargedOnly = Bind(c, COMBAT, "SledgeAoeChargedOnly", true, CombatOrdered(
            "On: a sledgehammer's area blow (its shockwave) comes only with fully charged heavies, guard counters and the Smithscript Hammer's fully charged throws. Off: uncharged heavies (and throws) slam too, which is overpowered.",
            null, ref combatOrder));
        WeaponKnockbackScale = Bind(c, COMBAT, "WeaponKnockbackScale", 1f, CombatOrdered(
            "Multiplies how far Lanvevex's hits push what they strike (Valheim's weapon knockback, its Attack Force). 1 = Valheim's; lower it for weapons such as maces that shove enemies far away, 0 = no push.",
            new AcceptableValueRange<float>(0f, 2f), ref combatOrder));
        // Same one-decimal rounding as AdrenalineCostScale, but through Math.Round on a double.
        // 1.27f widens to about 1.2699999 and rounds to 1.3.
        WeaponKnockbackScale.SettingChanged += (_, _) =>
        {
            float r = (float)Math.Round(WeaponKnockbackScale.Value, 1);
            if (WeaponKnockbackScale.Value != r) WeaponKnockbackScale.Value = r;
        };
        // Bound under "StaggerScale"; the field name differs from the key.
        PoiseScale = Bind(c, COMBAT, "StaggerScale", 1f, CombatOrdered(
            "Multiplies how much each swing staggers (and each skill's blast). 1 = Lanvevex's; 0 = none.",
            new AcceptableValueRange<float>(0f, 3f), ref combatOrder), "Balance");
        // Same one-decimal rounding and recursion guard as WeaponKnockbackScale.
        PoiseScale.SettingChanged += (_, _) =>
        {
            float r = (float)Math.Round(PoiseScale.Value, 1);
            if (PoiseScale.Value != r) PoiseScale.Value = r;
        };
        // The last entry on the combat page, at Order 91.
        ValheimIframes = Bind(c, COMBAT, "ValheimIframes", false, CombatOrdered(
            "Off (Elden Ring): rolls are invincible for frames 0-13 at 30 per second (0.43 s; 0-12 when heavily loaded), the backstep for 0-7 (0.23 s). On (Valheim): every roll and backstep is invincible from its start for as long as Valheim's own dodge is (0.44 s), and a new one waits as long after the last as Valheim's does (0.92 s).", null, ref combatOrder));
        // STAMINA entries use plain descriptions and no menu order. Their saved values are also
        // looked for in the earlier "Balance" section.
        NegativeStamina = Bind(c, STAMINA, "NegativeStamina", true,
            "On (Elden Ring): any attack can start while there is stamina left, whatever it costs. One that runs the bar dry leaves it empty (flashing red) until that attack is over, so no chain goes on and the next press is a first attack; then it refills as usual. Off (Valheim): an attack needs its whole cost.", "Balance");
        // Bound within 25 to 400 percent.
        StaminaRegenRate = Bind(c, STAMINA, "StaminaRegenRate", 100, new ConfigDescription(
            "Stamina regeneration, in percent: Valheim's own world setting (setkey staminaregenrate), applied while Lanvevex is enabled. 100 = vanilla.",
            new AcceptableValueRange<int>(25, 400)), "Balance");
        SneakStamina = Bind(c, STAMINA, "SneakStamina", true,
            "On: sneaking (crouched and moving) drains stamina as in Valheim. Off (Elden Ring): crouching is free. Sneak skill is raised either way.", "Balance");
        GearPenalties = Bind(c, STAMINA, "GearPenalties", false,
            "Valheim's movement penalties from gear (heavy armour, tower shields, big weapons): on, walking and running pay the items' movement modifier, sprinting 1.5 times it, and running and jumping cost more stamina, as in Valheim. Off: gear never slows the player or adds to those costs; its bonuses (Fenris armour) still count.", "Balance");

        // A plain description with the earlier section "Visuals".
        LockOnDot = Bind(c, VISUALS, "LockOnDot", true, "A dot on the locked-on target, as in Elden Ring.", "Visuals");
        SwingTrails = Bind(c, VISUALS, "SwingTrails", true,
            "The weapon's white swing trail over each hit's active frames.", "Visuals");
        // An old 0-1 setting: the percentage keeps its meaning.
        if (_orphans?.TryGetValue(new ConfigDefinition(VISUALS, "SprintLean"), out string oldLean) == true &&
            float.TryParse(oldLean, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float leanShare))
        {
            // The old 0-1 share is parsed with the invariant culture, so "0.65" reads the same in
            // any locale. It becomes 65 under the new key, and "0.333" becomes 33. If parsing
            // fails, the old entry stays put and SprintLeanPercent loads its default of 65.
            _orphans.Remove(new ConfigDefinition(VISUALS, "SprintLean"));
            _orphans[new ConfigDefinition(VISUALS, "SprintLeanPercent")] = ((int)Math.Round(leanShare * 100)).ToString();
        }
        // Bound within 0 to 100 percent.
        SprintLean = Bind(c, VISUALS, "SprintLeanPercent", 65, new ConfigDescription(
            "How much of Elden Ring's forward lean the sprint keeps, in percent (Valheim's character already stoops; 100 = all of it).",
            new AcceptableValueRange<int>(0, 100)), "Visuals");
        // Its saved value is also looked for in the earlier "Sound" section.
        GuardCounterSound = Bind(c, SOUND, "GuardCounterSound", true,
            "The guard counter's own Elden Ring sound, on top of Valheim's swing (needs the sandbox's baked sounds; see README).", "Sound");
        // The volumes' old entries; they are percentages now.
        foreach (string key in (string[])["GuardCounterVolume", "GuardBreakVolume", "ParryVolume"])
        {
            // The old volume keys are dropped from both the current and the earlier "Sound"
            // section. Their values are not carried into the Percent keys.
            _orphans?.Remove(new ConfigDefinition(SOUND, key));
            _orphans?.Remove(new ConfigDefinition("Sound", key));
        }
        // No earlier section is given, so a fresh file starts at 30.
        GuardCounterVolume = Bind(c, SOUND, "GuardCounterVolumePercent", 30, new ConfigDescription(
            "Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
        GuardBreakVolume = Bind(c, SOUND, "GuardBreakVolumePercent", 40, new ConfigDescription(
            "Elden Ring's guard-break sound when the block meter fills, at this level (percent of the game's own mix), on top of Valheim's block sound (Valheim has none of its own). Needs the sandbox's baked sounds (see README). 0 = off.", new AcceptableValueRange<int>(0, 100)));
        // The two levels were once the other way round.
        if (GuardCounterVolume.Value == 40 && GuardBreakVolume.Value == 30)
        {
            // Only the exact pair 40 and 30 is swapped, whether saved as defaults or picked. Any
            // other pair of levels stays as it is.
            GuardCounterVolume.Value = 30;
            GuardBreakVolume.Value = 40;
        }
        // No earlier section is given for any of the remaining sound or debug entries.
        ParrySound = Bind(c, SOUND, "ParrySound", true,
            "On: a parry (Valheim's perfect block) rings with Elden Ring's parry sound instead of Valheim's; its flash stays. Off: Valheim's. Needs the sandbox's baked sounds (see README).");
        // Bound under "ParryVolumePercent" within 0 to 100; the old "ParryVolume" key was dropped
        // above.
        ParryVolume = Bind(c, SOUND, "ParryVolumePercent", 40, new ConfigDescription(
            "Its level, in percent of the game's own mix.", new AcceptableValueRange<int>(0, 100)));
        // Bound within 0 to 100 percent; 0 turns the skill sounds off.
        SkillVolume = Bind(c, SOUND, "SkillVolumePercent", 60, new ConfigDescription(
            "The weapon skills' Elden Ring sounds, in percent of their own level (at 100 they stand out over Valheim's). Needs the sandbox's baked sounds (see README). 0 = off.", new AcceptableValueRange<int>(0, 100)));
        // The DEBUG entries have no menu order and no earlier sections.
        IframeDebug = Bind(c, DEBUG, "IframeDebug", false,
            "Shows invincibility: a pale blue capsule round the player while hits pass through, and at the top of the screen the current action's frame and its i-frame window (Elden Ring's or, with ValheimIframes, Valheim's).");
        // A debug switch read alongside AdrenalineCostScale; unlike a scale of 0, it is described
        // as playing the skills in full.
        SkillsFree = Bind(c, DEBUG, "SkillsFree", false,
            "For testing: weapon skills play in full without spending adrenaline.");
        NoDamageRoll = Bind(c, DEBUG, "NoDamageRoll", false,
            "For testing: Valheim's random roll on every blow (its weapon skill's factor, from 15% under to 15% over) is off: each blow does the middle of that range, so damage buffs can be compared hit for hit.");
        // A plain boolean; the description text is its only setup here.
        HitboxDebug = Bind(c, DEBUG, "HitboxDebug", false,
            "Draws the weapons' hit capsules: each held item's always (green, red while a hit window is open) and Elden Ring's own blade path during a window (yellow). A hit lands where either touches.");
        CombatLog = Bind(c, DEBUG, "CombatLog", false,
            "On-screen list of recent stamina use and damage dealt, with totals. Switching it off clears it.");
        // Also a plain boolean with no handler, so switching it has no effect inside this class.
        EventLog = Bind(c, DEBUG, "EventLog", false,
            "Writes every swing, hit, stamina use and reaction to the BepInEx log and results.log. Each line is a disk write, so leave it off when playing.");
    }
}
