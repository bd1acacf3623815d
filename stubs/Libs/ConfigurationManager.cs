// Stand-in for the configuration manager plug-in (ConfigurationManager, GUID _shudnal.ConfigurationManager): while its
// window is shown, it draws every loaded plug-in's settings each OnGUI, calling a setting's CustomDrawer (from the
// ConfigurationManagerAttributes tag, read by name) in place of its own field. Plain; not its code.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ConfigurationManager
{
    [BepInPlugin(GUID, "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "_shudnal.ConfigurationManager";
        ConfigDefinition _clickRow;
        string _clickLabel;

        public bool DisplayingWindow { get; set; }

        /// <summary>Host: clicks the button labelled <paramref name="label"/> in that setting's row the next time it is drawn.</summary>
        public void Click(ConfigDefinition setting, string label)
        {
            _clickRow = setting;
            _clickLabel = label;
        }

        /// <summary>Whether something else has claimed Escape this frame; with no console here, nothing has.</summary>
        public bool ConsoleHandlesEscape() => false;

        void Update()
        {
            if (DisplayingWindow && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !ConsoleHandlesEscape())
                DisplayingWindow = false;
        }

        void OnGUI()
        {
            if (!DisplayingWindow) return;
            foreach (var plugin in Chainloader.PluginInfos.Values.Select(i => i.Instance).Where(p => p != null && p != this).ToList())
            {
                var config = plugin.Config;
                var rows = config.Keys.Select(k => config[k])
                    .OrderBy(e => e.Definition.Section, StringComparer.Ordinal)
                    .ThenByDescending(e => Tag(e, "Order") as int? ?? 0)
                    .ThenBy(e => e.Definition.Key, StringComparer.Ordinal);
                foreach (var entry in rows.ToList()) Draw(entry);
            }
        }

        void Draw(ConfigEntryBase entry)
        {
            GUILayout.s_click = entry.Definition == _clickRow ? _clickLabel : null;
            try
            {
                if (Tag(entry, "CustomDrawer") is Action<ConfigEntryBase> drawer) drawer(entry);
                else if (entry.Description.AcceptableValues != null && entry.Description.AcceptableValues.GetType().Name.StartsWith("AcceptableValueList"))
                    GUILayout.Label(entry.GetSerializedValue(), ConfigurationManagerStyles.GetComboBoxStyle());
                else
                    GUILayout.TextField(entry.GetSerializedValue());
            }
            finally
            {
                // A button drawn with the label took the click.
                if (entry.Definition == _clickRow && GUILayout.s_click == null) _clickRow = null;
                GUILayout.s_click = null;
            }
        }

        /// <summary>A field of the setting's ConfigurationManagerAttributes tag, found by name as the real manager does.</summary>
        static object Tag(ConfigEntryBase entry, string field)
        {
            var tag = entry.Description.Tags.FirstOrDefault(t => t?.GetType().Name == "ConfigurationManagerAttributes");
            return tag?.GetType().GetField(field)?.GetValue(tag);
        }
    }

    public static class ConfigurationManagerStyles
    {
        static GUIStyle s_comboBox;
        public static GUIStyle GetComboBoxStyle() => s_comboBox ??= new GUIStyle(GUI.skin.box);
    }
}
