/*
 * Acts as the BepInEx entry point. Load binds every setting to the config file, then initialises
 * the runtime and installs the per-frame driver, logging whether the driver hooked in. Each
 * ConfigEntry is a static field, so other classes read the current value directly. Key settings
 * are stored as strings limited to KeyNames and are turned into KeyCode values through ParseKey.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace BigWalkFlyCam
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its config file after it, so
        /// changing it starts a fresh config file with default values.
        /// </summary>
        public const string PluginGuid = "jallerex.bigwalk.flycam";
        public const string PluginName = "Big Walk FreeCam & Fly";
        public const string PluginVersion = "2.1.8";

        /// <summary>
        /// Null until Load assigns it, which is why callers log through ?. instead of a direct
        /// call.
        /// </summary>
        internal static ManualLogSource LogSource;

        // --- config ---
        internal static ConfigEntry<string> KeyFreeCamName;
        internal static ConfigEntry<string> KeyFlyName;
        internal static ConfigEntry<string> KeyReloadName;
        internal static ConfigEntry<string> KeyZoomName;
        internal static ConfigEntry<float> FreeCamSpeed;
        internal static ConfigEntry<float> MouseSensitivity;
        internal static ConfigEntry<bool> ZoomEnabled;
        internal static ConfigEntry<float> ZoomMagnification;
        internal static ConfigEntry<float> ZoomStep;
        internal static ConfigEntry<float> ZoomMinFov;
        internal static ConfigEntry<float> ZoomMaxFov;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> BoostMultiplier;
        internal static ConfigEntry<bool> BlockGameMovement;
        internal static ConfigEntry<bool> LandingSafety;
        internal static ConfigEntry<bool> RestorePlayerAfterFreeCam;
        internal static ConfigEntry<bool> FreezePlayerInFreeCam;
        internal static ConfigEntry<bool> HideCameraModels;

        /// <summary>
        /// Every entry must be a KeyCode member name for ParseKey to succeed. "None" parses to
        /// KeyCode.None.
        /// </summary>
        private static readonly string[] KeyNames =
        {
            "F","G","H","J","K","L","V","B","N","M","R","T","Y","U","I","O","P","C","X","Z","Q","E",
            "Space","LeftShift","RightShift","LeftControl","RightControl","LeftAlt","RightAlt",
            "Tab","CapsLock","Return","Backspace","Insert","Delete","Home","End","PageUp","PageDown",
            "UpArrow","DownArrow","LeftArrow","RightArrow",
            "F1","F2","F3","F4","F5","F6","F7","F8","F9","F10","F11","F12",
            "Mouse0","Mouse1","Mouse2","Mouse3","Mouse4",
            "Keypad0","Keypad1","Keypad2","Keypad3","Keypad4","Keypad5","Keypad6","Keypad7","Keypad8","Keypad9",
            "None"
        };

        /// <summary>
        /// All Config.Bind calls run before FlyCamRuntime.Init and FrameDriver.Install, so those
        /// calls, and anything they start, find every entry already bound.
        /// </summary>
        public override void Load()
        {
            LogSource = Log;

            // Config.Bind returns the value already saved in the file if there is one, otherwise
            // it writes the default. AcceptableValueList limits the accepted strings to KeyNames.
            KeyFreeCamName = Config.Bind(
                "Keys", "FreeCamToggle", "F",
                new ConfigDescription(
                    "开关自由视角。只影响自己看到的画面，任何玩家都能用，不需要房主。",
                    new AcceptableValueList<string>(KeyNames)));
            KeyFlyName = Config.Bind(
                "Keys", "FlyToggle", "V",
                new ConfigDescription(
                    "开关飞行。驱动自己的角色，其他玩家能看见。",
                    new AcceptableValueList<string>(KeyNames)));
            KeyReloadName = Config.Bind(
                "Keys", "ReloadPlayerTarget", "R",
                new ConfigDescription(
                    "重新搜索本地角色。进新关卡、复活后如果飞行失灵，按一下。",
                    new AcceptableValueList<string>(KeyNames)));
            KeyZoomName = Config.Bind(
                "Keys", "ZoomToggle", "C",
                new ConfigDescription(
                    "自由视角里的缩放键。按住时用滚轮缩放视野，松开自动回到默认视野。滚轮不按键也能缩放。",
                    new AcceptableValueList<string>(KeyNames)));

            // AcceptableValueRange makes BepInEx clamp values read from the file, so a Speed of
            // 100 becomes 60.
            FreeCamSpeed = Config.Bind(
                "FreeCam", "Speed", 12f,
                new ConfigDescription(
                    "自由视角基础速度（米/秒），按住 Shift 为三倍。",
                    new AcceptableValueRange<float>(1f, 60f)));
            MouseSensitivity = Config.Bind(
                "FreeCam", "MouseSensitivity", 3f,
                new ConfigDescription(
                    "自由视角鼠标灵敏度。",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // Entries bound with a plain description string carry no acceptable-value constraint.
            ZoomEnabled = Config.Bind(
                "FreeCam", "ZoomEnabled", true,
                "自由视角里的滚轮缩放总开关。如果缩放之后画面出现鱼眼、模糊、发暗，把这项设成 false 再试。");
            ZoomMagnification = Config.Bind(
                "FreeCam", "ZoomMagnification", 8f,
                new ConfigDescription(
                    "第一人称按住缩放键时默认放大多少倍（8 表示视角范围缩到原来的 1/8）。滚轮在这个基础上继续调整。",
                    new AcceptableValueRange<float>(1.5f, 20f)));
            ZoomStep = Config.Bind(
                "FreeCam", "ZoomStep", 1.5f,
                new ConfigDescription(
                    "滚轮一格改变多少视野角度。数值越小，缩放越细腻（默认 1.5 度一格）。",
                    new AcceptableValueRange<float>(0.2f, 20f)));
            ZoomMinFov = Config.Bind(
                "FreeCam", "ZoomMinFov", 5f,
                new ConfigDescription(
                    "缩放时最小的视野（最望远）。",
                    new AcceptableValueRange<float>(1.5f, 60f)));
            ZoomMaxFov = Config.Bind(
                "FreeCam", "ZoomMaxFov", 90f,
                new ConfigDescription(
                    "缩放时最大的视野（最广角）。",
                    new AcceptableValueRange<float>(40f, 120f)));

            // Section and key together identify an entry in the file, which is why FreeCam and Fly
            // can both use a key named Speed. Renaming either part abandons the saved value and
            // restores the default.
            FlySpeed = Config.Bind(
                "Fly", "Speed", 10f,
                new ConfigDescription(
                    "飞行基础速度（米/秒）。",
                    new AcceptableValueRange<float>(1f, 80f)));
            BoostMultiplier = Config.Bind(
                "Fly", "BoostMultiplier", 3f,
                new ConfigDescription(
                    "按住 Shift 时的加速倍数。",
                    new AcceptableValueRange<float>(1f, 10f)));
            BlockGameMovement = Config.Bind(
                "Fly", "BlockGameMovement", true,
                "飞行时禁用角色自身的 CharacterController 和重力，避免被游戏移动逻辑拉回地面。如果非房主飞行时角色被拉扯，把这项关掉再试。");
            LandingSafety = Config.Bind(
                "Fly", "LandingSafety", true,
                "关掉飞行时如果人在半空，自动把人放到脚下的地面上，避免从天上坠落触发游戏的晕倒。");
            // Declared after the Fly entries but placed in the FreeCam section. The section
            // argument, not declaration order, decides where it appears in the file.
            RestorePlayerAfterFreeCam = Config.Bind(
                "FreeCam", "RestorePlayer", true,
                "退出自由视角时把角色放回进视角前的位置（关掉的话，飞到哪里退出就原地瞬移过去）。");
            FreezePlayerInFreeCam = Config.Bind(
                "FreeCam", "FreezePlayer", true,
                "自由视角期间把角色钉在原地，WASD 只飞镜头、不动角色。关掉则镜头和角色一起走。");
            HideCameraModels = Config.Bind(
                "FreeCam", "HideCameraModels", true,
                "自由视角时收起挂在相机上的第一人称手臂、准星等小模型，避免它们贴在镜头前。如果自由视角里画面变灰或者有东西消失，把这项关掉再试。");

            FlyCamRuntime.Init();
            // The boolean result only selects which message is logged; Load finishes the same way
            // either way.
            bool ok = FrameDriver.Install();
            if (ok) LogSource.LogInfo("每帧驱动已挂上，插件可用。");
            else LogSource.LogError("每帧驱动一个都没挂上，插件不会生效（详见上方日志）。");

            // The key letters in this message are fixed text and do not follow the configured key
            // settings.
            LogSource.LogInfo(
                $"{PluginName} v{PluginVersion} loaded. " +
                "F = 自由视角，V = 飞行，C = 按住缩放，R = 重新绑定角色。");
        }

        /// <summary>
        /// Parsing ignores case, so "leftshift" gives KeyCode.LeftShift. A null or empty value
        /// fails TryParse and returns fallback. IsDefined rejects numeric strings such as "999",
        /// which Enum.TryParse would accept as an undefined value, so they also return fallback.
        /// </summary>
        internal static KeyCode ParseKey(ConfigEntry<string> entry, KeyCode fallback)
        {
            if (Enum.TryParse(entry.Value, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k))
                return k;
            return fallback;
        }

    }
}
