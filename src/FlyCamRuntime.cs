/*
 * Drives a free camera, character flight and a hold-to-zoom view from a once-per-frame Tick, plus
 * a BeforeRender hook that rewrites the camera just before drawing. Tick reads the configured keys
 * and toggles free camera or flight. SyncBlock keeps the character's controller and rigidbody
 * frozen while either mode is on. Tick then updates either the free camera, with its own wheel
 * zoom, or the first-person zoom, and last moves the flying character. All state sits in static
 * fields shared by these paths: saved camera pose and field of view, cursor state, physics flags
 * and hidden renderers. Init must run before Tick does anything, and each exit path gives back
 * what its matching entry saved.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BigWalkFlyCam
{
    /// <summary>
    /// 插件逻辑，由帧驱动每帧调用（渲染前另有回调写相机）。
    /// 按键全部经 InputCompat 读取：旧版 Input 可用就用它，不可用时走新 Input 反射。
    /// </summary>
    static class FlyCamRuntime
    {
        /// <summary>
        /// Pitch clamp in degrees, used by mouse look and by NormalizePitch, so the view stops
        /// short of looking straight up or down.
        /// </summary>
        const float PitchLimit = 89f;

        /// <summary>
        /// Set only by Init; until then Tick returns at once.
        /// </summary>
        static bool _initialized;
        static bool _firstTickLogged;
        /// <summary>
        /// Frame number of the last Tick that ran; a second call in the same frame returns early,
        /// so toggles and movement happen once per frame.
        /// </summary>
        static int _lastFrame = -1;

        // ===== 自由视角 =====
        static bool _freeCamOn;
        /// <summary>
        /// Set on entering free camera and cleared on exit; if either this or _camT becomes null
        /// while free camera is on, UpdateFreeCam leaves free camera.
        /// </summary>
        static Camera _cam;          // 游戏自己的相机（接管）
        static Transform _camT;      // 它的 Transform
        /// <summary>
        /// Exit puts back only the local pose pair (_savedLocalPos/_savedLocalRot), and only when
        /// _localSaved is set.
        /// </summary>
        static bool _camPoseSaved;
        static Vector3 _savedCamPos;
        static Quaternion _savedCamRot;
        static Vector3 _savedLocalPos;
        static Quaternion _savedLocalRot;
        static bool _localSaved;
        /// <summary>
        /// Degrees, rebuilt into a rotation every frame with roll fixed at zero.
        /// </summary>
        static float _yaw, _pitch;
        /// <summary>
        /// World position of the free camera, moved by WASD/Space/Ctrl and written by ApplyPose.
        /// </summary>
        static Vector3 _freeCamPos;

        // ===== 视野缩放 =====
        static float _savedFov = 60f;
        /// <summary>
        /// Field of view written while in free camera; _savedFov is the game's value read at entry
        /// and restored on exit, and any value of 1 or less counts as unreadable and becomes 60.
        /// </summary>
        static float _fov = 60f;
        static bool _zoomOn;
        static float _lastLoggedFov = -1f;

        // 还原视野不能写一次就算：之后几帧 fov 可能又被改掉，
        // 这里在限定帧数内持续把它顶回去。
        static Camera _restoreCam;
        /// <summary>
        /// Target value and camera that HoldRestoredFov keeps pushing back for _restoreFrames ticks
        /// after free camera ends.
        /// </summary>
        static float _restoreFov;
        static int _restoreFrames; // 还能顶多少帧（到 0 就不管了）

        // 第一人称缩放：武器镜式按住瞄一下；视野是慢慢收窄的，不是啪一下切换
        static bool _fpZoomOn;
        static bool _fpReturning; // 松开后正在慢慢退回原视野
        /// <summary>
        /// Current first-person view angle, eased each frame toward _fpZoomTarget while held, or
        /// toward _fpZoomBaseFov while returning.
        /// </summary>
        static float _fpZoomFov = 60f;
        static float _fpZoomTarget = 60f;
        static float _fpZoomBaseFov = 60f; // 进镜那一刻的原视野（滚轮、退回都以它为准）
        static float _fpLastLogged = -1f;
        static KeyCode _zoomKey = KeyCode.C; // 按配置值缓存一份
        static Camera _fpCam;        // 缩放时写的是这台相机
        /// <summary>
        /// Unscaled time after which the next diagnostic line may be logged, which allows at most
        /// one per second.
        /// </summary>
        static float _fpLogAt;       // 诊断日志的节流
        /// <summary>
        /// _fpPhysWasOn holds the original usePhysicalProperties value; it is switched back on only
        /// when both this flag and that value are true.
        /// </summary>
        static bool _fpPhysSaved;    // usePhysicalProperties 原值是不是被我关过
        static bool _fpPhysWasOn;
        /// <summary>
        /// Other cameras BeforeRender wrote the zoom to, each with the fov it had before the first
        /// write; ResetZoomProjection gives it back.
        /// </summary>
        static readonly Dictionary<Camera, float> _fpOtherFovs = new Dictionary<Camera, float>();
        /// <summary>
        /// Raw config text last parsed into _zoomKey; CacheKeys parses again only when the config
        /// text differs from it.
        /// </summary>
        static string _zoomKeyRaw;

        // 相机上的可见模型（当前视图装备）
        static bool _hideBroken;
        /// <summary>
        /// Parallel arrays: entry i is a renderer hidden on entering free camera and whether it was
        /// enabled before hiding. Null means nothing is currently hidden.
        /// </summary>
        static Renderer[] _camChildRenderers;
        static bool[] _camChildStates;

        // ===== 飞行 =====
        static bool _flyOn;
        /// <summary>
        /// True while ApplyMovementBlock has frozen the character; SyncBlock compares the wanted
        /// state against this to decide whether to freeze or release.
        /// </summary>
        static bool _movementBlocked;
        /// <summary>
        /// Seconds left before flight tries to find the player again: 1.5 on entry, 2 after each
        /// retry.
        /// </summary>
        static float _resolveTimer;
        /// <summary>
        /// Character position when flight began; its y is the fallback ground height for landing
        /// when no ground is found below.
        /// </summary>
        static Vector3 _flyStartPos;
        /// <summary>
        /// Controller and rigidbody frozen by ApplyMovementBlock, with their original settings in
        /// the fields below; ReleaseMovementBlock gives those back to these same objects.
        /// </summary>
        static CharacterController _blockedCC;
        static Rigidbody _blockedRB;
        static bool _ccWasEnabled;
        static bool _rbWasKinematic;
        static bool _rbUseGravity;
        static RigidbodyInterpolation _rbInterpolation = RigidbodyInterpolation.None;
        static bool _rbInterpolationSaved;

        // ===== 仅冻结角色 =====
        static Vector3 _playerPosBeforeFreeCam;
        /// <summary>
        /// Set when the character's position at free-camera entry was read; PinPlayer holds the
        /// character there and RestorePlayerPose may put it back.
        /// </summary>
        static bool _playerPoseSaved;

        // 射线落地保护：射线不可用以后，别每次都抛异常
        static bool _raycastBroken;

        // ===== 鼠标 =====
        static bool _cursorSaved;
        /// <summary>
        /// Cursor state saved once by SaveCursor and shared by free camera and flight; _cursorSaved
        /// stops a second save from overwriting the original.
        /// </summary>
        static CursorLockMode _savedLock;
        static bool _savedVisible;

        // ===== 按键（配置值缓存）=====
        static KeyCode _fcKey = KeyCode.F;
        /// <summary>
        /// Parsed keys, with the defaults used when config text cannot be parsed.
        /// </summary>
        static KeyCode _flyKey = KeyCode.V;
        static KeyCode _reloadKey = KeyCode.R;
        static string _fcKeyRaw, _flyKeyRaw, _reloadKeyRaw;

        /// <summary>
        /// Must be called once before Tick; forces all four keys to be parsed and resets the
        /// InputCompat legacy check.
        /// </summary>
        public static void Init()
        {
            _initialized = true;
            InputCompat.ResetLegacyCheck();
            CacheKeys(force: true);
        }

        /// <summary>
        /// Per-frame order: refresh keys, run the fov restore guard, read toggles, apply freeze
        /// state, then update the camera mode and flight.
        /// </summary>
        public static void Tick()
        {
            if (!_initialized) return;
            int frame = Time.frameCount;
            if (frame == _lastFrame) return;
            _lastFrame = frame;

            if (!_firstTickLogged)
            {
                _firstTickLogged = true;
                Plugin.LogSource.LogInfo("帧驱动生效：已收到第 " + frame
                    + " 帧，输入=" + (InputCompat.LegacyOk ? "旧版Input可用" : "旧版Input不可用，已切新Input反射"));
            }

            // Cheap on most frames: each key is parsed again only when its config text changed.
            CacheKeys(force: false);
            // Runs before the toggles so the guard from an earlier exit keeps working even on the
            // frame a mode is switched.
            HoldRestoredFov();

            bool toggleFC = InputCompat.GetKeyDown(_fcKey);
            bool toggleFly = InputCompat.GetKeyDown(_flyKey);
            bool reload = InputCompat.GetKeyDown(_reloadKey);

            // Free camera is toggled before flight; both keys may be pressed in the same frame and
            // both take effect.
            if (toggleFC) ToggleFreeCam();
            if (toggleFly) ToggleFly();

            // Releasing first gives the old controller and rigidbody their settings back; after
            // Resolve, SyncBlock below sees _movementBlocked false and freezes whatever was found.
            if (_flyOn && reload)
            {
                ReleaseMovementBlock();
                PlayerResolver.Resolve();
            }

            // Applies or releases the freeze to match the modes just toggled.
            SyncBlock();

            // Free camera and first-person zoom never run in the same frame; the zoom key only
            // works with the wheel while free camera is on.
            if (_freeCamOn) UpdateFreeCam();
            else UpdateFirstPersonZoom();
            // While free camera pins the character, flight movement is skipped so the character
            // stays put.
            if (_flyOn && !IsPlayerFrozenByFreeCam) UpdateFly();
        }

        static void CacheKeys(bool force)
        {
            // Each key follows the same pattern: remember the raw text, then parse it with a fixed
            // fallback key.
            if (force || Plugin.KeyFreeCamName.Value != _fcKeyRaw)
            {
                _fcKeyRaw = Plugin.KeyFreeCamName.Value;
                _fcKey = Plugin.ParseKey(Plugin.KeyFreeCamName, KeyCode.F);
            }
            if (force || Plugin.KeyFlyName.Value != _flyKeyRaw)
            {
                _flyKeyRaw = Plugin.KeyFlyName.Value;
                _flyKey = Plugin.ParseKey(Plugin.KeyFlyName, KeyCode.V);
            }
            if (force || Plugin.KeyReloadName.Value != _reloadKeyRaw)
            {
                _reloadKeyRaw = Plugin.KeyReloadName.Value;
                _reloadKey = Plugin.ParseKey(Plugin.KeyReloadName, KeyCode.R);
            }
            if (force || Plugin.KeyZoomName.Value != _zoomKeyRaw)
            {
                _zoomKeyRaw = Plugin.KeyZoomName.Value;
                _zoomKey = Plugin.ParseKey(Plugin.KeyZoomName, KeyCode.C);
            }
        }

        // ================= 仅冻结角色（配置开关）=================

        static bool IsPlayerFrozenByFreeCam
        {
            get
            {
                // True only while free camera is on, the entry position was saved and the option
                // is set; if reading the option throws, it counts as set.
                if (!_freeCamOn || !_playerPoseSaved) return false;
                try { return Plugin.FreezePlayerInFreeCam.Value; }
                catch { return true; }
            }
        }

        // ================= 自由视角 =================

        static void ToggleFreeCam()
        {
            // Either branch may fail and leave free camera off; EnterFreeCam logs a warning when
            // it cannot take the camera.
            if (_freeCamOn) ExitFreeCam();
            else EnterFreeCam();
        }

        static void EnterFreeCam()
        {
            // Returns before any state changes when no game camera is found.
            Camera gc = CameraHelper.GameCamera();
            if (gc == null)
            {
                Plugin.LogSource.LogWarning("没找到游戏相机，自由视角起不来。");
                return;
            }

            _freeCamPos = Vector3.zero;
            _yaw = 0f;
            _pitch = 0f;
            bool have = false;

            // 先在游戏自己的相机上拿起始姿势——它接下来就是画面的主人
            try
            {
                _cam = gc;
                _camT = gc.transform;
                _freeCamPos = _camT.position;
                Vector3 e = _camT.eulerAngles;
                _yaw = e.y;
                // Euler x comes back in 0..360; NormalizePitch turns 350 into -10 so the clamp
                // works.
                _pitch = NormalizePitch(e.x);
                have = true;
            }
            catch { _cam = null; _camT = null; }

            if (!have)
            {
                // 拿不到相机姿势时，退回到角色身上
                if (!PlayerResolver.Valid) PlayerResolver.Resolve();
                Transform pt = PlayerResolver.Transform;
                if (pt != null)
                {
                    try
                    {
                        // Start pose 1.6 units above the character, facing along its yaw with
                        // level pitch.
                        _freeCamPos = pt.position + Vector3.up * 1.6f;
                        _yaw = pt.eulerAngles.y;
                        _pitch = 0f;
                        have = true;
                    }
                    catch { }
                }
            }
            if (!have && CameraHelper.HasCameraPosition)
            {
                _freeCamPos = CameraHelper.LastCameraPosition;
                have = true;
            }

            // Entry goes on only when the game camera and its transform were both taken; a start
            // pose alone is not enough.
            if (!have || _cam == null || _camT == null)
            {
                Plugin.LogSource.LogWarning("相机和角色都没拿到，自由视角起不来。");
                _cam = null;
                _camT = null;
                return;
            }

            // 记下游戏原本的相机姿势（两套变换都记）
            _camPoseSaved = false;
            // Records both world and local pose plus the fov; _camPoseSaved becomes true only if
            // every read succeeds.
            try
            {
                _savedCamPos = _camT.position;
                _savedCamRot = _camT.rotation;
                _savedLocalPos = _camT.localPosition;
                _savedLocalRot = _camT.localRotation;
                _localSaved = true;
                _savedFov = _cam.fieldOfView;
                _camPoseSaved = true;
            }
            catch { }
            // A first-person zoom still held or easing back ends here: the game's fov is the one it
            // started from, and the physical properties and projection it took over are given back.
            if (_fpZoomOn || _fpReturning)
            {
                _savedFov = _fpZoomBaseFov;
                try { if (_fpPhysSaved && _fpPhysWasOn && _fpCam != null) _fpCam.usePhysicalProperties = true; }
                catch { }
                _fpPhysSaved = false;
                ResetZoomProjection();
            }

            // Both zoom flags reset so free camera starts unzoomed at the game's fov, or 60 if
            // that read failed.
            _zoomOn = false;
            _fpZoomOn = false;
            _lastLoggedFov = -1f;
            _fov = _savedFov > 1f ? _savedFov : 60f;
            _freeCamOn = true;

            // Order matters: the cursor is saved before it is locked so exit can restore it,
            // _freeCamOn is already true so SyncBlock freezes the character, and ApplyPose writes
            // the start pose at once. The character is resolved first when none is bound yet, so
            // its pose is saved and the freeze has something to act on.
            if (!PlayerResolver.Valid) PlayerResolver.Resolve();
            SavePlayerPose();
            SaveCursor();
            SyncBlock();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            HideCameraAttached();
            ApplyPose();
            Plugin.LogSource.LogInfo("自由视角: 开（接管游戏相机，画面亮度与海面都和原版一致）");
        }

        static void ExitFreeCam()
        {
            // Cleared first so SyncBlock below releases the freeze unless flight is still on.
            _freeCamOn = false;
            _zoomOn = false;
            _fpZoomOn = false;
            _fpReturning = false;

            // 相机交还游戏：局部姿势还原，fov 还原（由还原守卫顶住几帧）
            if (_localSaved && _camT != null)
            {
                try { _camT.localPosition = _savedLocalPos; } catch { }
                try { _camT.localRotation = _savedLocalRot; } catch { }
            }
            // The fov is written now and then guarded by HoldRestoredFov; at 60 frames per second,
            // 90 frames is about one and a half seconds.
            if (_cam != null && _savedFov > 1f)
            {
                try { _cam.fieldOfView = _savedFov; } catch { }
                _restoreCam = _cam;
                _restoreFov = _savedFov;
                _restoreFrames = 90;
            }
            RestoreCameraAttached();
            // Clearing the references stops ApplyPose and BeforeRender from writing to the camera
            // any further.
            _cam = null;
            _camT = null;
            _camPoseSaved = false;
            _localSaved = false;

            // Character position, then cursor, then freeze: the character is moved back while its
            // movement is still blocked.
            RestorePlayerPose();
            RestoreCursor();
            SyncBlock();
            Plugin.LogSource.LogInfo("自由视角: 关（视野还原到 " + _savedFov.ToString("F0") + "）");
        }

        /// <summary>
        /// Each frame: pin the character, turn the view by mouse, move by keys, apply wheel zoom,
        /// then write the pose.
        /// </summary>
        static void UpdateFreeCam()
        {
            if (_cam == null || _camT == null)
            {
                Plugin.LogSource.LogWarning("游戏相机丢了，自动退出自由视角。");
                ExitFreeCam();
                return;
            }

            if (IsPlayerFrozenByFreeCam) PinPlayer();
            // Locks the cursor again whenever something else unlocked it during free camera.
            if (Cursor.lockState != CursorLockMode.Locked) Cursor.lockState = CursorLockMode.Locked;

            // Unscaled time, so the free camera still moves while game time is paused.
            float dt = Time.unscaledDeltaTime;
            Vector2 m = InputCompat.MouseDelta;
            float sens = Mathf.Max(0.1f, Plugin.MouseSensitivity.Value);
            // Mouse y is subtracted because positive Euler x tips the view down. With a
            // sensitivity of 2, a mouse-up of 3 lowers pitch by 6, and the view tilts up.
            _yaw += m.x * sens;
            _pitch = Mathf.Clamp(_pitch - m.y * sens, -PitchLimit, PitchLimit);
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);

            // Keys build a direction in camera-local axes. The full rotation is applied to it, so
            // W follows the pitch and Space/Ctrl follow the camera's own up.
            Vector3 mv = Vector3.zero;
            if (InputCompat.GetKey(KeyCode.W)) mv += Vector3.forward;
            if (InputCompat.GetKey(KeyCode.S)) mv += Vector3.back;
            if (InputCompat.GetKey(KeyCode.D)) mv += Vector3.right;
            if (InputCompat.GetKey(KeyCode.A)) mv += Vector3.left;
            if (InputCompat.GetKey(KeyCode.Space)) mv += Vector3.up;
            if (InputCompat.GetKey(KeyCode.LeftControl)) mv += Vector3.down;
            if (mv.sqrMagnitude > 0.0001f)
            {
                float spd = Plugin.FreeCamSpeed.Value;
                if (InputCompat.GetKey(KeyCode.LeftShift)) spd *= 3f;
                // Normalizing keeps diagonals at the same speed. With speed 10 and dt 0.02, that
                // is 0.2 units per frame, or 0.6 with Shift held.
                _freeCamPos += rot * mv.normalized * spd * dt;
            }

            // Zoom runs before ApplyPose so a changed fov is written in the same frame.
            UpdateZoom();
            ApplyPose();
        }

        // 按倍数换算视野：tan(新视野/2) = tan(原视野/2) / 倍数
        static float FovForMagnification(float baseFov, float mag)
        {
            // Magnifications below 1.01 leave the view unchanged. For base 60 and mag 8: tan 30° ≈
            // 0.577, divided by 8 ≈ 0.072, atan ≈ 4.13°, doubled ≈ 8.3°.
            if (mag < 1.01f) return baseFov;
            float t = Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) / mag;
            return 2f * Mathf.Atan(t) * Mathf.Rad2Deg;
        }

        // 第一人称缩放（武器镜式，不是进度条）：
        //  · 按住缩放键 = 进镜，视野从那一刻的原视野，慢慢收窄到配置的倍数（ZoomMagnification）。
        //  · 松开缩放键 = 慢慢退回进镜那一刻的原视野，不是啪一下切换。
        //  · 按住时滚轮 = 在 ZoomMinFov～ZoomMaxFov 之间细调画面大小。
        // 超出范围只钉住、不报错。
        static void UpdateFirstPersonZoom()
        {
            // If ZoomEnabled cannot be read, zoom counts as enabled.
            bool enabled;
            try { enabled = Plugin.ZoomEnabled.Value; } catch { enabled = true; }
            bool want = enabled && InputCompat.GetKey(_zoomKey);

            // 缩放写的是游戏自己那台相机（CameraHelper.GameCamera）
            Camera gc = CameraHelper.GameCamera();
            // Remembers the last camera found, so writes go on even if a later lookup fails.
            if (gc != null) _fpCam = gc;

            // 进镜那一刻记下原视野（只在那一刻读；之后只管写）
            if (want && !_fpZoomOn && gc != null)
            {
                // Entry happens only on the first frame the key is held, and only when a camera
                // exists; the base fov is read just this once.
                _fpZoomOn = true;
                try { _fpZoomBaseFov = gc.fieldOfView; }
                catch { _fpZoomBaseFov = 60f; }
                if (_fpZoomBaseFov < 1f) _fpZoomBaseFov = 60f;
                _fpZoomFov = _fpZoomBaseFov;

                // 物理相机属性开着时画面按物理参数算，写 fieldOfView 不起作用，先关掉
                try
                {
                    _fpPhysWasOn = gc.usePhysicalProperties;
                    _fpPhysSaved = true;
                    if (_fpPhysWasOn) gc.usePhysicalProperties = false;
                }
                catch { _fpPhysSaved = false; }

                // Magnification falls back to 8 and is at least 1.5. The target lies between
                // ZoomMinFov (10 if that is 1 or less) and the base, so it never widens the view.
                // Example: base 60, mag 8 gives ≈8.3, which the minimum of 10 lifts to 10.
                float mag = 8f;
                try { mag = Mathf.Max(1.5f, Plugin.ZoomMagnification.Value); } catch { }
                _fpZoomTarget = Mathf.Clamp(FovForMagnification(_fpZoomBaseFov, mag),
                    Plugin.ZoomMinFov.Value > 1f ? Plugin.ZoomMinFov.Value : 10f,
                    _fpZoomBaseFov);
                _fpLastLogged = -1f;
                Plugin.LogSource.LogInfo("第一人称缩放: 按住中（原视野 " + _fpZoomBaseFov.ToString("F0")
                    + " → " + _fpZoomTarget.ToString("F0") + "，约 " + mag.ToString("0.#") + " 倍，滚轮细调）");
            }
            else if (!want && _fpZoomOn)
            {
                // On release the target becomes the base and returning starts; the early return
                // means this frame writes nothing.
                _fpZoomOn = false;
                _fpLastLogged = -1f;
                _fpReturning = true;
                _fpZoomTarget = _fpZoomBaseFov;
                Plugin.LogSource.LogInfo("第一人称缩放: 松开，慢慢退回 " + _fpZoomBaseFov.ToString("F0"));
                return; // 退回从下一帧开始
            }

            // 退出缩放：慢慢退回原视野
            if (_fpReturning)
            {
                // Exponential easing at rate 6.5 is independent of frame rate: at dt 1/60 each
                // frame covers about 10% of the remaining gap.
                float dtRet = Time.unscaledDeltaTime;
                _fpZoomFov = Mathf.Lerp(_fpZoomFov, _fpZoomBaseFov,
                    1f - Mathf.Exp(-6.5f * dtRet));
                Camera cRet = _fpCam != null ? _fpCam : CameraHelper.GameCamera();
                try { if (cRet != null) cRet.fieldOfView = _fpZoomFov; } catch { }

                // Within 0.3 degrees the value snaps exactly to the base, and returning ends.
                if (Mathf.Abs(_fpZoomFov - _fpZoomBaseFov) < 0.3f)
                {
                    _fpZoomFov = _fpZoomBaseFov;
                    _fpReturning = false;
                    try { if (cRet != null) cRet.fieldOfView = _fpZoomBaseFov; } catch { }
                    // 物理相机属性是被我关掉的，这里还原
                    try
                    {
                        // Physical camera properties are switched back on only if they were on
                        // when zoom began.
                        if (_fpPhysSaved && _fpPhysWasOn && _fpCam != null)
                            _fpCam.usePhysicalProperties = true;
                    }
                    catch { }
                    _fpPhysSaved = false;
                    ResetZoomProjection();
                    Plugin.LogSource.LogInfo("第一人称缩放: 已回到原视野 " + _fpZoomBaseFov.ToString("F0"));
                }
                return;
            }

            if (!_fpZoomOn) return;

            // 以进镜时的原视野为基准做夹紧（和退回的基准一致）
            float minF = Mathf.Min(Plugin.ZoomMinFov.Value, _fpZoomBaseFov);
            float maxF = Mathf.Max(Plugin.ZoomMaxFov.Value, _fpZoomBaseFov);
            // The step is at least 0.5; scrolling up (positive) subtracts from the target and
            // narrows the view.
            float step = Mathf.Max(0.5f, Plugin.ZoomStep.Value);

            float scroll = InputCompat.ScrollDelta;
            if (Mathf.Abs(scroll) > 0.01f)
                _fpZoomTarget = Mathf.Clamp(_fpZoomTarget - scroll * step, minF, maxF);
            // Clamped again every frame so a config change takes hold even without scrolling.
            _fpZoomTarget = Mathf.Clamp(_fpZoomTarget, minF, maxF);

            float dt = Time.unscaledDeltaTime;
            float gap = Mathf.Abs(_fpZoomFov - _fpZoomTarget);
            // Larger gaps ease faster. A 50 degree gap at dt 1/60 uses speed 16: 1-exp(-0.267) ≈
            // 0.23, so it moves about 11.7 degrees that frame.
            float speed = gap > 20f ? 16f : (gap > 8f ? 9f : 5f);
            _fpZoomFov = Mathf.Lerp(_fpZoomFov, _fpZoomTarget,
                1f - Mathf.Exp(-speed * dt));

            Camera c = _fpCam != null ? _fpCam : CameraHelper.GameCamera();
            try { if (c != null) c.fieldOfView = _fpZoomFov; } catch { }

            // 诊断：写出去以后读回来是多少，一秒一条。
            float now = Time.unscaledTime;
            // Logs what was written next to what the camera reports back, at most once a second.
            if (now >= _fpLogAt && c != null)
            {
                _fpLogAt = now + 1f;
                string diag;
                try
                {
                    diag = "诊断: 相机=" + c.gameObject.name
                        + " 想写=" + _fpZoomFov.ToString("F1")
                        + " 立刻读回=" + c.fieldOfView.ToString("F1")
                        + " 正交=" + c.orthographic.ToString()
                        + " 物理相机=" + c.usePhysicalProperties.ToString()
                        + " 是主相机=" + (c == Camera.main).ToString();
                }
                catch (Exception e) { diag = "诊断读取失败: " + e.GetType().Name; }
                Plugin.LogSource.LogInfo("第一人称缩放 " + diag);
            }

            // Logs only when the view has moved 5 degrees or more since the last log line.
            if (_fpLastLogged < 0f || Mathf.Abs(_fpZoomFov - _fpLastLogged) >= 5f)
            {
                _fpLastLogged = _fpZoomFov;
                Plugin.LogSource.LogInfo("第一人称视野: " + _fpZoomFov.ToString("F0"));
            }
        }

        // 自由视角下的缩放：按住缩放键时用滚轮调整 fov
        static void UpdateZoom()
        {
            // Free-camera zoom: pressing clamps _fov into the config range and releasing goes back
            // to the saved fov. The wheel changes _fov on every call, whether or not the key is
            // held.
            bool enabled;
            try { enabled = Plugin.ZoomEnabled.Value; } catch { enabled = true; }
            if (!enabled) return;

            // Only the changes of held state, on press or release, run the block below.
            bool want = InputCompat.GetKey(_zoomKey);
            if (want != _zoomOn)
            {
                _zoomOn = want;
                if (_zoomOn)
                {
                    // 超出配置范围就钉在边界上，不报错
                    float lo = Plugin.ZoomMinFov.Value;
                    float hi = Plugin.ZoomMaxFov.Value;
                    _fov = Mathf.Clamp(_fov, lo, hi);
                    _lastLoggedFov = _fov;
                    Plugin.LogSource.LogInfo("缩放视角: 按住中（滚轮缩放）");
                }
                else
                {
                    _fov = _savedFov > 1f ? _savedFov : 60f;
                    _lastLoggedFov = -1f;
                    Plugin.LogSource.LogInfo("缩放视角: 松开，视野回到 " + _fov.ToString("F0"));
                }
            }

            float sc = InputCompat.ScrollDelta;
            if (Mathf.Abs(sc) < 0.01f) return;

            float step = Mathf.Max(0.5f, Plugin.ZoomStep.Value);
            // Free camera scales the step by 3. With a step of 2, one wheel notch up lowers the
            // fov by 6, clamped to ZoomMinFov..ZoomMaxFov.
            _fov = Mathf.Clamp(_fov - sc * step * 3f, Plugin.ZoomMinFov.Value, Plugin.ZoomMaxFov.Value);

            if (_lastLoggedFov < 0f || Mathf.Abs(_fov - _lastLoggedFov) >= 5f)
            {
                _lastLoggedFov = _fov;
                Plugin.LogSource.LogInfo("视野: " + _fov.ToString("F0"));
            }
        }

        // ===== 相机上的可见模型（当前视图装备）=====

        // 自由视角开启时把相机子物体里看得见的东西收起来（配置开关）
        static void HideCameraAttached()
        {
            // Skipped after an earlier failure, while renderers are still hidden, when no camera
            // was taken, or when the option is off (an unreadable option counts as on).
            if (_hideBroken) return;
            if (_camChildRenderers != null) return; // 第二次进自由视角不叠
            if (_camT == null) return;
            bool want;
            try { want = Plugin.HideCameraModels.Value; } catch { want = true; }
            if (!want) return;
            try
            {
                var all = new List<Renderer>();
                CollectRenderers(_camT, all);
                if (all.Count == 0) return;

                var picked = new List<Renderer>();
                var origStates = new List<bool>();
                int skippedBig = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    Renderer r = all[i];
                    if (r == null) continue;
                    if (IsBigOrScenic(r)) { skippedBig++; continue; }
                    bool prev;
                    // A renderer whose enabled state cannot be read or written is left out, so the
                    // two lists stay the same length.
                    try { prev = r.enabled; } catch { continue; }
                    try { r.enabled = false; } catch { continue; }
                    picked.Add(r);
                    origStates.Add(prev);
                }
                if (picked.Count == 0)
                {
                    if (skippedBig > 0)
                        Plugin.LogSource.LogInfo("自由视角: 相机上的 " + skippedBig
                            + " 个模型看着像海面/雾/天空，没有动它们");
                    return;
                }
                _camChildRenderers = picked.ToArray();
                _camChildStates = origStates.ToArray();
                Plugin.LogSource.LogInfo("自由视角: 已收起相机上的 " + picked.Count
                    + " 个小模型（手臂/准星之类），跳过 " + skippedBig + " 个");
            }
            catch (Exception e)
            {
                Plugin.LogSource.LogWarning("收起相机上的模型失败（可忽略，以后不再尝试）: "
                    + e.GetType().Name);
                _camChildRenderers = null;
                _camChildStates = null;
                _hideBroken = true;
            }
        }

        // 先记本节点的 Renderer（泛型取不到时再用非泛型 GetComponent 取一次），再递归子节点；最多收 400 个左右
        static void CollectRenderers(Transform t, List<Renderer> into)
        {
            // Stops once more than 400 renderers are collected; the check runs at entry, so the
            // last node can push the count slightly past that.
            if (t == null || into.Count > 400) return;

            Renderer own = null;
            try { own = t.GetComponent<Renderer>(); } catch { }
            if (own == null)
            {
                try { own = t.GetComponent(typeof(Renderer)) as Renderer; } catch { }
            }
            if (own != null) into.Add(own);

            int childCount = 0;
            try { childCount = t.childCount; }
            catch { return; }

            for (int i = 0; i < childCount; i++)
            {
                Transform ch = null;
                try { ch = t.GetChild(i); }
                catch { }
                if (ch != null) CollectRenderers(ch, into);
            }
        }

        // 海面/雾/天空/超大挡板这类东西不能动：先按名字认，再按尺寸认（取不到尺寸就当不能动）
        static bool IsBigOrScenic(Renderer r)
        {
            // Case-insensitive substring test on the object name, then a size test: any bounds
            // axis over 4 units counts as big, and unreadable bounds count as untouchable.
            string nm = "";
            try { nm = r.gameObject.name; } catch { }
            if (!string.IsNullOrEmpty(nm))
            {
                string low = nm.ToLowerInvariant();
                if (low.Contains("ocean")
                    || low.Contains("water")
                    || low.Contains("sea")
                    || low.Contains("fog")
                    || low.Contains("sky")
                    || low.Contains("dome")
                    || low.Contains("horizon")
                    || low.Contains("backdrop")
                    || low.Contains("cloud"))
                    return true;
            }
            try
            {
                Vector3 sz = r.bounds.size;
                if (sz.x > 4f || sz.y > 4f || sz.z > 4f) return true;
            }
            catch { return true; }
            return false;
        }

        static void RestoreCameraAttached()
        {
            // Only renderers that were enabled before hiding are switched on; ones that were
            // already off stay off.
            if (_camChildRenderers == null) return;
            for (int i = 0; i < _camChildRenderers.Length; i++)
            {
                try
                {
                    Renderer r = _camChildRenderers[i];
                    if (r == null) continue;
                    // 只把原本开着的那些按回去
                    if (_camChildStates != null && i < _camChildStates.Length
                        && _camChildStates[i])
                        r.enabled = true;
                }
                catch { }
            }
            // Clearing the arrays lets the next free-camera entry hide again.
            _camChildRenderers = null;
            _camChildStates = null;
        }

        // ===== 还原守卫（在限定帧数内把 fov 顶回还原值）=====

        static void HoldRestoredFov()
        {
            // Counts down once per Tick and rewrites the fov only when it is more than 0.5 degrees
            // off; a missing camera or a throw ends the guard.
            if (_restoreFrames <= 0) return;
            _restoreFrames--;
            Camera c = _restoreCam;
            if (c == null) { _restoreFrames = 0; return; }
            try
            {
                if (Mathf.Abs(c.fieldOfView - _restoreFov) > 0.5f)
                    c.fieldOfView = _restoreFov;
            }
            catch { _restoreFrames = 0; } // 相机没了就停，别一路抛着烧 CPU
            if (_restoreFrames <= 0) _restoreCam = null;
        }

        // ===== 写相机 =====

        // 自由视角：把位置、朝向和视野写到接管的相机上
        static void ApplyPose()
        {
            // Called from both UpdateFreeCam and BeforeRender, so the pose set in Tick is written
            // again right before drawing, after anything else has moved the camera that frame.
            if (_camT == null) return;
            try
            {
                _camT.SetPositionAndRotation(_freeCamPos, Quaternion.Euler(_pitch, _yaw, 0f));
                if (_cam != null) _cam.fieldOfView = _fov;
            }
            catch { }
        }

        // 渲染前回调：自由视角时写姿势，第一人称缩放时写视野
        public static void BeforeRender(Camera cam)
        {
            // During free camera, only the taken-over camera is touched; other cameras rendering
            // pass through.
            if (cam == null) return;

            if (_freeCamOn)
            {
                if (_cam == null || cam != _cam) return;
                ApplyPose();
                return;
            }

            // 第一人称缩放：写实际画面用的那台相机（不是 Camera.main）
            if (_fpZoomOn || _fpReturning)
            {
                // Writes the zoom to the remembered camera and also to the camera being rendered,
                // if that is a different one, keeping that camera's own fov from before the first
                // write.
                Camera c = _fpCam != null ? _fpCam : CameraHelper.GameCamera();
                ApplyFov(c);
                // 渲染回调传进来的那台不是同一台时也写一遍
                if (cam != c)
                {
                    if (!_fpOtherFovs.ContainsKey(cam))
                    {
                        try { _fpOtherFovs[cam] = cam.fieldOfView; } catch { }
                    }
                    ApplyFov(cam);
                }
            }
        }

        /// <summary>
        /// Ends what ApplyFov set: the zoomed camera builds its projection from its fov again, and
        /// every other camera written to gets its own fov and projection back.
        /// </summary>
        static void ResetZoomProjection()
        {
            try { if (_fpCam != null) _fpCam.ResetProjectionMatrix(); } catch { }
            foreach (KeyValuePair<Camera, float> other in _fpOtherFovs)
            {
                try
                {
                    other.Key.fieldOfView = other.Value;
                    other.Key.ResetProjectionMatrix();
                }
                catch { }
            }
            _fpOtherFovs.Clear();
        }

        static void ApplyFov(Camera c)
        {
            // Sets the fov, then builds an explicit perspective matrix from the same fov and the
            // camera's aspect and clip planes.
            if (c == null) return;
            try { c.fieldOfView = _fpZoomFov; } catch { }

            // 透视相机按新视野重算投影矩阵；宽高比取不到时按 16:9
            try
            {
                if (!c.orthographic)
                {
                    float asp = c.aspect;
                    if (asp < 0.01f) asp = 16f / 9f;
                    float n = c.nearClipPlane;
                    float f = c.farClipPlane;
                    // The matrix is built only when the planes are valid: near above 0.001 and far
                    // beyond near.
                    if (n > 0.001f && f > n)
                        c.projectionMatrix = Matrix4x4.Perspective(_fpZoomFov, asp, n, f);
                }
            }
            catch { }

            // 把 localRotation 写回自身，触发一次变换更新
            try
            {
                Transform ct = c.transform;
                ct.localRotation = ct.localRotation;
            }
            catch { }
        }

        // ================= 飞行 =================

        static void ToggleFly()
        {
            // EnterFly does nothing when the player cannot be resolved, so flight stays off.
            if (_flyOn) ExitFly();
            else EnterFly();
        }

        static void EnterFly()
        {
            // Flight needs a resolved player; the start position gives the fallback landing
            // height, and SyncBlock freezes the character.
            if (!PlayerResolver.Resolve()) return;
            try { _flyStartPos = PlayerResolver.Transform.position; } catch { }
            _flyOn = true;
            _resolveTimer = 1.5f;
            SyncBlock();
            Plugin.LogSource.LogInfo("飞行: 开");
        }

        static void SyncBlock()
        {
            // A freeze is wanted while either mode is on; when the state already matches, nothing
            // happens, so calling this every frame is cheap.
            bool want = _flyOn || _freeCamOn;
            if (want == _movementBlocked) return;
            if (want) ApplyMovementBlock();
            else ReleaseMovementBlock();
        }

        static void ApplyMovementBlock()
        {
            // With the option off nothing is frozen and _movementBlocked stays false, so SyncBlock
            // tries again each frame and picks up a later change to the option.
            if (!Plugin.BlockGameMovement.Value) return;
            if (_movementBlocked) return;

            CharacterController cc = PlayerResolver.Controller;
            // Stored even when null, so release works only on what this call saw.
            _blockedCC = cc;
            if (cc != null)
            {
                try { _ccWasEnabled = cc.enabled; cc.enabled = false; }
                catch { }
            }

            Rigidbody rb = PlayerResolver.Body;
            _blockedRB = rb;
            if (rb != null)
            {
                try
                {
                    // Original values are read first; interpolation is saved in its own try so a
                    // failure there does not stop the rest.
                    _rbWasKinematic = rb.isKinematic;
                    _rbUseGravity = rb.useGravity;
                    try { _rbInterpolation = rb.interpolation; _rbInterpolationSaved = true; }
                    catch { }
                    // 冻结期间关掉插值、改成运动学刚体、关重力
                    rb.interpolation = RigidbodyInterpolation.None;
                    rb.isKinematic = true;
                    rb.useGravity = false;
                }
                catch { }
            }
            _movementBlocked = true;
        }

        // 把冻住前的运动权限按原样还回去
        static void ReleaseMovementBlock()
        {
            // Clears the flag first so a repeated call, or a throw below, cannot release twice.
            if (!_movementBlocked) return;
            _movementBlocked = false;

            CharacterController cc = _blockedCC;
            _blockedCC = null;
            if (cc != null)
            {
                try { cc.enabled = _ccWasEnabled; }
                catch { }
            }

            Rigidbody rb = _blockedRB;
            _blockedRB = null;
            if (rb != null)
            {
                try
                {
                    // Kinematic and gravity are restored first, then interpolation, and finally
                    // velocity is zeroed only when the body is dynamic again.
                    rb.isKinematic = _rbWasKinematic;
                    rb.useGravity = _rbUseGravity;
                    // 插值在 isKinematic 之后还原
                    if (_rbInterpolationSaved)
                    {
                        try { rb.interpolation = _rbInterpolation; }
                        catch { }
                        _rbInterpolationSaved = false;
                    }
                    // 恢复成动态刚体时把速度清零，别带着残留速度飞出去
                    if (!_rbWasKinematic)
                        ZeroVelocityOn(rb);
                }
                catch { }
            }
        }

        static void ExitFly()
        {
            // Landing runs before SyncBlock releases the freeze, while the rigidbody is still
            // kinematic, so the teleport is not fought by physics.
            _flyOn = false;
            // 落地保护必须排在运动还原之前（它要用射线和刚体速度）
            try { TryLandingSafety(); }
            catch (Exception e) { Plugin.LogSource.LogWarning("落地保护跳过: " + e.GetType().Name); }

            // 自由视角还开着时先别把鼠标还回去
            if (!_freeCamOn) RestoreCursor();
            // The cursor is given back only when free camera is off too; a release failure is
            // logged and does not stop the exit.
            try { SyncBlock(); }
            catch (Exception e) { Plugin.LogSource.LogWarning("恢复角色运动失败: " + e.Message); }
            Plugin.LogSource.LogInfo("飞行: 关");
        }

        // 落地保护（配置开关）：
        // ① 瞬移到射线测得的地面正上方再还原运动（射线打不到就退回起飞高度）；
        // ② 落地瞬间把刚体速度归零。
        static void TryLandingSafety()
        {
            // Example: at y 120 with ground found at 20, the character goes to 20.15. At y 21 the
            // gap of 1 is under 1.5, so only the velocity is zeroed.
            if (!Plugin.LandingSafety.Value) return;
            Transform t = PlayerResolver.Transform;
            if (t == null) return;
            Vector3 pos = t.position;
            // Without a ray hit, the takeoff height is used as ground.
            float groundY = _flyStartPos.y;

            // After one exception from the ray, every later landing uses the takeoff height
            // without trying again.
            if (!_raycastBroken)
            {
                try
                {
                    float hitY;
                    if (TryGroundY(pos, out hitY)) groundY = hitY;
                }
                catch (Exception e)
                {
                    _raycastBroken = true; // 真的不可用就只试一次
                    Plugin.LogSource.LogWarning("射线不可用，改用起飞高度落地: " + e.GetType().Name);
                }
            }

            // 本来就在地上（贴地滑翔/钻进地里），别顶起来
            if (pos.y - groundY < 1.5f)
            {
                ZeroVelocityOn(PlayerResolver.Body);
                return;
            }

            // Sets the character 0.15 units above the ground it found, keeping x and z.
            t.position = new Vector3(pos.x, groundY + 0.15f, pos.z);
            ZeroVelocityOn(PlayerResolver.Body);
            Plugin.LogSource.LogInfo("已平稳落地（" + pos.y.ToString("F1") + " → " + groundY.ToString("F1") + "）");
        }

        // 从当前位置往下打射线找地面（忽略角色自己所在的层）；打不到返回 false（上层退回起飞高度）
        static bool TryGroundY(Vector3 pos, out float groundY)
        {
            // groundY is the starting position's height whenever nothing is hit.
            groundY = pos.y;
            // -1 sets every bit, so every layer is tested. If the player is on layer 8, the mask
            // becomes every layer except 8, so the ray ignores the character's own colliders.
            int mask = -1;
            try
            {
                Transform pt = PlayerResolver.Transform;
                if (pt != null) mask = ~(1 << pt.gameObject.layer);
            }
            catch { }
            RaycastHit hit;
            // Starting 3 units up means a surface up to 3 units above the character's feet is
            // still found. The ray reaches 900 units and ignores triggers.
            if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out hit, 900f,
                    mask, QueryTriggerInteraction.Ignore))
            {
                groundY = hit.point.y;
                return true;
            }
            return false;
        }

        // 速度归零顺手把 Unity 6 侧的 linearVelocity 也试一遍（哪条报错就跳过，不影响另一条）
        static void ZeroVelocityOn(Rigidbody rb)
        {
            // Sets velocity and, when the property exists, linearVelocity through reflection; each
            // is tried separately so one failing does not skip the other.
            if (rb == null) return;
            try { rb.velocity = Vector3.zero; }
            catch { }
            try
            {
                PropertyInfo pi = typeof(Rigidbody).GetProperty("linearVelocity");
                if (pi != null)
                    pi.SetValue(rb, Vector3.zero, null);
            }
            catch { }
        }

        // 自由视角期间把角色钉在开启时的位置
        static void PinPlayer()
        {
            // Tolerance of 0.05 units, so tiny drift is not rewritten every frame.
            Transform t = PlayerResolver.Transform;
            if (t == null) return;
            try
            {
                if (Vector3.Distance(t.position, _playerPosBeforeFreeCam) > 0.05f)
                {
                    t.position = _playerPosBeforeFreeCam;
                    ZeroVelocityOn(PlayerResolver.Body);
                }
            }
            catch { }
        }

        // 记下角色当前位置（只记位置）
        static void SavePlayerPose()
        {
            // The flag is cleared first, so a failed read leaves no stale position behind.
            _playerPoseSaved = false;
            Transform t = PlayerResolver.Transform;
            if (t == null) return;
            try
            {
                _playerPosBeforeFreeCam = t.position;
                _playerPoseSaved = true;
            }
            catch { }
        }

        static void RestorePlayerPose()
        {
            // The saved flag is cleared even when the option is off, so the position is never
            // reused on a later exit.
            if (!_playerPoseSaved) return;
            _playerPoseSaved = false;
            if (!Plugin.RestorePlayerAfterFreeCam.Value) return;

            Transform t = PlayerResolver.Transform;
            if (t == null) return;
            try
            {
                float d = Vector3.Distance(t.position, _playerPosBeforeFreeCam);
                // Moves smaller than 3 units are left as they are; only a larger move puts the
                // character back.
                if (d < 3f) return;
                t.position = _playerPosBeforeFreeCam;
                ZeroVelocityOn(PlayerResolver.Body);
                Plugin.LogSource.LogInfo("自由视角退出：角色被搬走了 " + d.ToString("F1") + " 米，已放回原位");
            }
            catch { }
        }

        // 保存鼠标原状（开启时，只存一次）
        static void SaveCursor()
        {
            // Saves only once; a second mode turning on does not overwrite the original cursor
            // state.
            if (_cursorSaved) return;
            try
            {
                _savedLock = Cursor.lockState;
                _savedVisible = Cursor.visible;
                _cursorSaved = true;
            }
            catch { }
        }

        // 还原鼠标原状（关闭时）
        static void RestoreCursor()
        {
            // Does nothing unless a state was saved, and clears the flag so the next entry saves
            // afresh.
            if (!_cursorSaved) return;
            try
            {
                Cursor.lockState = _savedLock;
                Cursor.visible = _savedVisible;
            }
            catch { }
            _cursorSaved = false;
        }

        // 每帧飞行（直接移动角色，相机跟着角色走）
        static void UpdateFly()
        {
            // With no valid player, flight waits for the countdown, retries every 2 seconds, and
            // ends flight if the player cannot be found.
            if (!PlayerResolver.Valid)
            {
                _resolveTimer -= Time.unscaledDeltaTime;
                if (_resolveTimer > 0f) return;
                _resolveTimer = 2f;
                // The lost character's block is given back first, as the reload path in Tick does,
                // so ApplyMovementBlock below freezes the new one.
                ReleaseMovementBlock();
                if (!PlayerResolver.Resolve())
                {
                    ExitFly();
                    return;
                }
                // 角色被重新找到后重新冻结
                ApplyMovementBlock();
            }

            // 自由视角开着就用它接管的相机，否则用游戏的相机
            Camera cam = _freeCamOn ? _cam : CameraHelper.GameCamera();
            // Flight directions come from the free camera while it is on, otherwise from the game
            // camera; with no camera, nothing moves.
            if (cam == null) return;

            float dt = Time.unscaledDeltaTime;
            Transform camT = cam.transform;
            Vector3 moveDir = Vector3.zero;
            // W and S follow the camera's forward, including its pitch, so looking down and
            // pressing W descends; Space and Ctrl move straight up or down in the world.
            if (InputCompat.GetKey(KeyCode.W)) moveDir += camT.forward;
            if (InputCompat.GetKey(KeyCode.S)) moveDir -= camT.forward;
            if (InputCompat.GetKey(KeyCode.D)) moveDir += camT.right;
            if (InputCompat.GetKey(KeyCode.A)) moveDir -= camT.right;
            if (InputCompat.GetKey(KeyCode.Space)) moveDir += Vector3.up;
            if (InputCompat.GetKey(KeyCode.LeftControl)) moveDir -= Vector3.up;
            // With no key held nothing is written, so the character is left alone.
            if (moveDir.sqrMagnitude < 0.0001f) return;

            float speed = Plugin.FlySpeed.Value;
            if (InputCompat.GetKey(KeyCode.LeftShift)) speed *= Plugin.BoostMultiplier.Value;
            // Example: FlySpeed 10, BoostMultiplier 3, dt 0.02 gives 0.6 units per frame with
            // Shift held.
            Vector3 delta = moveDir.normalized * speed * dt;

            try
            {
                // unscaledDeltaTime：游戏暂停（时间静止）也能照常飞。
                Transform pt = PlayerResolver.Transform;
                Vector3 nextPos = pt.position + delta;
                // The transform and rigidbody are given the same position and the velocity is
                // cleared, so the body does not pull the character back or carry it on.
                pt.position = nextPos;

                // 刚体也跟上同一个位置，并清掉速度
                Rigidbody rb = PlayerResolver.Body;
                if (rb != null)
                {
                    try { rb.position = nextPos; }
                    catch { }
                    try { rb.velocity = Vector3.zero; }
                    catch { }
                }
            }
            catch (Exception e)
            {
                // Any failure while moving the character ends flight.
                Plugin.LogSource.LogWarning("移动角色失败: " + e.Message);
                ExitFly();
            }
        }

        static float NormalizePitch(float x)
        {
            // Maps angles over 180 into the negative range and then clamps: 300 becomes -60, 10
            // stays 10, 100 becomes 89.
            if (x > 180f) x -= 360f;
            return Mathf.Clamp(x, -PitchLimit, PitchLimit);
        }
    }
}
