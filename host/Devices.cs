// The user's part, on the stand-in (stubs/): a keyboard, a mouse and a gamepad as the engine has them, and the
// configuration manager as BepInEx loads it when installed; standard input presses, moves and clicks them.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Manager = ConfigurationManager.ConfigurationManager;

namespace Lanvevex.Host
{
    public static class Devices
    {
        static readonly ConcurrentQueue<string> s_lines = new();
        static Manager s_manager;

        /// <summary>Adds the devices, and loads the configuration manager from the plug-in folder before the plug-in that uses it.</summary>
        public static void Add(string pluginDir)
        {
            InputSystem.AddDevice<Keyboard>();
            InputSystem.AddDevice<Mouse>();
            InputSystem.AddDevice<Gamepad>();
            s_manager = Chainloader.Load<Manager>(Path.Combine(pluginDir, "ConfigurationManager.dll"));
        }

        /// <summary>Reads standard input on its own thread until it is closed; Pump applies what came.</summary>
        public static void Listen() =>
            new Thread(() => { for (string line; (line = Console.In.ReadLine()) != null;) s_lines.Enqueue(line); }) { IsBackground = true }.Start();

        public static void Pump()
        {
            while (s_lines.TryDequeue(out var line)) Apply(line);
        }

        /// <summary>
        /// One line of input, felt at the next frame: `down|up &lt;path&gt;` or a game button's name, `move &lt;path&gt; x y`,
        /// `manager open|close`, `click &lt;label&gt; &lt;key&gt; &lt;section&gt;`. A line it can't use is reported.
        /// </summary>
        public static void Apply(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try
            {
                switch (a[0])
                {
                    case "down" or "up" when a.Length == 2 && !a[1].Contains('/'):
                        ZInput.SetButton(a[1], a[0] == "down");
                        break;
                    case "down" or "up" when a.Length == 2 && InputSystem.FindControl(a[1]) is ButtonControl button:
                        if (a[0] == "down") button.Press();
                        else button.Release();
                        break;
                    case "move" when a.Length == 4 && InputSystem.FindControl(a[1]) is Vector2Control stick:
                        stick.Set(new Vector2(float.Parse(a[2], CultureInfo.InvariantCulture), float.Parse(a[3], CultureInfo.InvariantCulture)));
                        break;
                    case "manager" when a.Length == 2 && a[1] is "open" or "close":
                        s_manager.DisplayingWindow = a[1] == "open";
                        break;
                    case "click" when a.Length > 3:
                        s_manager.Click(new ConfigDefinition(string.Join(" ", a.Skip(3)), a[2]), a[1]);
                        break;
                    default:
                        Plugin.Report($"{line}: unknown input or path");
                        break;
                }
            }
            catch (FormatException e)
            {
                Plugin.Report($"{line}: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
