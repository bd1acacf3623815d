using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Lanvevex;

// ConfigurationManager gives every input setting a text box, which can only be filled by hand. This draws
// a "Set" button instead that records the next press anywhere, and only that press.
static class InputDrawer
{
    static ConfigEntryBase _listening;
    static int _startFrame;
    static int _drawnFrame;
    static bool _escapePatched;

    /// <summary>
    /// A capture counts only while its row was drawn within the last two frames. Once the menu
    /// stops drawing it, Escape is no longer claimed.
    /// </summary>
    static bool Listening => _listening != null && Time.frameCount - _drawnFrame <= 2;

    // While a key is being set, ConfigurationManager is told that Escape is already handled, so Escape
    // cancels the capture instead of also closing the whole menu.
    static void PatchEscape()
    {
        // The flag is set before trying, so a failed lookup or patch is reported once rather than
        // on every draw.
        _escapePatched = true;
        try
        {
            var handlesEscape = AccessTools.Method(AccessTools.TypeByName("ConfigurationManager.ConfigurationManager"), "ConsoleHandlesEscape");
            if (handlesEscape == null)
            {
                Plugin.Report("patch: ConfigurationManager.ConsoleHandlesEscape not found (Escape closes the menu while setting a key)");
                return;
            }
            new Harmony("com.obnovo.lanvevex.escape").Patch(handlesEscape, postfix: new HarmonyMethod(typeof(InputDrawer), nameof(KeepEscape)));
        }
        catch (Exception e)
        {
            Plugin.Report($"patch: ConfigurationManager.ConsoleHandlesEscape failed: {e.Message}");
        }
    }

    /// <summary>
    /// This only ever turns false into true; a true result from ConfigurationManager is kept.
    /// </summary>
    static void KeepEscape(ref bool __result) => __result = __result || Listening;

    // The moveset dividers carry colour tags in their text; rich text on the combo box style renders
    // them instead of showing the tags.
    public static void PatchDropdowns(Harmony harmony)
    {
        var getComboBoxStyle = AccessTools.Method(AccessTools.TypeByName("ConfigurationManager.ConfigurationManagerStyles"), "GetComboBoxStyle");
        if (getComboBoxStyle == null)
        {
            Plugin.Report("patch: ConfigurationManagerStyles.GetComboBoxStyle not found (the moveset dividers show their colour tags)");
            return;
        }

        try
        {
            harmony.Patch(getComboBoxStyle, postfix: new HarmonyMethod(typeof(InputDrawer), nameof(RichDropdown)));
        }
        catch (Exception e)
        {
            Plugin.Report($"patch: ConfigurationManagerStyles.GetComboBoxStyle failed: {e.Message}");
        }
    }

    static void RichDropdown(GUIStyle __result)
    {
        if (__result != null) __result.richText = true;
    }

    public static ConfigurationManagerAttributes For(bool gamepad) => new()
    {
        CustomDrawer = entry => Draw(entry, gamepad)
    };

    static void Draw(ConfigEntryBase entry, bool gamepad)
    {
        // The drawer works only on string entries; any other type throws InvalidCastException
        // here.
        var setting = (ConfigEntry<string>)entry;
        // The Escape patch is made on the first draw of any input row, not at load.
        if (!_escapePatched) PatchEscape();

        // A capture whose row has not been drawn for a couple of frames (the menu was closed) is dropped.
        if (_listening != null && Time.frameCount - _drawnFrame > 2) _listening = null;
        _drawnFrame = Time.frameCount;

        // IMGUI runs OnGUI for several events per frame. Reading presses only on Layout takes a
        // press once and switches the row between layout and repaint. A Set click on frame 100
        // gives _startFrame 101, so presses count from frame 102, and the click itself is not
        // recorded.
        if (_listening == entry && Event.current.type == EventType.Layout && Time.frameCount > _startFrame && Pressed(gamepad, out var path))
        {
            _listening = null;
            // Escape ends the capture with a null path, leaving the value unchanged.
            if (path != null) setting.Value = path;
        }

        GUILayout.BeginHorizontal();
        if (_listening == entry)
        {
            GUILayout.Label(gamepad ? "Press a gamepad button... (Esc: cancel)" : "Press a key or mouse button... (Esc: cancel)", GUILayout.ExpandWidth(true));
        }
        else
        {
            if (GUILayout.Button("Set", GUILayout.ExpandWidth(false)))
            {
                _listening = entry;
                _startFrame = Time.frameCount + 1;
                // Dropping keyboard focus keeps a focused text field from showing its own edit
                // text over the new value.
                GUIUtility.keyboardControl = 0;
            }
            if (GUILayout.Button("Default", GUILayout.ExpandWidth(false)))
            {
                setting.Value = (string)entry.DefaultValue;
                GUIUtility.keyboardControl = 0;
            }
            var typed = GUILayout.TextField(setting.Value ?? "", GUILayout.ExpandWidth(true));
            // Only an actual edit is written back to the entry.
            if (typed != setting.Value) setting.Value = typed;
        }
        GUILayout.EndHorizontal();
    }

    // Only a press made this frame counts, so a button held down is not recorded again and again.
    static bool Pressed(bool gamepad, out string path)
    {
        path = null;

        // Escape cancels the capture and is never recorded: a binding you could not read
        // back would be unrecoverable.
        var keyboard = Keyboard.current;
        // Escape is checked before the gamepad branch, so it also cancels a gamepad capture.
        if (keyboard is {escapeKey.wasPressedThisFrame: true}) return true;

        if (gamepad)
        {
            foreach (var pad in Gamepad.all)
            {
                foreach (var control in pad.allControls)
                {
                    // Synthetic buttons are derived from other controls, so skipping them records
                    // the physical button.
                    if (control is not ButtonControl button || button.synthetic || !button.wasPressedThisFrame) continue;

                    // Stick directions are skipped, and so are the halves of any d-pad but the
                    // gamepad's own.
                    if (control.parent is StickControl || control.parent is DpadControl && control.parent != pad.dpad) continue;

                    // The device part of the path is cut off so the binding fits any gamepad. A
                    // pad at "/Pad" with a control at "/Pad/dpad/up" gives "<Gamepad>/dpad/up".
                    path = "<Gamepad>/" + control.path.Substring(pad.path.Length + 1);
                    return true;
                }
            }
            return false;
        }

        if (keyboard != null)
        {
            foreach (var key in keyboard.allKeys)
            {
                if (key != null && key.wasPressedThisFrame)
                {
                    path = "<Keyboard>/" + key.name;
                    return true;
                }
            }
        }

        var mouse = Mouse.current;
        if (mouse != null)
        {
            // Only these five buttons count; mouse movement and the scroll wheel are never
            // recorded.
            foreach (var button in new ButtonControl[] { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.forwardButton, mouse.backButton })
            {
                if (button != null && button.wasPressedThisFrame)
                {
                    path = "<Mouse>/" + button.name;
                    return true;
                }
            }
        }

        return false;
    }
}

// What ConfigurationManager reads by name: CustomDrawer is drawn in place of its text box.
sealed class ConfigurationManagerAttributes
{
    public Action<ConfigEntryBase> CustomDrawer;
    public int? Order;
}
