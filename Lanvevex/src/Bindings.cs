using System.Collections.Generic;
using System.Linq;
using Lanvevex.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Input = Lanvevex.Sim.Input;

namespace Lanvevex;

/// <summary>
/// Reads the flat input for the simulation out of Valheim's own controls, so
/// whatever the player has rebound keeps working. Everything here runs on the
/// frame; Gather fills a pending Input, Take hands it to the loop.
/// </summary>
public class Bindings
{
    /// <summary>The actions that have a keyboard and a gamepad binding in Settings.</summary>
    private static readonly string[] Actions =
    {
        "Dodge", "Sprint", "Jump", "LightAttack", "HeavyAttack", "Guard", "Skill",
        "Crouch", "Walk", "LockOn", "TwoHandModifier",
    };

    /// <summary>Cached per binding path; looked up again if the device they came from goes away.</summary>
    private readonly Dictionary<string, InputControl> _controls = new();
    /// <summary>
    /// Each action's Down from the previous frame, for press and release edges.
    /// </summary>
    private readonly Dictionary<string, bool> _was = new();
    /// <summary>
    /// Gamepad actions held over from outside are ignored until let go; _heldOver does the same for
    /// keyboard keys.
    /// </summary>
    private readonly HashSet<string> _blocked = new();
    private readonly HashSet<string> _heldOver = new();
    private Input _pending;
    private bool _walk;
    private bool _hadInput;
    private bool _hadMenu;
    private bool _hadPadInventory;
    private bool _radial;
    private bool _padInventory;
    /// <summary>
    /// Sprint's state last frame, so Dodge gets one press when it goes down and one release when it
    /// comes up.
    /// </summary>
    private bool _sprintHeld = false;

    /// <summary>Tests put an action's answer here instead of reading controls: true/false, nothing swallowed.</summary>
    public static readonly Dictionary<string, bool> Forced = new();

    /// <summary>Marks every action down now, bar <paramref name="keep"/>, as held over, so it isn't read as a press.</summary>
    public void IgnoreHeld(params string[] keep)
    {
        foreach (var action in Actions)
        {
            if (keep.Contains(action)) continue;
            if (Read(Settings.Keyboard[action].Value)) _heldOver.Add(action);
            if (Read(Settings.Gamepad[action].Value)) _blocked.Add(action);
        }
    }

    /// <summary>True while the two-hand modifier is held: its key at once, its gamepad button after a short hold.</summary>
    public static bool ModifierHeld()
    {
        if (Forced.TryGetValue("TwoHandModifier", out var forced)) return forced;
        if (Probe.Read(Settings.Keyboard["TwoHandModifier"].Value)) return true;
        // The pad button counts once held 0.15 s: down at 10.00 s, it counts from 10.15 s. This
        // needs TrackModifier called each frame.
        return _padModifierSince >= 0f && Time.unscaledTime - _padModifierSince >= PadModifierHold;
    }

    private static float _padModifierSince = -1f;
    private const float PadModifierHold = 0.15f;

    /// <summary>
    /// Keeps the time the pad button first read down while it stays down, and -1 once it is up.
    /// </summary>
    public static void TrackModifier() =>
        _padModifierSince = Probe.Read(Settings.Gamepad["TwoHandModifier"].Value)
            ? _padModifierSince < 0f ? Time.unscaledTime : _padModifierSince
            : -1f;
    /// <summary>
    /// Used only for its control cache, so the modifier reads raw, with no held-over state.
    /// </summary>
    private static readonly Bindings Probe = new();

    /// <summary>Holds a stick reading in place of Valheim's, for tests.</summary>
    public static Vector2? ForcedStick;

    /// <summary>True while this action reads as down: the player's keyboard key, or their gamepad button if they gave one.</summary>
    private bool Down(string action)
    {
        // A forced answer skips the wheel, the inventory and the held-over checks.
        if (Forced.TryGetValue(action, out var forced)) return forced;
        // The wheel is held open and nothing of it reaches the game.
        if (_radial) return false;

        if (_padInventory)
        {
            // With the gamepad inventory open, only Dodge and Sprint pass, and only if
            // DodgeInInventory is on.
            if (!Settings.DodgeInInventory.Value || action is not ("Dodge" or "Sprint")) return false;
        }

        // A key still down when we gave them over counts as having come up.
        if (!Read(Settings.Keyboard[action].Value)) _heldOver.Remove(action);
        else if (!_heldOver.Contains(action)) return true;

        // A button still down when we gave them over stays over until it is let go.
        var pad = Read(Settings.Gamepad[action].Value);
        if (!pad) _blocked.Remove(action);
        return pad && !_blocked.Contains(action);
    }

