/*
 * Joins the runtime to the game. Install puts in three parts, each tried on its own and logged:
 * a MonoBehaviour whose Update calls FlyCamRuntime.Tick, a Camera.onPreRender hook that records
 * the first camera drawing to the screen each frame, ticks (the frame guard keeps Tick to once a
 * frame) and calls BeforeRender, and a Harmony postfix on CharacterController.Move that hands the
 * controller the game moves to PlayerResolver as a candidate for the local character.
 */
using System;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace BigWalkFlyCam
{
    internal static class FrameDriver
    {
        /// <summary>
        /// Returns true when at least one of the two per-frame drivers (Update or the render hook)
        /// went in; the character hook alone does not count.
        /// </summary>
        public static bool Install()
        {
            bool update = false, render = false;
            try
            {
                IL2CPPChainloader.AddUnityComponent(typeof(FrameDriverBehaviour));
                update = true;
                Plugin.LogSource.LogInfo("每帧驱动（Update）已挂上。");
            }
            catch (Exception e) { Plugin.LogSource.LogWarning("每帧驱动（Update）没挂上: " + e.GetType().Name); }

            try
            {
                Camera.onPreRender += OnPreRender;
                render = true;
                Plugin.LogSource.LogInfo("渲染前回调已挂上。");
            }
            catch (Exception e) { Plugin.LogSource.LogWarning("渲染前回调没挂上: " + e.GetType().Name); }

            try
            {
                new Harmony(Plugin.PluginGuid).Patch(
                    AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move)),
                    postfix: new HarmonyMethod(typeof(FrameDriver), nameof(MovePostfix)));
                Plugin.LogSource.LogInfo("角色钩子已挂上（CharacterController.Move）。");
            }
            catch (Exception e) { Plugin.LogSource.LogWarning("角色钩子没挂上: " + e.GetType().Name); }

            return update || render;
        }

        /// <summary>Frame in which the camera the player sees through was last recorded.</summary>
        static int _capturedFrame = -1;

        /// <summary>
        /// Runs for every camera about to draw. The first one each frame that draws to the screen is
        /// the camera the player sees through; overlays drawn after it are not.
        /// </summary>
        static void OnPreRender(Camera cam)
        {
            try
            {
                if (cam.targetTexture == null && _capturedFrame != Time.frameCount)
                {
                    _capturedFrame = Time.frameCount;
                    CameraHelper.Captured = cam;
                }
            }
            catch { }
            FlyCamRuntime.Tick();
            FlyCamRuntime.BeforeRender(cam);
        }

        /// <summary>The controller the game moves is a candidate; Resolve scores it.</summary>
        static void MovePostfix(CharacterController __instance)
        {
            PlayerResolver.NoteCandidate(__instance);
        }
    }

    /// <summary>Per-frame driver added to the loader's manager object.</summary>
    internal class FrameDriverBehaviour : MonoBehaviour
    {
        /// <summary>IL2CPP creates injected components through this constructor.</summary>
        public FrameDriverBehaviour(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            FlyCamRuntime.Tick();
        }
    }
}
