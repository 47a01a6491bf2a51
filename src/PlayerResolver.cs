/*
 * Keeps a bounded, deduplicated list of objects reported as possibly belonging to the local
 * player. Resolve scores each candidate by three signals: its type name, a CharacterController on
 * its GameObject, and a boolean owner or local flag read by reflection. Ties are broken by
 * distance to the game camera. The winner's Transform, CharacterController and Rigidbody are
 * published as static properties, and Valid reports whether a player is bound. NoteCandidate may
 * run any number of times before Resolve, and Resolve always clears the previous result first, so
 * a failed search leaves nothing bound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BigWalkFlyCam
{
    /// <summary>
    /// Finds and caches the local player.
    ///
    /// Candidates are objects reported through NoteCandidate; Resolve picks the
    /// local player out of them.
    /// </summary>
    internal static class PlayerResolver
    {
        /// <summary>
        /// Transform is the anchor that decides Valid, while Controller and Body come from
        /// GetComponent on the same GameObject and may be null even when Valid is true.
        /// </summary>
        public static Transform Transform { get; private set; }
        public static CharacterController Controller { get; private set; }
        public static Rigidbody Body { get; private set; }

        public static bool Valid => Transform != null;

        public static void Clear()
        {
            Transform = null;
            Controller = null;
            Body = null;
        }

        /// <summary>
        /// Kept in arrival order and capped at 64. Entries are only ever removed when the cap
        /// pushes out the oldest one.
        /// </summary>
        private static readonly List<object> _candidates = new List<object>();
        private static bool _loggedFirstCandidate;

        /// <summary>Records an object that may belong to the local player.</summary>
        public static void NoteCandidate(object instance)
        {
            // Only the first call logs, even if that instance is null, so the log shows which type
            // the hook delivers without repeating on every call.
            if (!_loggedFirstCandidate)
            {
                _loggedFirstCandidate = true;
                Plugin.LogSource?.LogInfo("角色钩子收到实例: " + (instance == null ? "null" : instance.GetType().FullName));
            }
            if (instance == null) return;
            // On object references, == is reference equality, so the same instance reported twice
            // is stored once.
            for (int i = 0; i < _candidates.Count; i++)
                if (_candidates[i] == instance) return; // dedupe
            // At the cap the oldest entry is dropped: with 64 stored, a new 65th instance evicts
            // index 0 and the count stays at 64.
            if (_candidates.Count >= 64) _candidates.RemoveAt(0);
            _candidates.Add(instance);
        }

        /// <summary>
        /// Picks the local player out of the candidates: the highest score wins
        /// (player-like type name, CharacterController, owner/local flag), then
        /// whatever is closest to the camera.
        /// </summary>
        public static bool Resolve()
        {
            // Clearing first means an exception, an empty list or no scoring candidate all leave
            // Valid false instead of keeping an earlier player.
            Clear();
            try
            {
                Camera cam = CameraHelper.GameCamera();
                // When no camera is usable and none has ever been recorded, distances are measured
                // from the world origin, so ties go to the candidate nearest (0,0,0).
                Vector3 camPos = Vector3.zero;
                if (cam != null)
                {
                    try { camPos = cam.transform.position; } catch { }
                }
                else if (CameraHelper.HasCameraPosition)
                {
                    // No usable camera: measure candidates against the last position
                    // the game camera was seen at.
                    camPos = CameraHelper.LastCameraPosition;
                }

                GameObject best = null;
                // Starting at float.MinValue lets the first accepted candidate win outright, since
                // Consider only proceeds for scores above zero.
                float bestScore = float.MinValue;
                float bestDist = float.MaxValue;

                for (int i = 0; i < _candidates.Count; i++)
                {
                    object mb = _candidates[i];
                    if (mb == null) continue;
                    Consider(mb, camPos, ref best, ref bestScore, ref bestDist);
                }

                // Reached when the list is empty or when no candidate scored above zero.
                if (best == null)
                {
                    Plugin.LogSource?.LogWarning(
                        "没找到本地角色（候选=" + _candidates.Count + "）。进关卡后按一次重载键。");
                    return false;
                }

                Transform = best.transform;
                Controller = best.GetComponent<CharacterController>();
                Body = best.GetComponent<Rigidbody>();
                Plugin.LogSource?.LogInfo(
                    "本地角色: " + best.name + "（候选=" + _candidates.Count + ", CC=" + (Controller != null) +
                    ", RB=" + (Body != null) + "）");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogSource?.LogWarning("搜索本地角色时出错: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the GameObject an object is attached to. Component.gameObject is
        /// the fast path; otherwise a public gameObject property or field is read
        /// through reflection.
        /// </summary>
        private static GameObject GetGameObject(object o)
        {
            if (o == null) return null;
            // The c != null test uses Unity's overloaded equality, which also treats destroyed
            // components as null.
            if (o is Component c && c != null)
            {
                try { return c.gameObject; } catch { return null; }
            }
            try
            {
                Type t = o.GetType();
                // Covers objects that expose gameObject without deriving from Component. Only
                // public instance members named exactly gameObject are tried, and any other type
                // of value yields null through the as cast.
                PropertyInfo pi = t.GetProperty("gameObject", BindingFlags.Public | BindingFlags.Instance);
                if (pi != null) return pi.GetValue(o) as GameObject;
                FieldInfo fi = t.GetField("gameObject", BindingFlags.Public | BindingFlags.Instance);
                if (fi != null) return fi.GetValue(o) as GameObject;
            }
            catch { }
            return null;
        }

        private static void Consider(object mb, Vector3 camPos, ref GameObject best, ref float bestScore, ref float bestDist)
        {
            GameObject go = GetGameObject(mb);
            if (go == null) return;
            // Objects whose GameObject is not in a valid scene are skipped. If the check itself
            // throws, the candidate is still considered.
            try { if (!go.scene.IsValid()) return; } catch { }

            string typeName = "";
            // If the type name cannot be read it stays empty, so only the CharacterController and
            // owner-flag signals can score.
            try { typeName = mb.GetType().Name.ToLowerInvariant(); } catch { }
            // Unlikely to be the player itself.
            if (typeName.Contains("camera") || typeName.Contains("audio")) return;

            // Worked scores: a player-named type with a CharacterController and a true owner flag
            // gets 10+20+30=60. An owner flag alone (30) ties with name plus controller (10+20),
            // and distance then decides.
            float score = 0f;
            if (typeName.Contains("player") || typeName.Contains("character") || typeName.Contains("avatar"))
                score += 10f;
            // A CharacterController on the object is a strong signal.
            if (go.GetComponent<CharacterController>() != null) score += 20f;

            if (HasOwnerFlag(mb))
                score += 30f;

            if (score <= 0f) return; // only things that show some sign of being the player

            float dist;
            try { dist = Vector3.Distance(camPos, go.transform.position); }
            catch { dist = float.MaxValue; }

            // Higher score wins; closer wins at equal score; first wins at equal distance.
            if (score > bestScore || (Mathf.Approximately(score, bestScore) && dist < bestDist))
            {
                best = go;
                bestScore = score;
                bestDist = dist;
            }
        }

        /// <summary>
        /// Both capitalisations are listed because the reflection lookups below match names
        /// case-sensitively. Order matters, since the first bool member found decides the answer.
        /// </summary>
        private static readonly string[] OwnerFlagNames =
            { "IsOwner", "isOwner", "IsLocalPlayer", "isLocalPlayer", "IsMine", "isMine",
              "HasInputAuthority", "hasInputAuthority", "IsLocal", "isLocal",
              "OwnsAvatar", "ownsAvatar" };

        /// <summary>
        /// Returns the value of the first bool property or field found in name order, public or
        /// not. A member of another type is skipped and the search continues, while any exception,
        /// such as a throwing getter, makes the answer false.
        /// </summary>
        private static bool HasOwnerFlag(object mb)
        {
            try
            {
                Type t = mb.GetType();
                foreach (string name in OwnerFlagNames)
                {
                    PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (pi != null && pi.PropertyType == typeof(bool)) return (bool)pi.GetValue(mb);
                    FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fi != null && fi.FieldType == typeof(bool)) return (bool)fi.GetValue(mb);
                }
            }
            catch { }
            return false;
        }
    }
}
