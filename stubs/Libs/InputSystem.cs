// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls): devices, controls, control paths and
// binding overrides. No device exists until a host adds one (InputSystem.AddDevice<T>()) and presses its controls
// (ButtonControl.Press/Release, Vector2Control.Set); they take effect on the next frame. Plain; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly IList<TValue> _items;
        public ReadOnlyArray(IList<TValue> items) => _items = items;
        public int Count => _items?.Count ?? 0;
        public TValue this[int index] => _items[index];
        public IEnumerator<TValue> GetEnumerator() => (_items ?? Array.Empty<TValue>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class InputControl
    {
        internal readonly List<InputControl> m_children = new List<InputControl>();
        internal InputDevice m_device;

        public string name { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device => m_device;
        public bool synthetic { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(string childName) where T : InputControl, new()
        {
            var c = new T { name = childName, parent = this };
            m_children.Add(c);
            return c;
        }

        internal IEnumerable<InputControl> Descendants() => m_children.SelectMany(c => new[] { c }.Concat(c.Descendants()));

        internal InputControl Child(string childName) =>
            m_children.FirstOrDefault(c => string.Equals(c.name, childName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Takes the state the host queued, once per frame.</summary>
        internal virtual void Advance() { }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        ReadOnlyArray<InputControl> _all;
        public bool added { get; internal set; }
        public ReadOnlyArray<InputControl> allControls => _all.Count > 0 ? _all : _all = new ReadOnlyArray<InputControl>(Descendants().ToList());
        internal abstract void MakeCurrent();
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;

        public Keyboard()
        {
            var names = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[names.Length];
            foreach (var k in names)
            {
                if (k == Key.None) continue;
                var n = k.ToString();
                // Control names as in paths: "space", "leftShift", "1" for Digit1, "OEM1".
                n = n.StartsWith("Digit") ? n.Substring(5) : n.StartsWith("OEM") ? n : char.ToLowerInvariant(n[0]) + n.Substring(1);
                var c = Add<KeyControl>(n);
                _keys[(int)k] = c;
            }
            allKeys = new ReadOnlyArray<KeyControl>(_keys.Skip(1).ToArray());
        }

        public static Keyboard current { get; private set; }
        public ReadOnlyArray<KeyControl> allKeys { get; }
        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl escapeKey => this[Key.Escape];
        /// <summary>
        /// Keyboard.current changes only when a keyboard is added in this stub, whereas Unity also
        /// makes a keyboard current when it receives input.
        /// </summary>
        internal override void MakeCurrent() => current = this;
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> s_all = new List<Gamepad>();

        public Gamepad()
        {
            dpad = Add<DpadControl>("dpad");
            // These buttons can be reached only through control paths or allControls here, since
            // this stub gives Gamepad no properties such as buttonSouth or leftTrigger, unlike
            // Unity's Gamepad.
            foreach (var n in new[] { "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder",
                "leftTrigger", "rightTrigger", "start", "select", "leftStickPress", "rightStickPress" })
                Add<ButtonControl>(n);
            leftStick = Add<StickControl>("leftStick");
            rightStick = Add<StickControl>("rightStick");
        }

        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(s_all.ToArray());
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        internal override void MakeCurrent()
        {
            current = this;
            if (!s_all.Contains(this)) s_all.Add(this);
        }
    }

    public abstract class Pointer : InputDevice
    {
        /// <summary>
        /// Pointer has only delta in this stub, so a mouse has no position or scroll control,
        /// unlike Unity's Pointer and Mouse.
        /// </summary>
        protected Pointer() => delta = Add<DeltaControl>("delta");
        public Vector2Control delta { get; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = Add<ButtonControl>("leftButton");
            rightButton = Add<ButtonControl>("rightButton");
            middleButton = Add<ButtonControl>("middleButton");
            forwardButton = Add<ButtonControl>("forwardButton");
            backButton = Add<ButtonControl>("backButton");
        }

        public static Mouse current { get; private set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        internal override void MakeCurrent() => current = this;
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_devices = new List<InputDevice>();
        static int s_frame = -1;

        /// <summary>Adds a device of the layout named by its class; it becomes that layout's current device.</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            var baseName = name ?? typeof(TDevice).Name;
            var n = baseName;
            for (var i = 1; s_devices.Any(x => x.name == n); i++) n = baseName + i;
            d.name = n;
            foreach (var c in d.Descendants()) c.m_device = d;
            d.m_device = d;
            d.added = true;
            s_devices.Add(d);
            d.MakeCurrent();
            return d;
        }

        /// <summary>
        /// Applies what the host pressed, released or moved since the last update, so this frame's wasPressedThisFrame
        /// holds the edge. Reading a control does it once per Time.frameCount by itself.
        /// </summary>
        static void Update()
        {
            s_frame = Time.frameCount;
            foreach (var d in s_devices)
                foreach (var c in d.Descendants())
                    c.Advance();
        }

        internal static void Sync()
        {
            if (s_frame != Time.frameCount) Update();
        }

        /// <summary>The first control of an added device that matches a path such as "&lt;Keyboard&gt;/space" or "/Gamepad1/dpad/up".</summary>
        public static InputControl FindControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            foreach (var d in s_devices)
            {
                // Each path part is matched only as a layout in angle brackets or as a device or
                // control name, so a "*" wildcard or a {usage} part matches nothing here, whereas
                // Unity's control paths accept both.
                if (!Matches(d, parts[0])) continue;
                InputControl c = d;
                for (var i = 1; i < parts.Length && c != null; i++) c = c.Child(parts[i]);
                if (c != null) return c;
            }
            return null;
        }

        static bool Matches(InputDevice d, string part)
        {
            if (part.StartsWith("<") && part.EndsWith(">"))
            {
                var layout = part.Substring(1, part.Length - 2);
                for (var t = d.GetType(); t != typeof(InputDevice); t = t.BaseType)
                    if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            return string.Equals(d.name, part, StringComparison.OrdinalIgnoreCase);
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> m_bindings = new List<InputBinding>();
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_bindings.ToArray());
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.m_bindings[bindingIndex];
            b.overridePath = path;
            action.m_bindings[bindingIndex] = b;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            var b = action.m_bindings[bindingIndex];
            b.overridePath = null;
            action.m_bindings[bindingIndex] = b;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_value, m_queued;
        public override float ReadValue() => value;
        internal float value { get { InputSystem.Sync(); return m_value; } }
        internal override void Advance() => m_value = m_queued;
    }

    public class ButtonControl : AxisControl
    {
        bool _was;

        /// <summary>
        /// The press point is fixed at 0.5 in this stub, whereas Unity uses the control's own press
        /// point or else the default press point from the input settings.
        /// </summary>
        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => isPressed && !_was;

        /// <summary>Host: holds the button down from the next frame on.</summary>
        public void Press() => m_queued = 1f;
        /// <summary>Host: lets the button go from the next frame on.</summary>
        public void Release() => m_queued = 0f;

        internal override void Advance()
        {
            _was = m_value >= 0.5f;
            base.Advance();
        }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_value, m_queued;
        public override Vector2 ReadValue()
        {
            InputSystem.Sync();
            return m_value;
        }

        /// <summary>Host: the value from the next frame on.</summary>
        public void Set(Vector2 value) => m_queued = value;
        internal override void Advance() => m_value = m_queued;
    }

    public class StickControl : Vector2Control { }

    /// <summary>A pointer's motion: what the host moved counts for one frame, then it is still again.</summary>
    public class DeltaControl : Vector2Control
    {
        internal override void Advance()
        {
            base.Advance();
            m_queued = default;
        }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl()
        {
            up = Add<ButtonControl>("up");
            down = Add<ButtonControl>("down");
            left = Add<ButtonControl>("left");
            right = Add<ButtonControl>("right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        /// <summary>
        /// A diagonal gives (1, 1) here, whereas Unity's dpad scales a diagonal to unit length.
        /// </summary>
        public override Vector2 ReadValue() =>
            new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
    }
}
