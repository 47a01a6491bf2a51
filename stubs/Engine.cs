/*
 * Stand-in for the engine's player loop and input devices, the host-facing side of the stubs:
 * the example and the tests set what the devices report, run frames (every enabled
 * MonoBehaviour's Update, then Camera.onPreRender for each enabled camera), switch legacy Input
 * off, and clear the scene. Frame numbers and unscaled time only ever go forward.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Stubs
{
    public static class Engine
    {
        static HashSet<KeyCode> _pending = new HashSet<KeyCode>(), _now = new HashSet<KeyCode>(), _last = new HashSet<KeyCode>();
        static Vector2 _pendingMouse;
        static float _pendingScroll;

        /// <summary>False makes legacy Input throw, as in a game on the new Input System only.</summary>
        public static bool LegacyInputEnabled { get; set; } = true;
        /// <summary>Mouse movement of the current frame in pixels.</summary>
        public static Vector2 MousePixels { get; private set; }
        /// <summary>Wheel movement of the current frame in notches.</summary>
        public static float ScrollNotches { get; private set; }

        /// <summary>Whether the key or mouse button is down in the current frame.</summary>
        public static bool Held(KeyCode key) => _now.Contains(key);
        internal static bool HeldLastFrame(KeyCode key) => _last.Contains(key);

        /// <summary>
        /// What the devices report from the next frame on, until set again: keys and buttons held,
        /// mouse movement in pixels and wheel notches per frame.
        /// </summary>
        public static void SetInput(IEnumerable<KeyCode> held, Vector2 mousePixels = default, float scrollNotches = 0f)
        {
            _pending = new HashSet<KeyCode>(held);
            _pendingMouse = mousePixels;
            _pendingScroll = scrollNotches;
        }

        /// <summary>One frame of dt seconds: input, then Update, then the pre-render callbacks.</summary>
        public static void RunFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            _last = _now;
            _now = new HashSet<KeyCode>(_pending);
            MousePixels = _pendingMouse;
            ScrollNotches = _pendingScroll;

            foreach (MonoBehaviour mb in GameObject.Every<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled) continue;
                mb.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(mb, null);
            }
            foreach (Camera cam in GameObject.Every<Camera>())
                if (cam.isActiveAndEnabled) Camera.onPreRender?.Invoke(cam);
        }

        /// <summary>Destroys every object and resets the devices and the cursor.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.all.ToArray()) Object.Destroy(go);
            SetInput(new KeyCode[0]);
            _now.Clear();
            _last.Clear();
            LegacyInputEnabled = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
