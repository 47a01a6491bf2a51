/*
 * One test a job from ../shared/JOBS.md, through the plugin as the loader starts it: Load with the
 * real frame driver, render hook and character hook, then frames with keys, mouse and wheel, and
 * what a user would see (camera, character, cursor, models, the config file).
 */
using System;
using System.IO;
using System.Linq;
using BigWalkFlyCam;
using Stubs;
using UnityEngine;
using Xunit;

namespace FlyCam.Tests
{
    public class JobTests : PluginTest
    {
        [Fact]
        public void Load_binds_every_setting_keeps_saved_values_and_clamps()
        {
            // Speed 100 is clamped to 60 in both the entry and the rewritten file, ZoomStep 2.5 is
            // in range and kept, and Foo names no key, so the flight key reads V.
            WriteConfig("[FreeCam]\nSpeed = 100\nZoomStep = 2.5\n\n[Keys]\nFlyToggle = Foo\n");
            var log = new StringWriter();
            TextWriter stdout = Console.Out;
            // Load's log is captured from Console; the finally restores the real writer even if
            // Start throws.
            Console.SetOut(log);
            try { Start(); }
            finally { Console.SetOut(stdout); }

            Assert.Equal(60f, Plugin.FreeCamSpeed.Value);
            Assert.Equal(2.5f, Plugin.ZoomStep.Value);
            Assert.Equal("V", Plugin.KeyFlyName.Value);
            string file = File.ReadAllText(ConfigFile);
            // Counting lines with " = " counts saved entries: 18 means settings absent from the
            // written text were bound and saved too.
            Assert.Equal(18, file.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains("## 自由视角鼠标灵敏度。", file);
            Assert.Contains("Speed = 60", file);
            Assert.Contains("ZoomStep = 2.5", file);
            Assert.Contains("每帧驱动（Update）已挂上", log.ToString());
            Assert.Contains("渲染前回调已挂上", log.ToString());
            Assert.Contains("角色钩子已挂上", log.ToString());
            Assert.Contains("每帧驱动已挂上，插件可用", log.ToString());

            // With no camera drawing, only the Update driver ticks: V still freezes the character.
            Cam.enabled = false;
            // Press is one frame down and one up, so the second Press is a fresh key-down that
            // toggles back.
            Press(KeyCode.V);
            AssertFrozen();
            Press(KeyCode.V);
            AssertFree();
        }

        [Fact]
        public void Free_camera_flies_the_game_camera_and_gives_everything_back()
        {
            Start();
            Frames(1);
            Press(KeyCode.F);
            AssertFrozen();
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);
            Assert.False(Arm.enabled);
            Assert.True(Sea.enabled);

            Frames(1, new KeyCode[0], new Vector2(300f, 0f)); // 300 px x 0.1 x sensitivity 3 = 90 degrees
            Near(90f, Cam.transform.eulerAngles.y);
            Frames(30, KeyCode.W, KeyCode.LeftShift); // 12 x 3 units a second for half a second
            // Yaw 90 turns W toward +x, so the camera ends 18 along x at its 1.6 height while the
            // frozen character stays put.
            Near(new Vector3(18f, 1.6f, 0f), Cam.transform.position);
            Near(Vector3.zero, Player.transform.position);

            Press(KeyCode.F);
            Near(new Vector3(0f, 1.6f, 0f), Cam.transform.position);
            Near(0f, Cam.transform.eulerAngles.y);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.True(Arm.enabled);
            AssertFree();
            // GameMover moves the controller by PerFrame each Update, so reaching x 1 in one frame
            // shows the game's movement works again.
            Player.GetComponent<GameMover>().PerFrame = new Vector3(1f, 0f, 0f);
            Frames(1);
            Near(new Vector3(1f, 0f, 0f), Player.transform.position); // the game moves it again
        }

        [Fact]
        public void Zoom_in_free_camera_follows_the_wheel_while_held()
        {
            Start();
            Press(KeyCode.F);
            // One wheel notch with C held takes the fov from 60 to 55.5; twenty more would pass
            // ZoomMinFov, so the fov stops there.
            Frames(1, new[] { KeyCode.C }, default, 1f);
            Near(60f - 1.5f * 3f, Cam.fieldOfView);
            Frames(20, new[] { KeyCode.C }, default, 1f);
            Near(Plugin.ZoomMinFov.Value, Cam.fieldOfView);
            // A frame without C restores 60 at once.
            Frames(1);
            Near(60f, Cam.fieldOfView);

            Plugin.ZoomEnabled.Value = false;
            Frames(1, new[] { KeyCode.C }, default, 1f);
            Near(60f, Cam.fieldOfView);
            Press(KeyCode.F);
        }

