// Stand-in for the game's input (ZInput): buttons by name, whose held state a host sets, or a definition's binding
// reads. Plain; not the game's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// A host sets what is held (SetButton); Update, once a frame, turns that into down, up and held-time for the
/// frame. A reset button reads as idle until it is pressed again. A button with a definition is held while its
/// action's binding (its override, where one is set) is pressed.
/// </summary>
public class ZInput
{
    public class ButtonDef
    {
        public InputAction ButtonAction;
    }

    class Button
    {
        public bool Wanted, Held, Down, Up, Reset;
        public float Timer;
    }

    public static ZInput instance = new();
    public static bool s_gamepadActive;
    public static float s_joyRightStickX;
    static readonly Dictionary<string, Button> s_buttons = new();
    /// <summary>The game's gamepad radial wheel and sheathing, on the left trigger as its alternative layouts have them.</summary>
    public Dictionary<string, ButtonDef> m_buttonDefs = new()
    {
        ["JoyRadial"] = Def("<Gamepad>/leftTrigger"),
        ["JoyHide"] = Def("<Gamepad>/leftTrigger"),
    };

    static ButtonDef Def(string path)
    {
        var action = new InputAction();
        action.m_bindings.Add(new InputBinding { path = path });
        return new ButtonDef { ButtonAction = action };
    }

    static Button Get(string name)
    {
        if (!s_buttons.TryGetValue(name, out var b)) s_buttons[name] = b = new Button();
        return b;
    }

    public static void SetButton(string name, bool held) => Get(name).Wanted = held;

    public static void Update(float dt)
    {
        foreach (var (name, def) in instance.m_buttonDefs)
            Get(name).Wanted = def.ButtonAction.bindings.Any(b => InputSystem.FindControl(b.overridePath ?? b.path) is ButtonControl { isPressed: true });
        foreach (var b in s_buttons.Values)
        {
            bool was = b.Held;
            b.Held = b.Wanted;
            b.Down = b.Held && !was;
            b.Up = !b.Held && was;
            if (b.Down) b.Reset = false;
            if (b.Held) b.Timer = b.Down ? 0f : b.Timer + dt;
            else if (!b.Up) b.Timer = 0f;
        }
    }

    public ButtonDef GetButtonDef(string name) => m_buttonDefs.TryGetValue(name, out var def) ? def : null;

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var b) && b.Held && !b.Reset;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var b) && b.Down && !b.Reset;
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out var b) && b.Up && !b.Reset;
    public static float GetButtonPressedTimer(string name) => s_buttons.TryGetValue(name, out var b) ? b.Timer : 0f;

    public static void ResetButtonStatus(string name)
    {
        if (s_buttons.TryGetValue(name, out var b)) b.Reset = true;
    }

    public static bool IsGamepadActive() => s_gamepadActive;
    public static float GetJoyRightStickX(bool smooth = false) => s_joyRightStickX;
}