    /// <summary>True while a binding string reads as down: a Valheim button name, or any control its own device reports now.</summary>
    private bool Read(string binding)
    {
        if (string.IsNullOrEmpty(binding)) return false;
        // "Valheim:" is 8 characters; the rest is a ZInput button name.
        if (binding.StartsWith("Valheim:"))
            return ZInput.GetButton(binding.Substring(8));
        // Looked up again when not cached, when the last lookup found nothing, or when its device
        // has gone. An unresolved path is searched on every call.
        if (!_controls.TryGetValue(binding, out var control) || control == null || !control.device.added)
        {
            control = InputSystem.FindControl(binding);
            _controls[binding] = control;
        }
        // Sticks and other non-button controls never read as down.
        return control is ButtonControl button && button.isPressed;
    }

    /// <summary>
    /// Held is the latest frame's. Pressed and Released add up until Take, so an edge between steps
    /// isn't lost.
    /// </summary>
    private static void Feed(ref Button b, bool down, bool pressed, bool released)
    {
        b.Held = down;
        b.Pressed |= pressed;
        b.Released |= released;
    }

    /// <summary>
    /// Call once per action per frame, and every frame. A second call sees no change, and skipped
    /// frames leave edges stale.
    /// </summary>
    private bool Edge(string action, out bool pressed, out bool released)
    {
        var now = Down(action);
        _was.TryGetValue(action, out var before);
        _was[action] = now;
        pressed = now && !before;
        released = !now && before;
        return now;
    }

    /// <summary>Call every frame; <paramref name="takeInput"/> withholds the player's buttons while a game text field has them.</summary>
    public void Gather(bool takeInput, bool menuOpen, float camYawUnityDeg, bool padInventory = false, bool radial = false)
    {
        // Answers forced by tests aren't swallowed by the wheel.
        _radial = radial && Forced.Count == 0;
        menuOpen |= radial;

        if (takeInput)
        {
            // A button still down when input returns was used for something outside
            // (closing the menu, the inventory): until let go, it's that, not ours.
            if (!_hadInput || (_hadMenu && !menuOpen) || padInventory != _hadPadInventory)
            {
                _padInventory = false;
                foreach (var a in Actions)
                    if (Read(Settings.Gamepad[a].Value)) _blocked.Add(a);
            }
        }
        _hadInput = takeInput;
        _hadMenu = menuOpen;
        _hadPadInventory = padInventory;
        _padInventory = padInventory;

        if (!takeInput)
        {
            // With input withheld, every action reads as up next time, so no release is sent for a
            // button let go meanwhile. Pending edges stay for Take.
            foreach (var k in new List<string>(_was.Keys)) _was[k] = false;
            _pending.Mv = default;
            _pending.Dodge.Held = _pending.Jump.Held = _pending.Light.Held
                = _pending.Heavy.Held = _pending.Guard.Held = _pending.Skill.Held = false;
            return;
        }

        // A forced stick wins even in the gamepad inventory.
        var dir = ForcedStick ??
            ((padInventory && !Settings.LeftJoystickInventory.Value) ? Vector2.zero : ReadStick());
        _pending.Mv = new Vec2(dir.x, dir.y);
        _pending.CamYaw = Space.YawToSim(camYawUnityDeg);

        // Held, the modifier turns a light press into a right two-hand and a guard press into a left one.
        var twoHand = Edge("TwoHandModifier", out _, out _);
        // Dodge and Sprint share the sim's dodge button; the two settings tell them apart.
        var dodgeDown = Edge("Dodge", out var dodgeTap, out var dodgeRel);
        // With neither setting, the dodge key is simply Dodge, held and all.
        if (Settings.SeparateSprint.Value || Settings.Dodge.Value == DodgeTrigger.Press)
        {
            var sprintNow = Settings.SeparateSprint.Value && Edge("Sprint", out _, out _);
            // The dodge key, on press or on release as set, presses and releases Dodge at once.
            if (Settings.Dodge.Value == DodgeTrigger.Press ? dodgeTap : dodgeRel)
            {
                // Both in one step make a tap.
                _pending.Dodge.Pressed = _pending.Dodge.Released = true;
            }
            // The sprint key holds Dodge down.
            if (sprintNow != _sprintHeld)
            {
                if (sprintNow) _pending.Dodge.Pressed = true;
                else _pending.Dodge.Released = true;
            }
            _sprintHeld = sprintNow;
            // Only sprint holds Dodge; the dodge key never does.
            _pending.Dodge.Held = _sprintHeld;
        }
        else
        {
            _pending.Dodge.Held = dodgeDown;
            _pending.Dodge.Pressed |= dodgeTap;
            _pending.Dodge.Released |= dodgeRel;
        }

        var jumpDown = Edge("Jump", out var jumpTap, out var jumpRel);
        Feed(ref _pending.Jump, jumpDown, jumpTap, jumpRel);

        var lightDown = Edge("LightAttack", out var lightTap, out var lightRel);
        var heavyDown = Edge("HeavyAttack", out var heavyTap, out var heavyRel);
        var guardDown = Edge("Guard", out var guardTap, out var guardRel);
        var skillDown = Edge("Skill", out var skillTap, out var skillRel);
        // While a menu is open no attack may land: held and pressed read as false.
        if (menuOpen && Forced.Count == 0)
        {
            // Releases still pass, so an attack held into the menu can end.
            lightDown = heavyDown = guardDown = skillDown = false;
            lightTap = heavyTap = guardTap = skillTap = false;
            twoHand = false;
        }

        if (twoHand)
        {
            _pending.TwoHandRight |= lightTap;
            _pending.TwoHandLeft |= guardTap;
            // Light and guard don't reach the sim while the modifier is held, though their
            // releases still do. Heavy and Skill are untouched.
            lightDown = false;
            lightTap = false;
            guardDown = false;
            guardTap = false;
        }

        Feed(ref _pending.Light, lightDown, lightTap, lightRel);
        Feed(ref _pending.Heavy, heavyDown, heavyTap, heavyRel);
        Feed(ref _pending.Guard, guardDown, guardTap, guardRel);
        Feed(ref _pending.Skill, skillDown, skillTap, skillRel);

        // Crouch is edge-triggered.
        Edge("Crouch", out var crouch, out _);
        // The edge is read even in a menu, so a crouch held there isn't a press on closing.
        _pending.Crouch |= crouch && !menuOpen;

        // Walk mode is a toggle in either mode, on its own key.
        Edge("Walk", out var walk, out _);
        // Flips on each press, not while held.
        if (walk) _walk = !_walk;
        _pending.Walk = _walk;

        Edge("LockOn", out var lockTap, out _);
        _pending.Lock |= lockTap;
    }

