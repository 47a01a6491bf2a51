/*
 * The rules, branches and error paths the jobs rest on that the job tests would miss: key
 * parsing, the character search, the camera choice, landing, the first-person zoom target,
 * free camera edge cases, hidden models, the fov guard, flight ending, and new-input key names.
 */
using BepInEx.Configuration;
using BigWalkFlyCam;
using Stubs;
using UnityEngine;
using Xunit;

namespace FlyCam.Tests
{
    /// <summary>
    /// Bare components whose types, and NetSync's isMine, serve as candidate traits in the resolver
    /// tests; Prop carries none.
    /// </summary>
    public class PlayerAvatar : MonoBehaviour { }
    public class NetSync : MonoBehaviour { public bool isMine = true; }
    public class Prop : MonoBehaviour { }

    public class RuleTests : PluginTest
    {
        /// <summary>
        /// Puts a new object at z on the axis and passes its component to NoteCandidate, the way
        /// candidates reach the resolver in these tests.
        /// </summary>
        static T At<T>(string name, float z) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(0f, 0f, z);
            T c = go.AddComponent<T>();
            PlayerResolver.NoteCandidate(c);
            return c;
        }

        static Camera NewCamera(string name, string tag = "Untagged")
        {
            var go = new GameObject(name) { tag = tag };
            return go.AddComponent<Camera>();
        }

        [Fact]
        public void ParseKey_ignores_case_and_falls_back_on_numbers_and_empty()
        {
            ConfigEntry<string> e = new ConfigFile("keys.cfg", false).Bind("Keys", "K", "", "");
            // Matching ignores case; the number 999 and the empty string both fall back to the
            // given default F.
            e.Value = "leftshift";
            Assert.Equal(KeyCode.LeftShift, Plugin.ParseKey(e, KeyCode.F));
            e.Value = "999";
            Assert.Equal(KeyCode.F, Plugin.ParseKey(e, KeyCode.F));
            e.Value = "";
            Assert.Equal(KeyCode.F, Plugin.ParseKey(e, KeyCode.F));
        }

        [Fact]
        public void Resolver_scores_name_controller_and_owner_flag_then_distance()
        {
            NewCamera("Main", "MainCamera");
            PlayerAvatar named = At<PlayerAvatar>("A", 5f);                 // 10
            CharacterController cc = At<CharacterController>("B", 20f);     // 10 + 20
            NetSync owner = At<NetSync>("C", 10f);                          // 30, nearer

            // B and C tie at 30, so the nearer C wins; with isMine false C drops out and B's 30
            // beats A's 10; with B destroyed only A is left.
            Assert.True(PlayerResolver.Resolve());
            Assert.Same(owner.transform, PlayerResolver.Transform);
            owner.isMine = false;
            PlayerResolver.Resolve();
            Assert.Same(cc.transform, PlayerResolver.Transform);
            Assert.Same(cc, PlayerResolver.Controller);
            Object.Destroy(cc.gameObject);
            PlayerResolver.Resolve();
            Assert.Same(named.transform, PlayerResolver.Transform);
        }

        [Fact]
        public void Resolver_cap_drops_the_oldest_and_a_failed_search_binds_nothing()
        {
            PlayerAvatar first = At<PlayerAvatar>("A", 0f);
            // The first candidate plus 63 props makes 64, and A still resolves.
            for (int i = 0; i < 63; i++) At<Prop>("P" + i, 0f);
            Assert.True(PlayerResolver.Resolve());
            Assert.Same(first.transform, PlayerResolver.Transform);

            // A 65th candidate pushes out the oldest, A; only props remain, so Resolve fails and
            // Valid shows nothing stays bound from the earlier success.
            At<Prop>("P64", 0f);
            Assert.False(PlayerResolver.Resolve());
            Assert.False(PlayerResolver.Valid);
        }

        [Fact]
        public void Camera_choice_is_captured_then_cached_then_main_and_refuses_unfit_ones()
        {
            Camera main = NewCamera("Main", "MainCamera");
            Camera other = NewCamera("Other");
            // Order: a set Captured camera wins; once cleared, the last camera returned is kept
            // even after it moves, with LastCameraPosition following it; once it is disabled, the
            // MainCamera-tagged one is used.
            CameraHelper.Captured = other;
            Assert.Same(other, CameraHelper.GameCamera());
            CameraHelper.Captured = null;
            other.transform.position = new Vector3(5f, 0f, 0f); // the cached camera moves on
            Assert.Same(other, CameraHelper.GameCamera());
            Near(other.transform.position, CameraHelper.LastCameraPosition);
            other.enabled = false;
            Assert.Same(main, CameraHelper.GameCamera());

            // A Captured camera is passed over when disabled, when named BigWalkFlyCam_View, or
            // when it draws into a RenderTexture.
            CameraHelper.Captured = other;
            Assert.Same(main, CameraHelper.GameCamera());
            CameraHelper.Captured = NewCamera("BigWalkFlyCam_View");
            Assert.Same(main, CameraHelper.GameCamera());
            Camera texture = NewCamera("Mirror");
            texture.targetTexture = new RenderTexture(64, 64, 16);
            CameraHelper.Captured = texture;
            Assert.Same(main, CameraHelper.GameCamera());
        }

