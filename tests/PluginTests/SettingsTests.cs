/*
 * Tests the plug-in's settings and input through the shared host world. Config migration runs in a
 * separate host process with an old-format file, and the other tests cover the setting command,
 * per-type and per-item choices, the skill and moveset wheels, the weapon tooltip, keyboard, mouse
 * and gamepad input, and the configuration manager drawer with its toggle key. The tests drive the
 * world with host.Run scripts and check the log text they return. They feed raw device lines
 * through Input, which goes to Devices.Apply. Every test changes shared state, so each finally
 * block restores settings, item data and bindings for whichever test runs next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Lanvevex;
using Lanvevex.Host;
using Lanvevex.Tools;
using UnityEngine.InputSystem;
using Xunit;

namespace PluginTests
{
    /// <summary>
    /// Shares the "host" collection with NetTests, so xUnit runs these tests one after another
    /// against the same world and config file.
    /// </summary>
    [Collection("host")]
    public class SettingsTests(HostWorld host)
    {
        /// <summary>
        /// Reread on every use, so assertions see what the last setting command saved.
        /// </summary>
        string Cfg => File.ReadAllText(Path.Combine(host.Dir, "config", "com.obnovo.lanvevex.cfg"));
        /// <summary>
        /// The local player's current weapon. Per-item choices are written into its m_customData.
        /// </summary>
        static ItemDrop.ItemData Held => Player.m_localPlayer.GetCurrentWeapon();

        [Fact]
        public void P9_CfgWrittenAndOldOneMigrated()
        {
            // Migration happens when a host starts with an old file, so this test uses its own
            // process and directory instead of the shared world.
            string dir = Path.Combine(Path.GetTempPath(), "lanvevex-plugintests-" + Guid.NewGuid().ToString("N"));
            DataWriter.WriteAll(dir);
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            string cfg = Path.Combine(dir, "config", "com.obnovo.lanvevex.cfg");
            // Mixes old sections and keys with some in the new layout, including two values for
            // the guard counter volume, to check which one wins.
            File.WriteAllText(cfg, """
                [General]
                Enabled = false
                [Input - Behaviour]
                SeparateSprint = true
                [2 - Controls]
                InstantJump = false
                Auto-Target = true
                [Input - Gamepad]
                TwoHandModifier = <Gamepad>/buttonNorth
                [Weapons]
                OneHandedClubs = Club
                PerWeaponMovesets = true
                [5 - Movesets]
                Knives = Nonsense
                [Balance]
                DamageScale = 2
                KnockdownShare = 0.3
                [8 - Visuals]
                SprintLean = 0.5
                [Sound]
                GuardCounterVolume = 0.8
                [9 - Sound]
                GuardCounterVolumePercent = 40
                GuardBreakVolumePercent = 30
                """);
            // The commands are in place before the process starts: wait, log a status line, then
            // quit.
            File.WriteAllLines(Path.Combine(dir, "commands.txt"), ["wait 0.2", "status", "quit"]);
            // --fast mode with a 60 s limit. A host that does not quit is killed and the test
            // fails.
            using (var p = Process.Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), dir, "--fast"]))
                if (!p.WaitForExit(60000)) { p.Kill(); Assert.Fail("the host did not quit"); }
            // The log and config are read before the directory is deleted.
            string log = File.ReadAllText(Path.Combine(dir, "results.log"));
            string[] lines = File.ReadAllLines(cfg);
            Directory.Delete(dir, true);

            // The old [General] Enabled = false turned the takeover off.
            Assert.Contains("| off (disabled or no data)", log);
            // The section order is checked exactly, so adding a section means adding it here too.
            string[] sections = lines.Where(l => l.StartsWith('[')).ToArray();
            Assert.Equal(["[1 - General]", "[2 - Controls]", "[3 - Keyboard & Mouse]", "[4 - Gamepad]", "[5 - Movesets]", "[5b - Weapon Skills]",
                "[6 - Combat (server)]", "[7 - Stamina & Movement (server)]", "[8 - Visuals]", "[9 - Sound]", "[Debug]"], sections);
            // Skips to the section header and scans until the next header. It takes the single
            // "key = " line and returns the text after the key and its 3-character separator. For
            // example, "DamageScale = 2" gives "2" from index 14. It throws if the key is missing
            // or repeated in that section.
            string Value(string section, string key) =>
                lines.SkipWhile(l => l != "[" + section + "]").Skip(1).TakeWhile(l => !l.StartsWith('[')).Single(l => l.StartsWith(key + " = "))[(key.Length + 3)..];
            // Defaults, each with its description.
            Assert.Equal("Longsword", Value(Settings.MOVESETS, "OneHandedSwords"));
            Assert.Equal("<Keyboard>/z", Value(Settings.KEYBOARD, "Skill"));
            Assert.Equal("Class default", Value(Settings.SKILLS, "BareHands"));
            // BepInEx writes a "# Default value:" line above each entry.
            Assert.Contains("# Default value: Valheim:Run", lines);
            // Moved from old sections and keys, renamed, rescaled, swapped, reset or dropped.
            Assert.Equal("false", Value(Settings.GENERAL, "Enabled"));
            Assert.Equal("true", Value(Settings.CONTROLS, "SeparateSprint"));
            // The old InstantJump value carries over as BetterJumping.
            Assert.Equal("false", Value(Settings.CONTROLS, "BetterJumping"));
            // The old gamepad path is not kept, and Valheim:JoyUse is written instead.
            Assert.Equal("Valheim:JoyUse", Value(Settings.GAMEPAD, "TwoHandModifier"));
            // The old class name Club comes back as Mace.
            Assert.Equal("Mace", Value(Settings.MOVESETS, "OneHandedClubs"));
            Assert.Equal("true", Value(Settings.MOVESETS, "PerWeaponMovesets"));
            // The unknown class Nonsense falls back to Dagger.
            Assert.Equal("Dagger", Value(Settings.MOVESETS, "Knives"));
            Assert.Equal("2", Value(Settings.COMBAT, "DamageScale"));
            // The fraction 0.5 becomes the percentage 50.
            Assert.Equal("50", Value(Settings.VISUALS, "SprintLeanPercent"));
            // The values written in the new [9 - Sound] section win over the old [Sound] 0.8, and
            // the two percentages come out swapped: 40 and 30 go in, 30 and 40 come out.
            Assert.Equal("30", Value(Settings.SOUND, "GuardCounterVolumePercent"));
            Assert.Equal("40", Value(Settings.SOUND, "GuardBreakVolumePercent"));
            // The trailing spaces in "SprintLean " and "GuardCounterVolume " keep the new
            // ...Percent keys from matching.
            Assert.DoesNotContain(lines, l => l.StartsWith("InstantJump") || l.StartsWith("Auto-Target") || l.StartsWith("KnockdownShare")
                || l.StartsWith("SprintLean ") || l.StartsWith("GuardCounterVolume "));
        }

        [Fact]
        public void P9_SettingCommand()
        {
            // Entry reads each name by reflection as a public static ConfigEntry<bool> field on
            // Settings, so a name here that is not such a field fails the cast.
            string[] bools = ["ThrowSpears", "SkillsFree", "NoDamageRoll", "SwingTrails", "PerWeaponSkills", "PerWeaponMovesets", "NegativeStamina",
                "CombatLog", "EventLog", "HitboxDebug", "ValheimIframes", "IframeDebug", "Enabled", "ValheimEmptyHanded", "GuardTowardCamera"];
            ConfigEntry<bool> Entry(string name) => (ConfigEntry<bool>)typeof(Settings).GetField(name).GetValue(null);
            // Snapshot of the starting values, used to restore them in both places below.
            bool[] was = bools.Select(n => Entry(n).Value).ToArray();
            try
            {
                // One setting command per flag, each flipping its snapshot value, plus
                // ArmsOutOfTorso set to false.
                host.Run("flipped", [.. bools.Select((n, i) => $"setting {n} {!was[i]}"), "setting ArmsOutOfTorso false", "log flipped"]);
                for (int i = 0; i < bools.Length; i++)
                {
                    Assert.Equal(!was[i], Entry(bools[i]).Value);
                    // Matching with newlines on both sides checks the whole saved line for the
                    // entry's key.
                    Assert.Contains($"\n{Entry(bools[i]).Definition.Key} = {(!was[i] ? "true" : "false")}\n", Cfg);
                }
                Assert.False(Settings.ArmsOutOfTorso);
                // Restored before the float checks, so the later assertions run on the original
                // flags.
                host.Run("restored", [.. bools.Select((n, i) => $"setting {n} {was[i]}"), "setting ArmsOutOfTorso true", "wait 0.2", "log restored"]);
                Assert.Equal(was, bools.Select(n => Entry(n).Value));

                // The float snaps to a tenth, and the skill costs shown follow it (Square Off costs 8).
                Assert.Contains("Skill: <color=orange>Square Off</color> 10.4\n", host.Run("weaponinfo:", "setting AdrenalineCostScale 1.27", "weaponinfo"));
                Assert.Equal(1.3f, Settings.AdrenalineCostScale.Value);
                // Each bad command is logged and then skipped, so the script still reaches "log
                // bad done".
                string bad = host.Run("] bad done", "setting Nope true", "setting SkillsFree maybe", "setting AdrenalineCostScale x",
                    "setting Moveset NoSuchType Longsword", "setting Skill NoSuchType Kick", "setting Moveset OneHandedSwords Nonsense", "log bad done");
                // An unknown setting name is reported as unknown, while an unparseable value is
                // reported with its exception type.
                Assert.Contains("] setting: Nope unknown", bad);
                Assert.Contains("setting SkillsFree maybe: FormatException", bad);
                Assert.Contains("setting AdrenalineCostScale x: FormatException", bad);
                Assert.Contains("setting Moveset NoSuchType Longsword: KeyNotFoundException", bad);
                // An unknown type given to Skill leaves no line at all.
                Assert.DoesNotContain("setting Skill NoSuchType", bad);
                // A class outside the list lands on a divider, which puts the last class back.
                Assert.Equal("Longsword", Settings.MovesetChoice("OneHandedSwords"));
            }
            finally
            {
                host.Run("restored", [.. bools.Select((n, i) => $"setting {n} {was[i]}"), "setting ArmsOutOfTorso true", "setting AdrenalineCostScale 1", "wait 0.2", "log restored"]);
            }
        }

        [Fact]
        public void P9_TypeAndItemChoices()
        {
            try
            {
                // Per-type choices set by command show on the weapon info line. The grip in status
                // follows the chosen moveset.
                string info = host.Run("weaponinfo:", "setting Skill OneHandedSwords Wild Strikes", "setting Moveset OneHandedSwords Scimitar", "wait 0.1", "weaponinfo", "status");
                Assert.Contains("Moveset: <color=orange>Scimitar</color> | Skill: <color=orange>Wild Strikes</color>", info);
                Assert.Contains("grip OneHand Curved Sword/", info);
                // Per-item choices are stored in the held item's custom data under the lanvevex
                // keys.
                Held.m_customData["lanvevex.skill"] = "Spinning Slash";
                Held.m_customData["lanvevex.moveset"] = "Dagger";
                // The item's own choices count only with the per-weapon settings on.
                Assert.Contains("Moveset: <color=orange>Scimitar</color> | Skill: <color=orange>Wild Strikes</color>", host.Run("weaponinfo:", "weaponinfo"));
                // With both per-weapon flags on, the item's Dagger and Spinning Slash replace the
                // per-type choices, and the grip follows.
                info = host.Run("weaponinfo:", "setting PerWeaponSkills true", "setting PerWeaponMovesets true", "wait 0.1", "weaponinfo", "status");
                Assert.Contains("Moveset: <color=orange>Dagger</color> | Skill: <color=orange>Spinning Slash</color>", info);
                Assert.Contains("grip OneHand Dagger/", info);
            }
            finally
            {
                // The item's data is cleared first, and then the flags and per-type choices go
                // back to their defaults.
                Held.m_customData.Clear();
                host.Run("restored", "setting PerWeaponSkills false", "setting PerWeaponMovesets false", "setting Skill OneHandedSwords Class default",
                    "setting Moveset OneHandedSwords Longsword", "wait 0.2", "log restored");
            }
        }

        [Fact]
        public void P10_Wheels()
        {
            var radial = Hud.instance.m_radialMenu;
            try
            {
                // Hover 1 shows the class default and hover 3 shows Spinning Slash. Picking 3
                // stores it as the type's skill.
                string skills = host.Run("skill wheel:", "skillwheel", "wheelhover 1", "wheelhover 3", "wheelpick 3");
                Assert.Contains("wheel: <color=orange>Class default: Square Off</color> | Adrenaline Cost: <color=orange>8</color>", skills);
                Assert.Contains("wheel: <color=orange>Spinning Slash</color> | Adrenaline Cost: <color=orange>10 ( 5 )</color>", skills);
                Assert.Contains("skill wheel: OneHandedSwords -> Spinning Slash", skills);
                Assert.Equal("Spinning Slash", Settings.SkillChoice("OneHandedSwords"));
                // After a pick the wheel is closed by the time this frame has run.
                host.Run("closed", "wait 0.1", "log closed");
                Assert.False(radial.m_open);

                // The toggle flips the per-weapon setting and keeps the wheel open; a pick then goes on the item.
                string own = host.Run("skill wheel:", "skillwheel", "wheelpick 0", "wheelhover 0", "wheelpick 2");
                Assert.Contains("wheel: <color=orange>Per-weapon skills: On</color>", own);
                Assert.Contains("skill wheel: $item_swordiron -> None", own);
                Assert.Equal("None", Held.m_customData["lanvevex.skill"]);
                Assert.True(Settings.PerWeaponSkills.Value);

                // The wheel slot is the class's index in Settings.ErClasses plus one. If Scimitar
                // were absent, IndexOf's -1 would give slot 0.
                int scimitar = Array.IndexOf(Settings.ErClasses, "Scimitar") + 1;
                string moves = host.Run("moveset wheel:", "movesetwheel", $"wheelhover {scimitar}", $"wheelpick {scimitar}");
                Assert.Contains("wheel: <color=orange>Scimitar</color> | Elden Ring's Scimitar moveset (Curved Swords).", moves);
                Assert.Contains("moveset wheel: OneHandedSwords -> Scimitar", moves);
                Assert.Equal("Scimitar", Settings.MovesetChoice("OneHandedSwords"));

                // The game's own radial carries the plug-in's two groups beside its weapons; wheelclose shuts it.
                host.Run("opened", "wait 0.3", "radial", "log opened");
                // The game's radial lists its weapons group first and then the plug-in's two
                // groups, in this order.
                Assert.Equal(["weaponstools", "Weapon Skill", "Lanvevex"], radial.m_elements.Select(e => e.Name));
                // Opening the Weapon Skill group, hover 1 now names Spinning Slash as the class
                // default, following the earlier pick.
                radial.m_elements[1].Interact();
                Assert.Contains("wheel: <color=orange>Class default: Spinning Slash</color>", host.Run("wheel:", "wheelhover 1"));
                host.Run("closed", "wheelclose", "wait 0.1", "log closed");
                Assert.False(radial.m_open);
            }
            finally
            {
                // Closes any open wheel and resets the item data, the per-weapon flag and both
                // per-type choices.
                Held.m_customData.Clear();
                host.Run("restored", "wheelclose", "setting PerWeaponSkills false", "setting Skill OneHandedSwords Class default",
                    "setting Moveset OneHandedSwords Longsword", "wait 0.3", "log restored");
            }
        }

        [Fact]
        public void P11_WeaponTooltip()
        {
            // "show" also puts the text on the HUD, where it is found below by its object name.
            string info = host.Run("weaponinfo:", "weaponinfo show");
            Assert.Contains("weaponinfo: $item_swordiron | Damage: 20 | Quality: 1 | Moveset: <color=orange>Longsword</color> | Skill: <color=orange>Square Off</color> 8", info);
            var shown = Hud.instance.m_rootObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(t => t.name == "LanvevexTooltipTest");
            Assert.Contains("\nSkill: <color=orange>Square Off</color> 8", shown.text);
            // Unequipping shows the bare-hands line. The sword is equipped again so later tests
            // still hold it.
            Assert.Contains("weaponinfo: (bare hands)", host.Run("equip:", "unequip SwordIron", "weaponinfo", "equip SwordIron"));
        }

        /// <summary>Lines as a user types them on the host's standard input.</summary>
        static void Input(params string[] lines)
        {
            // Each line is applied at once, without waiting for frames. The world reacts during
            // the host.Run that follows.
            foreach (var line in lines) Devices.Apply(line);
        }

        [Fact]
        public void P21_KeyboardAndGamepad()
        {
            // The game's radial action. Its binding override is changed later, and finally removes
            // it.
            var radial = Hud.instance.m_radialMenu;
            var own = ZInput.instance.GetButtonDef("JoyRadial").ButtonAction;
            try
            {
                // The sprint key (an input path) and the forward button (Valheim's) run the player forward.
                var player = Player.m_localPlayer;
                // Start position and stamina, to prove the run moved the player and cost stamina.
                float z = player.transform.position.z, stamina = player.GetStamina();
                Input("down <Keyboard>/leftShift", "down Forward");
                host.Run("ran", "wait 1", "log ran");
                Input("up <Keyboard>/leftShift", "up Forward");
                // After one second held, the player must be more than 4 units further along z and
                // must have spent more than 5 stamina.
                Assert.True(player.transform.position.z - z > 4f && player.GetStamina() < stamina - 5f);
                // Dodge: on Valheim's Run button, then on the pad's east button; each dodges on its release.
                foreach (var button in new[] { "Run", "<Gamepad>/buttonEast" })
                {
                    // The 1.5 s wait lets any earlier action end before the button goes down.
                    host.Run("held", "wait 1.5", "log held");
                    Input("down " + button);
                    // Holding alone does not dodge. The dodge comes only on release.
                    Assert.DoesNotContain("Backstep", host.Run("status:", "wait 0.2", "status"));
                    Input("up " + button);
                    Assert.Contains("| Act Backstep", host.Run("status:", "wait 0.1", "status"));
                }

                // Locked on, a right-stick push switches to the next target on its side, and a mouse flick back.
                Assert.Contains("| lock TrainingDummy(Clone) |", host.Run("status:", "tp 0 0 0", "face 0", "target TrainingDummy 4",
                    "face 30", "target Boar 4", "face 0", "wait 0.2", "press LockOn", "wait 0.3", "status"));
                // A full right-stick push moves the lock to the boar. The stick is then centred
                // and a leftward mouse delta of -100 brings the lock back to the dummy.
                Input("move <Gamepad>/rightStick 1 0");
                Assert.Contains("| lock Boar(Clone) |", host.Run("status:", "wait 0.2", "status"));
                Input("move <Gamepad>/rightStick 0 0", "move <Mouse>/delta -100 0");
                Assert.Contains("| lock TrainingDummy(Clone) |", host.Run("status:", "wait 0.2", "status"));

                // The takeover moves the game's radial off the Skill trigger to the d-pad, and gives it back when off.
                host.Run("cleared", "clear TrainingDummy", "clear Boar", "wait 1.5", "log cleared");
                Input("down <Gamepad>/leftTrigger");
                // With the takeover on, the left trigger starts an act instead of opening the
                // radial, which now sits on d-pad down.
                Assert.Contains("| Act ", host.Run("status:", "wait 0.2", "status"));
                Input("up <Gamepad>/leftTrigger", "down <Gamepad>/dpad/down");
                host.Run("radial", "wait 0.1", "log radial");
                Assert.True(radial.m_open);
                Input("up <Gamepad>/dpad/down");
                // With the takeover turned off, the left trigger opens the radial again.
                host.Run("off", "wheelclose", "setting Enabled false", "wait 0.1", "log off");
                Input("down <Gamepad>/leftTrigger");
                host.Run("radial", "wait 0.1", "log radial");
                Assert.True(radial.m_open);
                // A player's own binding on the trigger stays when the takeover comes back.
                own.ApplyBindingOverride(0, "<Gamepad>/leftShoulder");
                host.Run("on", "setting Enabled true", "wait 0.1", "log on");
                Assert.Equal("<Gamepad>/leftShoulder", own.bindings[0].overridePath);
            }
            finally
            {
                // Removes the override and releases every held input, then restores the takeover
                // and clears the spawned creatures.
                own.RemoveBindingOverride(0);
                Input("up <Gamepad>/leftTrigger", "up <Gamepad>/dpad/down", "move <Gamepad>/rightStick 0 0");
                host.Run("restored", "wheelclose", "setting Enabled true", "clear TrainingDummy", "clear Boar", "tp 0 0 0", "wait 1", "log restored");
            }
        }

        [Fact]
        public void P21_DrawerAndToggleKey()
        {
            // The ConfigurationManager plug-in instance, found through BepInEx's Chainloader by
            // its GUID.
            var cm = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos[ConfigurationManager.ConfigurationManager.GUID].Instance;
            try
            {
                // Set, then the next button goes into the setting; the button then dodges.
                Input("manager open", $"click Set Dodge {Settings.KEYBOARD}");
                host.Run("listening", "wait 0.1", "log listening");
                Input("down <Mouse>/rightButton");
                host.Run("set", "wait 0.1", "log set");
                // The captured button is saved both in the entry and in the file.
                Assert.Equal("<Mouse>/rightButton", Settings.Keyboard["Dodge"].Value);
                Assert.Contains("\nDodge = <Mouse>/rightButton\n", Cfg);
                Input("up <Mouse>/rightButton");
                // After a wait, a press and release of the newly bound button gives a Backstep.
                host.Run("held", "wait 1.5", "log held");
                Input("down <Mouse>/rightButton");
                host.Run("held", "wait 0.1", "log held");
                Input("up <Mouse>/rightButton");
                Assert.Contains("| Act Backstep", host.Run("status:", "wait 0.1", "status"));
                // Default puts the keyboard Dodge back to Valheim:Run.
                Input($"click Default Dodge {Settings.KEYBOARD}");
                host.Run("default", "wait 0.1", "log default");
                Assert.Equal("Valheim:Run", Settings.Keyboard["Dodge"].Value);
                // A gamepad row takes the pad's button; Esc cancels a capture and leaves the window open.
                Input($"click Set Dodge {Settings.GAMEPAD}");
                host.Run("listening", "wait 0.1", "log listening");
                // The gamepad row takes the pad's north button.
                Input("down <Gamepad>/buttonNorth");
                host.Run("set", "wait 0.1", "log set");
                Input("up <Gamepad>/buttonNorth");
                Assert.Equal("<Gamepad>/buttonNorth", Settings.Gamepad["Dodge"].Value);
                Input($"click Default Dodge {Settings.GAMEPAD}");
                host.Run("default", "wait 0.1", "log default");
                Assert.Equal("<Gamepad>/buttonEast", Settings.Gamepad["Dodge"].Value);
                Input($"click Set Jump {Settings.KEYBOARD}");
                host.Run("listening", "wait 0.1", "log listening");
                // Escape cancels the capture, so Jump keeps its binding and the window stays open.
                Input("down <Keyboard>/escape");
                host.Run("esc", "wait 0.1", "log esc");
                Input("up <Keyboard>/escape");
                Assert.Equal("Valheim:Jump", Settings.Keyboard["Jump"].Value);
                Assert.True(cm.DisplayingWindow);
                // The movesets dropdown renders its dividers' colour tags.
                Assert.True(ConfigurationManager.ConfigurationManagerStyles.GetComboBoxStyle().richText);
                Input("manager close");

                // With F8 as the toggle key, the first press turns the takeover off. It is
                // released and a frame passes, so the second press counts separately and turns it
                // back on.
                Settings.ToggleKey.Value = new KeyboardShortcut(Key.F8);
                Input("down <Keyboard>/f8");
                Assert.Contains("| off (disabled or no data)", host.Run("status:", "wait 0.1", "status"));
                Assert.False(Settings.Enabled.Value);
                Input("up <Keyboard>/f8");
                host.Run("up", "wait 0.1", "log up");
                Input("down <Keyboard>/f8");
                Assert.Contains("| on |", host.Run("status:", "wait 0.1", "status"));
                Input("up <Keyboard>/f8");
            }
            finally
            {
                // Closes the window, clears the toggle key and resets the keyboard Dodge even if
                // an assertion failed.
                Input("manager close");
                Settings.ToggleKey.Value = KeyboardShortcut.Empty;
                Settings.Keyboard["Dodge"].Value = "Valheim:Run";
            }
        }
    }
}
