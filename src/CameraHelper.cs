/*
 * Chooses the camera in priority order and records its position whenever it is picked, from any
 * source. This lets PlayerResolver still measure distances when no camera currently passes the
 * checks. A source-change log is written only when the chosen source differs from the last one.
 */
using UnityEngine;

namespace BigWalkFlyCam
{
    /// <summary>
    /// Finds the camera the player actually looks through.
    ///
    /// The captured render camera is preferred, then the last camera picked, then
    /// Camera.main. Inactive cameras, this plugin's own cameras and cameras that
    /// render into a texture are never accepted.
    /// </summary>
    internal static class CameraHelper
    {
        // Last camera we decided was "the" game camera.
        private static Camera _cached;
        /// <summary>
        /// Name of the last logged source, so Note writes only when the source changes.
        /// </summary>
        private static string _source;

        /// <summary>
        /// The camera captured from the render pass. When it is usable it is the
        /// answer; the other sources are only a fallback.
        /// </summary>
        public static Camera Captured { get; set; }

        /// <summary>
        /// Where the chosen game camera was last seen. PlayerResolver measures candidate
        /// distances against it when no camera is usable.
        /// </summary>
        public static Vector3 LastCameraPosition;
        /// <summary>
        /// Stays false until Remember succeeds once; before that, LastCameraPosition holds no
        /// recorded position.
        /// </summary>
        public static bool HasCameraPosition;

        public static Camera GameCamera()
        {
            if (Good(Captured))
            {
                _cached = Captured;
                Remember(Captured);
                Note("渲染捕获");
                return Captured;
            }
            // A cached camera is remembered too, so LastCameraPosition follows it as it moves.
            if (Good(_cached))
            {
                Remember(_cached);
                return _cached;
            }

            Camera main = null;
            try { main = Camera.main; } catch { }
            if (Good(main))
            {
                _cached = main;
                Remember(main);
                Note("Camera.main");
                return main;
            }

            // The cached camera is left in place, so it is returned again as soon as it passes
            // Good.
            return null;
        }

        private static void Remember(Camera c)
        {
            try { LastCameraPosition = c.transform.position; HasCameraPosition = true; }
            catch { }
        }

        private static bool Good(Camera c)
        {
            if (c == null) return false;
            try
            {
                // Any exception while inspecting the camera, such as one from a destroyed object,
                // makes it count as unusable.
                if (!c.isActiveAndEnabled) return false;
                GameObject go = c.gameObject;
                if (go != null && go.name.StartsWith("BigWalkFlyCam")) return false; // ours, not the game's
                // Render-texture cameras aren't the one drawing to the screen.
                if (c.targetTexture != null) return false;
            }
            catch { return false; }
            return true;
        }

        private static void Note(string name)
        {
            if (_source == name) return;
            _source = name;
            Plugin.LogSource?.LogInfo("画面相机来源: " + name);
        }
    }
}
