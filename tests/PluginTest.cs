/*
 * Shared ground for the tests: each test gets an empty engine scene and its own working folder
 * (so BepInEx/config is fresh), can write the config file first, builds the example's scene,
 * loads the plugin as the loader does and plays frames with keys, mouse and wheel held.
 * The plugin's state is static, so tests run one at a time.
 */
using System;
using System.IO;
using BigWalkFlyCam;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlyCam.Tests
{
    /// <summary>The game's character script: moves through the controller every frame, as games do.</summary>
    public class GameMover : MonoBehaviour
    {
        public Vector3 PerFrame;
        void Update() => GetComponent<CharacterController>().Move(PerFrame);
    }

    public abstract class PluginTest
    {
        protected GameObject Player;
        protected Camera Cam;
        protected Renderer Arm, Sea;

        protected PluginTest()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("flycam").FullName);
            Engine.Clear();
        }

        protected static string ConfigFile => Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

        protected static void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, text);
        }

        /// <summary>Ground, character and camera as in the example, then Load.</summary>
        protected void Start()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            Spawn();
            new Plugin().Load();
        }

        protected void Spawn()
        {
            Player = new GameObject("Player") { layer = 8 };
            Player.AddComponent<CharacterController>();
            Player.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
            Player.AddComponent<GameMover>();
            var camGo = new GameObject("MainCamera") { tag = "MainCamera" };
            camGo.transform.SetParent(Player.transform, false);
            camGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Cam = camGo.AddComponent<Camera>();
            Cam.usePhysicalProperties = true;
            Arm = Model("ArmModel", 0.5f);
            Sea = Model("SeaSurface", 200f);
        }

        protected Renderer Model(string name, float size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Cam.transform, false);
            Renderer r = go.AddComponent<Renderer>();
            r.bounds = new Bounds(go.transform.position, new Vector3(size, 0.2f, size));
            return r;
        }

        protected CharacterController CC => Player.GetComponent<CharacterController>();
        protected Rigidbody RB => Player.GetComponent<Rigidbody>();

        protected static void Frames(int n, KeyCode[] keys, Vector2 mouse = default, float scroll = 0f)
        {
            Engine.SetInput(keys, mouse, scroll);
            for (int i = 0; i < n; i++) Engine.RunFrame(1f / 60f);
        }

        protected static void Frames(int n, params KeyCode[] keys) => Frames(n, keys, default);

        /// <summary>One frame with the key down, one with it up.</summary>
        protected static void Press(KeyCode key)
        {
            Frames(1, key);
            Frames(1);
        }

        protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
        {
            Assert.True(Vector3.Distance(expected, actual) <= tolerance,
                $"expected ({expected.x}, {expected.y}, {expected.z}) got ({actual.x}, {actual.y}, {actual.z})");
        }

        protected static void Near(float expected, float actual, float tolerance = 0.01f)
        {
            Assert.True(Math.Abs(expected - actual) <= tolerance, $"expected {expected} got {actual}");
        }

        /// <summary>The character can move again as the game set it up.</summary>
        protected void AssertFree()
        {
            Assert.True(CC.enabled);
            Assert.False(RB.isKinematic);
            Assert.True(RB.useGravity);
        }

        protected void AssertFrozen()
        {
            Assert.False(CC.enabled);
            Assert.True(RB.isKinematic);
            Assert.False(RB.useGravity);
        }
    }
}