    private static readonly Dictionary<string, string> Moved = new();

    /// <summary>Moves Valheim's radial and hide actions off the Skill button, or gives it back.</summary>
    public static void MoveValheimButtons(bool active)
    {
        // With the mod off, nothing is applied and what was moved goes back.
        var skillButton = 
            Settings.Enabled.Value ? Settings.Gamepad["Skill"].Value : "";
        var radial = Settings.RadialWheelButton.Value;
        Move("JoyRadial", skillButton, string.IsNullOrEmpty(radial) ? null : radial);
        // JoyHide is unbound while active and given back otherwise.
        Move("JoyHide", skillButton, active ? "" : null);
    }

    private static void Move(string name, string from, string to)
    {
        var action = ZInput.instance?.GetButtonDef(name)?.ButtonAction;
        if (action is null) return;
        // Removes only what it put there, by what it remembered.
        var applied = to != null && !string.IsNullOrEmpty(from) && !from.StartsWith("Valheim:");
        Moved.TryGetValue(name, out var was);
        var moved = false;
        for (var i = 0; i < action.bindings.Count; i++)
        {
            var binding = action.bindings[i];
            if (applied && binding.path == from)
            {
                // This moves only a binding with no override, or one it moved from the same path
                // last time; a player's own override stays.
                if (binding.overridePath is null || from == was)
                {
                    if (binding.overridePath != to) action.ApplyBindingOverride(i, to);
                    moved = true;
                    continue;
                }
            }
            // What it moved before goes back.
            if (binding.path == was && binding.overridePath != null)
                action.RemoveBindingOverride(i);
        }
        // Remembered per action, so the next call can undo it even after the Skill button changes;
        // a player's own override left in place is not remembered as moved.
        if (moved) Moved[name] = from;
        else Moved.Remove(name);
    }

    /// <summary>Returns what's pending and clears the edges, so each is read once across fixed steps.</summary>
    public Input Take()
    {
        // Input is a value type, so t keeps the edges cleared below. Held, stick, camera and Walk
        // carry on.
        var t = _pending;
        _pending.Dodge.Pressed = _pending.Dodge.Released = false;
        _pending.Jump.Pressed = _pending.Jump.Released = false;
        _pending.Light.Pressed = _pending.Light.Released = false;
        _pending.Heavy.Pressed = _pending.Heavy.Released = false;
        _pending.Guard.Pressed = _pending.Guard.Released = false;
        _pending.Skill.Pressed = _pending.Skill.Released = false;
        _pending.Crouch = _pending.Lock = _pending.TwoHandRight = _pending.TwoHandLeft = false;
        _pending.NextWeapon = _pending.NextLeft = false;
        return t;
    }

    /// <summary>The movement buttons, or the gamepad's left stick where it is pushed further.</summary>
    private static Vector2 ReadStick()
    {
        var x = 0f; var y = 0f;
        if (ZInput.GetButton("Forward")) y += 1f;
        if (ZInput.GetButton("Backward")) y -= 1f;
        if (ZInput.GetButton("Right")) x += 1f;
        if (ZInput.GetButton("Left")) x -= 1f;
        var stick = new Vector2(x, y);
        // Two buttons at once, (1,1) of length about 1.41, become about (0.71,0.71).
        if (stick.sqrMagnitude > 1f) stick.Normalize();

        var pad = Gamepad.current;
        if (pad != null)
        {
            var raw = pad.leftStick.ReadValue();
            // The stick replaces the buttons only when pushed further, and squared lengths order
            // the same as lengths.
            if (raw.sqrMagnitude > stick.sqrMagnitude) stick = raw;
        }
        return stick;
    }
}
