/*
 * Stand-in for the game engine's UnityEngine API, which only ships inside the game. It holds just
 * the members the plugin, the example and the tests call: objects and components kept in one
 * scene list, transforms with parents, cameras, renderers, box colliders with a ray test, the
 * character controller and rigidbody as plain state (no physics engine, no renderer), the engine's
 * vector and rotation maths, time, cursor and legacy Input. Stubs.Engine runs the frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;

namespace UnityEngine
{
    /// <summary>Key codes, with the engine's numbers so that numeric names parse as they do there.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        /// <summary>Unit vector in the same direction; a vector too short to scale gives zero.</summary>
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    /// <summary>
    /// Unit quaternion. Euler angles follow the engine: degrees, applied Z, then X, then Y, in a
    /// left-handed frame where positive X tips the forward axis down.
    /// </summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static Quaternion AngleAxis(float deg, Vector3 axis)
        {
            float h = deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>Each angle in 0..360, read back from the rotation matrix of Y * X * Z.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
                float ex = MathF.Asin(Math.Clamp(-f.y, -1f, 1f));
                float ey = MathF.Atan2(f.x, f.z);
                float ez = MathF.Atan2(r.y, u.y);
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }

        static float Wrap(float deg) => ((deg % 360f) + 360f) % 360f;

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        /// <summary>Perspective projection for a vertical field of view in degrees.</summary>
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / MathF.Tan(fov * Mathf.Deg2Rad * 0.5f);
            return new Matrix4x4
            {
                m00 = f / aspect, m11 = f, m22 = (zFar + zNear) / (zNear - zFar),
                m23 = 2f * zFar * zNear / (zNear - zFar), m32 = -1f
            };
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Exp(float f) => MathF.Exp(f);
        /// <summary>Equal within a millionth of the larger magnitude (or of 1 near zero).</summary>
        public static bool Approximately(float a, float b) =>
            MathF.Abs(a - b) <= 1e-6f * MathF.Max(1f, MathF.Max(MathF.Abs(a), MathF.Abs(b)));
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// Legacy input: reads the device state that Stubs.Engine sets. Throws
    /// InvalidOperationException once legacy input is switched off, as the engine does.
    /// </summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Legacy() && Engine.Held(key);
        public static bool GetKeyDown(KeyCode key) => Legacy() && Engine.Held(key) && !Engine.HeldLastFrame(key);

        /// <summary>"Mouse X" and "Mouse Y" give the frame's mouse movement in pixels x 0.1.</summary>
        public static float GetAxis(string axisName)
        {
            Legacy();
            if (axisName == "Mouse X") return Engine.MousePixels.x * 0.1f;
            if (axisName == "Mouse Y") return Engine.MousePixels.y * 0.1f;
            throw new ArgumentException("Input Axis " + axisName + " is not set up.");
        }

        /// <summary>Wheel movement this frame in notches, on y.</summary>
        public static Vector2 mouseScrollDelta => Legacy() ? new Vector2(0f, Engine.ScrollNotches) : default;

        static bool Legacy()
        {
            if (!Engine.LegacyInputEnabled)
                throw new InvalidOperationException("Legacy Input is switched off; use the Input System package.");
            return true;
        }
    }

    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>Destroys at once: a GameObject with its components and children, or one component.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (Component c in go.components) c.destroyed = true;
                GameObject.all.Remove(go);
            }
            else if (obj is Component comp) comp.gameObject.components.Remove(comp);
            obj.destroyed = true;
        }
    }

    namespace SceneManagement
    {
        public struct Scene
        {
            internal bool loaded;
            public bool IsValid() => loaded;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject: the one scene.</summary>
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }
        public SceneManagement.Scene scene => new SceneManagement.Scene { loaded = !destroyed };

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Components made for the IL2CPP side take the object pointer in their constructor.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)(type.GetConstructor(new[] { typeof(IntPtr) }) is { } ptrCtor
                ? ptrCtor.Invoke(new object[] { IntPtr.Zero })
                : Activator.CreateInstance(type, true));
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>Live components of a type on every GameObject, in creation order.</summary>
        internal static List<T> Every<T>() where T : Component =>
            all.SelectMany(g => g.components).OfType<T>().ToList();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    /// <summary>Position and rotation relative to a parent; world values compose up the chain (no scale).</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>With worldPositionStays the world pose is kept, else the local one.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }
    }

    public class RenderTexture : Object
    {
        public RenderTexture(int width, int height, int depth) { }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called by the engine for each enabled camera just before it draws.</summary>
        public static CameraCallback onPreRender;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main =>
            GameObject.Every<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;
        public bool usePhysicalProperties { get; set; }
        public bool orthographic { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        Matrix4x4? _projection;
        /// <summary>Built from the fov, aspect and clip planes until a script sets one; ResetProjectionMatrix goes back.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }
        public void ResetProjectionMatrix() => _projection = null;
        public RenderTexture targetTexture { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>World-space box around what it draws.</summary>
        public Bounds bounds { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    /// <summary>An axis-aligned box around the transform's position (rotation ignored).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public class CharacterController : Collider
    {
        /// <summary>Moves the transform by motion while enabled (no collisions in the stand-in).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Move(Vector3 motion)
        {
            if (enabled) transform.position += motion;
        }
    }

    /// <summary>Body state only: no forces are simulated; position is the transform's.</summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        /// <summary>Nearest hit of the ray on an enabled BoxCollider whose layer is in layerMask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (BoxCollider box in GameObject.Every<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 c = box.transform.position + box.center, h = box.size * 0.5f;
                if (Slab(origin.x, d.x, c.x - h.x, c.x + h.x, out float n1, out float f1)
                    && Slab(origin.y, d.y, c.y - h.y, c.y + h.y, out float n2, out float f2)
                    && Slab(origin.z, d.z, c.z - h.z, c.z + h.z, out float n3, out float f3))
                {
                    float near = MathF.Max(0f, MathF.Max(n1, MathF.Max(n2, n3)));
                    if (near <= MathF.Min(f1, MathF.Min(f2, f3)) && near <= best)
                    {
                        best = near;
                        found = true;
                        hitInfo = new RaycastHit { point = origin + d * near };
                    }
                }
            }
            return found;
        }

        /// <summary>Ray parameters where one axis enters and leaves the slab lo..hi.</summary>
        static bool Slab(float o, float d, float lo, float hi, out float near, out float far)
        {
            if (MathF.Abs(d) < 1e-8f)
            {
                near = float.NegativeInfinity;
                far = float.PositiveInfinity;
                return o >= lo && o <= hi;
            }
            float a = (lo - o) / d, b = (hi - o) / d;
            near = MathF.Min(a, b);
            far = MathF.Max(a, b);
            return true;
        }
    }
}