        [Fact]
        public void Landing_uses_takeoff_height_without_ground_and_leaves_a_low_character()
        {
            Start();
            Press(KeyCode.V);
            // The ground box spans x -200 to 200, so at 300 no ground lies below and landing uses
            // the takeoff height 0 plus 0.15.
            Player.transform.position = new Vector3(300f, 10f, 0f); // past the ground's edge
            Press(KeyCode.V);
            Near(new Vector3(300f, 0.15f, 0f), Player.transform.position);

            Player.transform.position = Vector3.zero;
            Press(KeyCode.V);
            // Taking off at 0 and landing from 1 above the ground, the character is left where it
            // is.
            Player.transform.position = new Vector3(0f, 1f, 0f);
            Press(KeyCode.V);
            Near(new Vector3(0f, 1f, 0f), Player.transform.position);
        }

        [Fact]
        public void First_person_zoom_target_follows_magnification_wheel_and_min_fov()
        {
            Start();
            // With magnification 2 the target is 32.2; a wheel of -2 while C is held raises it to
            // about 35.2.
            Plugin.ZoomMagnification.Value = 2f;
            Frames(120, KeyCode.C);
            Near(32.2f, Cam.fieldOfView, 0.3f); // 2 atan(tan 30 / 2)
            Frames(1, new[] { KeyCode.C }, default, -2f);
            Frames(120, KeyCode.C);
            Near(35.2f, Cam.fieldOfView, 0.3f);
            Frames(120);

            // A 40 minimum lies above the 32.2 target, so the zoom stops at 40; released, the fov
            // returns exactly to 60.
            Plugin.ZoomMinFov.Value = 40f;
            Frames(120, KeyCode.C);
            Near(40f, Cam.fieldOfView, 0.3f);
            Frames(120);
            Assert.Equal(60f, Cam.fieldOfView);
        }

        [Fact]
        public void Free_camera_holds_pitch_and_ends_when_its_camera_is_lost()
        {
            Start();
            Press(KeyCode.F);
            // A 1000 px vertical move either way would overshoot, so pitch stops at 89 or at 271,
            // which is -89 as eulerAngles reports it.
            Frames(1, new KeyCode[0], new Vector2(0f, -1000f));
            Near(89f, Cam.transform.eulerAngles.x);
            Frames(1, new KeyCode[0], new Vector2(0f, 1000f));
            Near(360f - 89f, Cam.transform.eulerAngles.x);

            // With the game camera destroyed, one frame is enough to end free camera, unlock the
            // cursor and free the character.
            Object.Destroy(Cam.gameObject);
            Frames(1);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            AssertFree();
        }

        [Fact]
        public void Only_small_plain_models_are_hidden_and_only_those_that_were_on_come_back()
        {
            Start();
            // Sizes are bounds widths: the 0.5 arm is hidden, the 10 shield and 200 sea are not;
            // the crosshair is off beforehand, so leaving does not turn it on.
            Renderer shield = Model("Shield", 10f);
            Renderer crosshair = Model("Crosshair", 0.1f);
            crosshair.enabled = false;
            Press(KeyCode.F);
            Assert.False(Arm.enabled);
            Assert.True(Sea.enabled);
            Assert.True(shield.enabled);
            Press(KeyCode.F);
            Assert.True(Arm.enabled);
            Assert.False(crosshair.enabled);
        }

        [Fact]
        public void Game_fov_is_held_for_90_frames_after_free_camera()
        {
            Start();
            Press(KeyCode.F);
            // This F frame leaves free camera; the frames after it, 1 then 88 then 1, ninety in
            // all, each reset a game fov of 30 to 60, and the ninety-first lets 30 stand.
            Frames(1, KeyCode.F);
            Cam.fieldOfView = 30f;
            Frames(1);
            Assert.Equal(60f, Cam.fieldOfView);
            Frames(88);
            Cam.fieldOfView = 30f;
            Frames(1);
            Assert.Equal(60f, Cam.fieldOfView);
            Cam.fieldOfView = 30f;
            Frames(1);
            Assert.Equal(30f, Cam.fieldOfView);
        }

        [Fact]
        public void Character_is_put_back_after_free_camera_only_when_moved_3_or_more()
        {
            // With FreezePlayer off the character can be moved during free camera; moved 5 it is
            // put back at the origin, moved 2 it stays.
            WriteConfig("[FreeCam]\nFreezePlayer = false\n");
            Start();
            Press(KeyCode.F);
            Player.transform.position = new Vector3(5f, 0f, 0f);
            Press(KeyCode.F);
            Near(Vector3.zero, Player.transform.position);

            Press(KeyCode.F);
            Player.transform.position = new Vector3(2f, 0f, 0f);
            Press(KeyCode.F);
            Near(new Vector3(2f, 0f, 0f), Player.transform.position);
        }

        [Fact]
        public void Flight_ends_when_no_character_is_found_again()
        {
            Start();
            Press(KeyCode.V);
            // Unlike the lost-character job, no character exists for 100 frames, so flight ends
            // and the later one is left free.
            Object.Destroy(Player);
            Frames(100);
            Spawn();
            Frames(200);
            AssertFree();
        }

        [Fact]
        public void New_input_reads_mouse_buttons_and_renamed_keys()
        {
            // FreeCamToggle as Mouse1 and ZoomToggle as Return both work under new input, Return
            // with one notch giving 55.5 as C does.
            WriteConfig("[Keys]\nFreeCamToggle = Mouse1\nZoomToggle = Return\n");
            Engine.LegacyInputEnabled = false;
            Start();
            Press(KeyCode.Mouse1);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Frames(1, new[] { KeyCode.Return }, default, 1f);
            Near(55.5f, Cam.fieldOfView);
            Frames(1);
            Press(KeyCode.Mouse1);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }
    }
}