        [Fact]
        public void First_person_zoom_eases_in_and_back_and_writes_the_projection()
        {
            Start();
            Camera overlay = new GameObject("Overlay").AddComponent<Camera>(); // drawn over the game's view
            overlay.fieldOfView = 40f;
            // M11 is the projection's vertical scale, 1/tan(fov/2); matching projectionMatrix.m11
            // against it shows the matrix is built from the fov.
            static float M11(float fov) => 1f / MathF.Tan(fov * 0.5f * Mathf.Deg2Rad);
            Frames(120, KeyCode.C);
            // Worked: tan 30° = 0.577, divided by 8 gives 0.072, atan gives 4.13°, doubled 8.26°,
            // reached within two seconds of C.
            float target = 2f * MathF.Atan(MathF.Tan(30f * Mathf.Deg2Rad) / 8f) * Mathf.Rad2Deg;
            Near(target, Cam.fieldOfView, 0.3f);
            // While zoomed, physical properties are off, though Spawn turned them on; 120 frames
            // without C restore exactly 60 with them on again.
            Assert.False(Cam.usePhysicalProperties);
            Near(M11(Cam.fieldOfView), Cam.projectionMatrix.m11);

            Frames(120);
            Assert.Equal(60f, Cam.fieldOfView);
            Assert.True(Cam.usePhysicalProperties);
            Cam.fieldOfView = 50f; // the projection follows the game's fov again
            Near(M11(50f), Cam.projectionMatrix.m11);
            Assert.Equal(40f, overlay.fieldOfView);
            Near(M11(40f), overlay.projectionMatrix.m11);

            // Free camera entered mid-zoom starts at, and gives back, the fov the zoom started from.
            Frames(60, KeyCode.C);
            // Sixty frames, half the 120 used above, leave the zoom partway when free camera
            // starts.
            Press(KeyCode.F);
            Near(M11(50f), Cam.projectionMatrix.m11);
            Press(KeyCode.F);
            Assert.Equal(50f, Cam.fieldOfView);
            Assert.True(Cam.usePhysicalProperties);
        }

        [Fact]
        public void Flight_moves_the_character_and_lands_it()
        {
            Start();
            Frames(1);
            Press(KeyCode.V);
            AssertFrozen();
            // One second of Space lifts the character 10 units; half a second of W with Shift then
            // carries it 15 along z at yaw 0.
            Frames(60, KeyCode.Space);
            Frames(30, KeyCode.W, KeyCode.LeftShift);
            Near(new Vector3(0f, 10f, 15f), Player.transform.position, 0.2f);

            RB.velocity = new Vector3(0f, -5f, 0f);
            Press(KeyCode.V);
            // The ground's top is y 0 (centre -0.5, height 1), so landing sets y 0.15 above it,
            // keeps x and z, and clears the velocity set just before.
            Near(new Vector3(0f, 0.15f, 15f), Player.transform.position, 0.2f);
            AssertFree();
            Assert.Equal(RigidbodyInterpolation.Interpolate, RB.interpolation);
            Near(Vector3.zero, RB.velocity);
        }

        [Fact]
        public void Lost_character_is_found_again_and_frozen()
        {
            Start();
            Frames(1);
            Press(KeyCode.V);
            // The character is destroyed mid-flight and a new one spawned; within 100 frames the
            // new one is found and frozen.
            GameObject old = Player;
            UnityEngine.Object.Destroy(old);
            Spawn();
            Frames(100);
            AssertFrozen();

            Press(KeyCode.R);
            AssertFrozen();
            Press(KeyCode.V);
            AssertFree();
        }

        [Fact]
        public void A_key_set_in_the_config_file_is_the_key_that_works()
        {
            // With the toggle rebound to G, F does nothing and G toggles the cursor lock both
            // ways.
            WriteConfig("[Keys]\nFreeCamToggle = G\n");
            Start();
            Press(KeyCode.F);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Press(KeyCode.G);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Press(KeyCode.G);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        [Fact]
        public void New_input_system_gives_the_same_results()
        {
            // Legacy input is off before Load, so LegacyOk is false and the results below come
            // through the new input path.
            Engine.LegacyInputEnabled = false;
            Start();
            Assert.False(InputCompat.LegacyOk);
            Press(KeyCode.F);
            AssertFrozen();
            Frames(1, new KeyCode[0], new Vector2(300f, 0f));
            Near(90f, Cam.transform.eulerAngles.y);
            // Half a second of LeftControl lowers the camera 6, from 1.6 to -4.4: 12 units a
            // second, the unboosted speed in the 12 x 3 above.
            Frames(30, KeyCode.LeftControl);
            Near(new Vector3(0f, -4.4f, 0f), Cam.transform.position);
            Frames(1, new[] { KeyCode.C }, default, 1f);
            Near(55.5f, Cam.fieldOfView);
            Frames(1);
            Press(KeyCode.F);
            AssertFree();
        }
    }
}
