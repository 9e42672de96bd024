// Stand-in for the Unity engine's input system (UnityEngine.InputSystem): devices whose controls the host
// presses and holds (StandIn.Press/Hold/Tap/PressPad), and actions that keep their enabled state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Keys in the input system's order (letters and digits are consecutive, Digit0 after Digit9).</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public static Keyboard current { get; internal set; } = new Keyboard();
        /// <summary>
        /// A control is made here the first time any key is asked for; a Unity keyboard creates its
        /// key controls once, together with the device.
        /// </summary>
        public KeyControl this[Key key] { get { if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl(); return k; } }
    }

    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public readonly Vector2Control position = new();
        public readonly Vector2Control delta = new();
        public readonly Vector2Control scroll = new();
        public readonly ButtonControl leftButton = new();
        public readonly ButtonControl rightButton = new();
    }

    public class Gamepad
    {
        public static Gamepad current { get; internal set; }
        public readonly ButtonControl buttonSouth = new(), buttonEast = new(), buttonNorth = new();
        public readonly ButtonControl startButton = new(), selectButton = new();
        public readonly ButtonControl leftShoulder = new(), rightShoulder = new();
        public readonly ButtonControl leftStickButton = new(), rightStickButton = new();
        public readonly StickControl rightStick = new();
        public readonly DpadControl dpad = new();

        /// <summary>A button by its property name ("buttonSouth", "select", "dpadUp", "start", ...).</summary>
        internal ButtonControl Button(string name)
        {
            string n = name.Trim().ToLowerInvariant().Replace("button", "");
            return n switch
            {
                "south" or "a" or "cross" => buttonSouth,
                "east" or "b" or "circle" => buttonEast,
                "north" or "y" or "triangle" => buttonNorth,
                "start" or "menu" => startButton,
                "select" or "view" => selectButton,
                "leftshoulder" or "lb" => leftShoulder,
                "rightshoulder" or "rb" => rightShoulder,
                "leftstick" or "l3" => leftStickButton,
                "rightstick" or "r3" => rightStickButton,
                "dpadup" or "up" => dpad.up,
                "dpaddown" or "down" => dpad.down,
                "dpadleft" or "left" => dpad.left,
                "dpadright" or "right" => dpad.right,
                _ => null,
            };
        }
    }

    public class InputAction
    {
        public readonly string name;
        public bool enabled { get; private set; }
        public InputAction() : this("") { }
        public InputAction(string name) { this.name = name ?? ""; }
        /// <summary>
        /// Enabling only sets the flag here: the action has no bindings or callbacks, so unlike a
        /// Unity input action it never starts, performs or cancels.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionMap
    {
        public readonly string name;
        private readonly List<InputAction> _actions = new();
        public InputActionMap() : this("") { }
        public InputActionMap(string name) { this.name = name ?? ""; }
        public InputAction AddAction(string name) { var a = new InputAction(name); _actions.Add(a); return a; }
        public bool enabled => _actions.Count > 0 && _actions.TrueForAll(a => a.enabled);
        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int _downFrame = -1, _upFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => _downFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _upFrame == Time.frameCount;
        public float ReadValue() => isPressed ? 1f : 0f;
        // Host side: a change made between frames shows in the next frame, one made inside a frame in that one.
        private static int Stamp => Engine.InFrame ? Time.frameCount : Time.frameCount + 1;
        internal void Down() { if (isPressed) return; isPressed = true; _downFrame = Stamp; }
        internal void Up() { if (!isPressed) return; isPressed = false; _upFrame = Time.frameCount + 1; }
    }

    public sealed class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class StickControl : Vector2Control { }

    public sealed class DpadControl : Vector2Control
    {
        public readonly ButtonControl up = new(), down = new(), left = new(), right = new();
        public new Vector2 ReadValue() => new(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
