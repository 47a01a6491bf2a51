/*
 * Stand-in for the engine's new Input System package (UnityEngine.InputSystem), which only ships
 * inside the game. Keyboard.current and Mouse.current read the same device state that
 * Stubs.Engine sets for legacy Input, in this package's own units: mouse delta in pixels, scroll
 * in 120 a wheel notch. Only the members that InputCompat reads by reflection are here.
 */
using System;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Insert, Delete, Home, End, PageUp, PageDown, CapsLock,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>The control of one key; Key names differ from KeyCode names only for Ctrl, Enter and Numpad.</summary>
        public Controls.ButtonControl this[Key key]
        {
            get
            {
                string n = key == Key.Enter ? "Return" : key.ToString().Replace("Ctrl", "Control").Replace("Numpad", "Keypad");
                return new Controls.ButtonControl(Enum.TryParse(n, out KeyCode code) ? code : KeyCode.None);
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Controls.ButtonControl leftButton => new Controls.ButtonControl(KeyCode.Mouse0);
        public Controls.ButtonControl rightButton => new Controls.ButtonControl(KeyCode.Mouse1);
        public Controls.ButtonControl middleButton => new Controls.ButtonControl(KeyCode.Mouse2);
        public Controls.ButtonControl backButton => new Controls.ButtonControl(KeyCode.Mouse3);
        public Controls.ButtonControl forwardButton => new Controls.ButtonControl(KeyCode.Mouse4);
        /// <summary>Movement this frame in pixels.</summary>
        public Controls.Vector2Control delta => new Controls.Vector2Control(() => Stubs.Engine.MousePixels);
        /// <summary>Wheel movement this frame, 120 a notch on y.</summary>
        public Controls.Vector2Control scroll => new Controls.Vector2Control(() => new Vector2(0f, Stubs.Engine.ScrollNotches * 120f));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly KeyCode _code;
        internal ButtonControl(KeyCode code) { _code = code; }
        public bool isPressed => Stubs.Engine.Held(_code);
        public bool wasPressedThisFrame => isPressed && !Stubs.Engine.HeldLastFrame(_code);
    }

    public class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}
