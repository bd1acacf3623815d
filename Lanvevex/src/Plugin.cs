/*
 * Entry point of a BepInEx plugin. Awake binds settings, loads two binary data files from the
 * plugin folder, applies the Harmony patches, and records a line in results.log. Each frame,
 * Update flips the enable setting on the toggle key, reads commands.txt at most every 0.25 s and
 * ticks the command queue. OnGUI draws the combat log and, when the debug setting is on, the local
 * controller's iframe status.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Lanvevex.Anim;
using Lanvevex.Sim;
using HarmonyLib;
using UnityEngine;

namespace Lanvevex;

[BepInPlugin(Guid, "Lanvevex", "0.7.0")]
[BepInDependency("_shudnal.ConfigurationManager", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.obnovo.lanvevex";
    internal static ManualLogSource Log;
    internal static string Dir;
    internal static int DataHash;
    private static string _results;
    private float _nextPoll;

    private void Awake()
    {
        Log = Logger;
        Dir = Path.GetDirectoryName(Info.Location);
        _results = Path.Combine(Dir, "results.log");
        Settings.Bind(Config);
        Application.runInBackground = true;
        // Data loads before any patch is applied, so by the time patches are installed, the data
        // has either loaded or its absence has been reported.
        LoadData();
        Harmony harmony = new Harmony(Guid);
        Patches.Apply(harmony);
        Hands.Apply(harmony);
        SkillWheel.Apply(harmony);
        WeaponTooltip.Apply(harmony);
        BalanceSync.Apply(harmony, Config);
        InputDrawer.PatchDropdowns(harmony);
        Report($"loaded {Info.Metadata.Version}");
    }

    private static void LoadData()
    {
        string data = Path.Combine(Dir, "lanvevex_data.bin");
        string anims = Path.Combine(Dir, "lanvevex_anims_all.bin");
        try
        {
            if (File.Exists(data))
            {
                ErData.Load(data);
                byte[] bytes = File.ReadAllBytes(data);
                // DataHash is a 32-bit FNV-1a hash of the data file, XORed with the anims file's
                // byte length, or with 0 if that file is absent. A failure inside the try leaves
                // DataHash at 0.
                uint fnv = 2166136261;
                foreach (byte b in bytes) fnv = (fnv ^ b) * 16777619u;
                DataHash = (int)fnv ^ (File.Exists(anims) ? (int)new FileInfo(anims).Length : 0);
            }
            else
            {
                Report("missing lanvevex_data.bin: generate it (see README); Lanvevex stays off");
            }
            if (File.Exists(anims))
            {
                Controller.Clips = Clips.Load(anims);
                // ErData.Weapons?.Length prints as empty when the data file was missing.
                Report($"data: {ErData.Weapons?.Length} weapons, {Controller.Clips.Count} clips");
            }
            else
            {
                Report("missing lanvevex_anims_all.bin: generate it (see README); Lanvevex stays off");
            }
        }
        catch (Exception e)
        {
            Report("data failed to load: " + e);
        }
    }

    public static void Trace(string line)
    {
        if (Settings.EventLog.Value) Report(line);
    }

    public static void Report(string line)
    {
        Log?.LogInfo(line);
        // Write failures, including those before Awake sets _results, are swallowed, so reporting
        // never throws.
        try { File.AppendAllText(_results, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}"); }
        catch { }
    }

    private void Update()
    {
        if (Settings.ToggleKey.Value.IsDown())
        {
            Settings.Enabled.Value = !Settings.Enabled.Value;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                "Lanvevex " + (Settings.Enabled.Value ? "on" : "off"));
        }
        // _nextPoll starts at 0, so the first frame polls. Unscaled time keeps polling going when
        // the time scale is 0.
        if (Time.unscaledTime >= _nextPoll)
        {
            _nextPoll = Time.unscaledTime + 0.25f;
            Commands.Poll(Path.Combine(Dir, "commands.txt"));
        }
        Commands.Tick();
        Bindings.TrackModifier();
    }

    private void LateUpdate() => Commands.Late();

    private GUIStyle _iframeStyle;

    private void OnGUI()
    {
        CombatLog.OnGUI();
        if (!Settings.IframeDebug.Value) return;
        Controller c = Controller.Local;
        if (c is null || !c.Active) return;
        string s = c.IframeStatus();
        if (string.IsNullOrEmpty(s)) return;
        // The style is built lazily because GUI.skin can only be read inside OnGUI.
        _iframeStyle ??= new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        // Centred 600 px box: at a width of 1920, x = 960 - 300 = 660.
        GUI.Box(new Rect(Screen.width / 2f - 300f, 110f, 600f, 30f), s, _iframeStyle);
    }
}
