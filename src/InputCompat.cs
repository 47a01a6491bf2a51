/*
 * Reads keys, mouse and wheel for the runtime. Legacy UnityEngine.Input is used where it works;
 * a game that switched it off makes it throw, and then the new Input System is read by
 * reflection (Keyboard.current and Mouse.current, found by type name among the loaded
 * assemblies). Both paths give legacy units: mouse in pixels x 0.1, wheel in notches, so
 * MouseSensitivity and ZoomStep mean the same either way.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BigWalkFlyCam
{
    /// <summary>
    /// 输入兼容层：旧版 Input 能用就用它，不能用时走新 Input System 反射。
    /// </summary>
    internal static class InputCompat
    {
        /// <summary>Null until the first read after ResetLegacyCheck decides it.</summary>
        static bool? _legacyOk;
        static Type _keyType;
        static PropertyInfo _keyboardCurrent, _mouseCurrent;

        /// <summary>The new Input System's mouse reports the wheel at 120 a notch.</summary>
        const float ScrollPerNotch = 120f;
        /// <summary>The legacy "Mouse X"/"Mouse Y" axes are pixels x 0.1.</summary>
        const float PixelsToAxis = 0.1f;

        public static void ResetLegacyCheck()
        {
            _legacyOk = null;
        }

        /// <summary>Tries legacy Input once; InvalidOperationException means it is switched off.</summary>
        public static bool LegacyOk
        {
            get
            {
                if (_legacyOk == null)
                {
                    try { Input.GetKey(KeyCode.Space); _legacyOk = true; }
                    catch (Exception)
                    {
                        _legacyOk = false;
                        FindInputSystem();
                    }
                }
                return _legacyOk.Value;
            }
        }

        public static bool GetKey(KeyCode key)
        {
            if (key == KeyCode.None) return false;
            if (LegacyOk) return Input.GetKey(key);
            return ReadButton(key, "isPressed");
        }

        public static bool GetKeyDown(KeyCode key)
        {
            if (key == KeyCode.None) return false;
            if (LegacyOk) return Input.GetKeyDown(key);
            return ReadButton(key, "wasPressedThisFrame");
        }

        /// <summary>Mouse movement this frame in legacy axis units.</summary>
        public static Vector2 MouseDelta
        {
            get
            {
                if (LegacyOk) return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
                Vector2 d = ReadVector2("delta");
                return new Vector2(d.x * PixelsToAxis, d.y * PixelsToAxis);
            }
        }

        /// <summary>Wheel movement this frame in notches, up positive.</summary>
        public static float ScrollDelta
        {
            get
            {
                if (LegacyOk) return Input.mouseScrollDelta.y;
                return ReadVector2("scroll").y / ScrollPerNotch;
            }
        }

        static void FindInputSystem()
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    _keyType ??= a.GetType("UnityEngine.InputSystem.Key", false);
                    _keyboardCurrent ??= a.GetType("UnityEngine.InputSystem.Keyboard", false)?.GetProperty("current");
                    _mouseCurrent ??= a.GetType("UnityEngine.InputSystem.Mouse", false)?.GetProperty("current");
                }
                Plugin.LogSource?.LogInfo("新 Input: 键盘=" + (_keyboardCurrent != null) + "，鼠标=" + (_mouseCurrent != null));
            }
            catch (Exception e) { Plugin.LogSource?.LogWarning("找新 Input 类型失败: " + e.GetType().Name); }
        }

        /// <summary>Mouse.current's button properties for Mouse0..Mouse4.</summary>
        static readonly string[] MouseButtons = { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" };

        /// <summary>Mouse0..Mouse4 are mouse buttons; every other KeyCode is a Keyboard key.</summary>
        static bool ReadButton(KeyCode key, string state)
        {
            try
            {
                object control;
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse4)
                {
                    object mouse = _mouseCurrent?.GetValue(null);
                    if (mouse == null) return false;
                    control = mouse.GetType().GetProperty(MouseButtons[key - KeyCode.Mouse0]).GetValue(mouse);
                }
                else
                {
                    object keyboard = _keyboardCurrent?.GetValue(null);
                    if (keyboard == null) return false;
                    object k = Enum.Parse(_keyType, KeyName(key));
                    control = keyboard.GetType().GetProperty("Item", new[] { _keyType }).GetValue(keyboard, new[] { k });
                }
                return control != null && (bool)control.GetType().GetProperty(state).GetValue(control);
            }
            catch { return false; }
        }

        /// <summary>KeyCode names that the Input System's Key spells otherwise.</summary>
        static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl: return "LeftCtrl";
                case KeyCode.RightControl: return "RightCtrl";
                case KeyCode.Return: return "Enter";
            }
            string n = key.ToString();
            return n.StartsWith("Keypad") ? "Numpad" + n.Substring(6) : n;
        }

        /// <summary>Reads Mouse.current.delta or .scroll through ReadValue().</summary>
        static Vector2 ReadVector2(string control)
        {
            try
            {
                object mouse = _mouseCurrent?.GetValue(null);
                if (mouse == null) return Vector2.zero;
                object c = mouse.GetType().GetProperty(control).GetValue(mouse);
                return (Vector2)c.GetType().GetMethod("ReadValue", Type.EmptyTypes).Invoke(c, null);
            }
            catch { return Vector2.zero; }
        }
    }
}
