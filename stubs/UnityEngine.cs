/*
 * Stands in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Video), which no
 * registry serves. It holds only what the plug-in, the example and the tests call: objects and
 * components with Unity's messages (Awake, Start, Update, LateUpdate, OnDestroy) found by name, a
 * frame loop that the example and tests drive, transforms and Unity's left-handed maths, plain
 * animator and audio state, a NavMeshAgent that walks straight over a flat floor, and an
 * AssetBundle read from the text file that src/rickassets holds. Nothing is rendered or heard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    #region Objects

    public class Object
    {
        /// <summary>
        /// Set by Destroy; as in Unity, a destroyed object then compares equal to null.
        /// </summary>
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroys at once rather than at the end of the frame: OnDestroy runs on every behaviour
        /// of the object and its children, and they leave the loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    EngineLoop.Send(component, "OnDestroy");
                    component.destroyed = true;
                }
                EngineLoop.objects.Remove(gameObject);
            }
            // A component passed here only gets its flag set. No OnDestroy runs, and it stays in
            // its object's list, where GetComponent still returns it (comparing equal to null).
            // Unity calls a destroyed MonoBehaviour's OnDestroy and removes the component from its
            // object.
            if (!ReferenceEquals(obj, null))
            {
                obj.destroyed = true;
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get; }

        /// <summary>
        /// Inactive objects (the bundle's prefabs until they are spawned) get no Start, Update or
        /// LateUpdate.
        /// </summary>
        public bool activeSelf { get; private set; } = true;

        internal bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes. No OnEnable or OnDisable is sent, unlike Unity.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Runs the new component's Awake at once.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even on an inactive object. Unity waits until the object is first
            // active.
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine up to its first yield now; each `yield return null` resumes it on the
        /// next frame, after Update.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever value the routine yields, it resumes on the next frame. Unity gives a
            // yielded wait instruction or nested routine its own timing, which is not reproduced
            // here.
            if (routine.MoveNext())
            {
                EngineLoop.coroutines.Add((this, routine, EngineLoop.frameCount));
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    /// <summary>
    /// The engine's player loop, which Unity runs by itself and the example and tests run here one
    /// frame at a time.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame)> coroutines = new List<(MonoBehaviour, IEnumerator, int)>();
        internal static int frameCount;

        /// <summary>
        /// Start (once), Update, coroutines started in an earlier frame, then LateUpdate, for every
        /// enabled behaviour on an active object.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                Send(behaviour, "Update");
            }
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.frame == frameCount)
                {
                    continue;
                }
                // Only a destroyed owner ends a routine here. Unity also stops an object's
                // coroutines when that object is deactivated.
                if (coroutine.owner == null || !coroutine.routine.MoveNext())
                {
                    coroutines.Remove(coroutine);
                }
            }
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                Send(behaviour, "LateUpdate");
            }
        }

        /// <summary>
        /// Empties the scene without running any message, as a new round loads.
        /// </summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
        }

        // Checked one by one, so a behaviour destroyed earlier in the same pass is skipped
        private static IEnumerable<Behaviour> LiveBehaviours()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    if (component is Behaviour behaviour && behaviour.enabled && !behaviour.destroyed && gameObject.activeInHierarchy)
                    {
                        yield return behaviour;
                    }
                }
            }
        }

        /// <summary>
        /// Calls a message method by name, whatever its visibility, as Unity does.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    // With DoNotWrapExceptions, an exception from a message leaves RunFrame at
                    // once and skips the rest of the frame. Unity logs it and goes on with the
                    // next behaviour.
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    #endregion

    #region Transform and maths

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Keeps the local values, so the child moves with its new parent.
        /// </summary>
        public Transform parent
        {
            get { return parentTransform; }
            // Unity's parent setter keeps the world position instead, adjusting the local values
            // to the new parent.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        private Vector3 lossyScale
        {
            get { return parent == null ? localScale : Multiply(parent.lossyScale, localScale); }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + parent.rotation * Multiply(parent.lossyScale, localPosition); }
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                Vector3 scale = parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
        }

        private static Vector3 Multiply(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 forward
        {
            get { return new Vector3(0f, 0f, 1f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        internal float magnitude
        {
            get { return (float)Math.Sqrt(sqrMagnitude); }
        }

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this * (1f / length) : new Vector3();
            }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        /// <summary>
        /// Degrees between two directions; 90 when either is zero.
        /// </summary>
        internal static float Angle(Vector3 from, Vector3 to)
        {
            // Unity's Vector3.Angle gives 0 for a zero vector, where this gives 90. So here a
            // point exactly at a transform's position falls outside a 45-degree view cone.
            float cosine = Math.Max(-1f, Math.Min(1f, Dot(from.normalized, to.normalized)));
            return (float)(Math.Acos(cosine) * 180.0 / Math.PI);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator *(float d, Vector3 a)
        {
            return a * d;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
        }
    }

    /// <summary>
    /// Unit quaternions with Unity's conventions: +Z forward, +Y up, a positive angle about Y turns
    /// forward toward +X, and Euler angles apply Z, then X, then Y.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0, y) * Axis(1, x) * Axis(2, z);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude == 0f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f)
            {
                // Up parallel to forward: any right-angle side will do
                r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : new Vector3(1f, 0f, 0f), f).normalized;
            }
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float cosine = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (cosine < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                cosine = -cosine;
            }
            float wa = 1f - t;
            float wb = t;
            if (cosine < 0.9995f)
            {
                double angle = Math.Acos(cosine);
                double sine = Math.Sin(angle);
                wa = (float)(Math.Sin((1 - t) * angle) / sine);
                wb = (float)(Math.Sin(t * angle) / sine);
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        internal static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        /// <summary>
        /// Each angle in [0, 360), read back in the Z, X, Y order that Euler applies.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2f * (x * z + w * y);
                float m22 = 1f - 2f * (x * x + y * y);
                float m12 = 2f * (y * z - w * x);
                float m10 = 2f * (x * y + w * z);
                float m11 = 1f - 2f * (x * x + z * z);
                double pitch = Math.Asin(Math.Max(-1f, Math.Min(1f, -m12)));
                double yaw;
                double roll;
                if (Math.Abs(m12) < 0.9999f)
                {
                    yaw = Math.Atan2(m02, m22);
                    roll = Math.Atan2(m10, m11);
                }
                else
                {
                    // Looking straight up or down: the roll is folded into the yaw
                    yaw = Math.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                    roll = 0;
                }
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        // axis: 0 = Y, 1 = X, 2 = Z
        private static Quaternion Axis(int axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            float c = (float)Math.Cos(half);
            return axis == 0 ? new Quaternion(0f, s, 0f, c) : axis == 1 ? new Quaternion(s, 0f, 0f, c) : new Quaternion(0f, 0f, s, c);
        }

        private static float Degrees(double radians)
        {
            float degrees = (float)(radians * 180.0 / Math.PI) % 360f;
            return degrees < 0f ? degrees + 360f : degrees;
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        // The rotation whose columns are the right, up and forward axes
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float sz = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / sz, (f.y + u.z) / sz, 0.25f * sz, (r.y - u.x) / sz);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        internal static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
    }

    #endregion

    #region Components

    public class Collider : Component
    {
    }

    public class Camera : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    /// <summary>
    /// Clips are blank, so a sound that is played lasts until it is stopped.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip oneShot)
        {
            isPlaying |= oneShot != null;
        }
    }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    /// <summary>
    /// Only its parameters; every parameter is a bool.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController;
        /// <summary>
        /// This is kept only as a value, since nothing is animated here.
        /// </summary>
        public float speed = 1f;

        public AnimatorControllerParameter[] parameters
        {
            get { return runtimeAnimatorController != null ? runtimeAnimatorController.parameters : Array.Empty<AnimatorControllerParameter>(); }
        }

        public void SetBool(string name, bool value)
        {
            // Any name is stored, even one not among the controller's parameters, and GetBool then
            // returns it. Unity warns about a parameter the controller lacks and ignores it.
            bools[name] = value;
        }

        public bool GetBool(string name)
        {
            return bools.TryGetValue(name, out bool value) && value;
        }
    }

    #endregion

    #region Asset bundle

    /// <summary>
    /// Reads the text form of a bundle: one entry per line, "Type name [on owner][; field = value]...",
    /// where a value is a number, a word, or the name of another entry (lists take commas), and
    /// "on owner" adds the entry as a component to the GameObject of that name. As with Unity's
    /// serialized data, an unknown type (a missing script) or field is skipped and a missing
    /// reference stays null. Root GameObjects are prefabs: inactive until spawned.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            var lines = File.ReadAllLines(path)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(';').Select(part => part.Trim()).ToArray())
                .ToList();
            var created = new List<(object entry, string[] parts)>();
            // Owners first, then components, then the fields, so any entry can name any other
            foreach (bool components in new[] { false, true })
            {
                foreach (string[] parts in lines)
                {
                    string[] head = parts[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Type type = FindType(head[0]);
                    if (type == null || (head.Length > 3 && head[2] == "on") != components)
                    {
                        continue;
                    }
                    // GameObjects made here join the scene at once. Each component's Awake runs as
                    // it is added, before the assignments below fill its fields. A Unity bundle's
                    // prefab stays an asset, and its components wake only in an active instance,
                    // after their fields are deserialized.
                    object entry = components
                        ? (bundle.entries.TryGetValue(head[3], out object owner) && owner is GameObject gameObject ? gameObject.AddComponent(type) : null)
                        : type == typeof(GameObject) ? new GameObject(head[1]) : Activator.CreateInstance(type);
                    if (entry == null)
                    {
                        continue;
                    }
                    SetMember(entry, "name", head[1]);
                    bundle.entries[head[1]] = entry;
                    created.Add((entry, parts));
                }
            }
            foreach (var (entry, parts) in created)
            {
                foreach (string assignment in parts.Skip(1))
                {
                    int equals = assignment.IndexOf('=');
                    bundle.Assign(entry, assignment.Substring(0, equals).Trim(), assignment.Substring(equals + 1).Trim());
                }
            }
            foreach (GameObject prefab in bundle.entries.Values.OfType<GameObject>().Where(gameObject => gameObject.transform.parent == null))
            {
                prefab.SetActive(false);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return entries.TryGetValue(name, out object entry) ? entry as T : null;
        }

        private void Assign(object entry, string field, string text)
        {
            if (field == "parent" && entry is GameObject child)
            {
                child.transform.parent = entries.TryGetValue(text, out object parent) ? (parent as GameObject)?.transform : null;
                return;
            }
            Type type = MemberType(entry.GetType(), field);
            if (type != null)
            {
                SetMember(entry, field, Convert(type, text));
            }
        }

        private object Convert(Type type, string text)
        {
            if (type.IsArray)
            {
                string[] items = text.Split(',').Select(item => item.Trim()).ToArray();
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                {
                    array.SetValue(Convert(type.GetElementType(), items[i]), i);
                }
                return array;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type.IsPrimitive || type == typeof(string))
            {
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            return entries.TryGetValue(text, out object target) && type.IsInstanceOfType(target) ? target : null;
        }

        private static Type FindType(string fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(fullName))
                .FirstOrDefault(type => type != null);
        }

        private static Type MemberType(Type type, string member)
        {
            for (; type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(member, flags);
                if (field != null)
                {
                    return field.FieldType;
                }
                PropertyInfo property = type.GetProperty(member, flags);
                if (property != null && property.CanWrite)
                {
                    return property.PropertyType;
                }
            }
            return null;
        }

        private static void SetMember(object entry, string member, object value)
        {
            for (Type type = entry.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = type.GetField(member, flags);
                PropertyInfo property = type.GetProperty(member, flags);
                if (field != null)
                {
                    field.SetValue(entry, value);
                    return;
                }
                if (property != null && property.CanWrite)
                {
                    property.SetValue(entry, value);
                    return;
                }
            }
        }
    }

    #endregion
}

namespace UnityEngine.AI
{
    /// <summary>
    /// The whole floor is flat NavMesh: the agent walks straight toward its destination at its
    /// speed and turns to face where it goes.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// This starts at 0, so the agent stands still until speed is set. Unity's default agent
        /// speed is 3.5.
        /// </summary>
        public float speed;
        internal Vector3 destination;
        private bool hasDestination;

        public bool isOnNavMesh
        {
            // Every position counts as on the NavMesh, so only disabling the agent makes this
            // false. Unity needs the agent to be placed on a baked NavMesh.
            get { return enabled; }
        }

        public void Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasDestination = false;
        }

        public void SetDestination(Vector3 target)
        {
            destination = target;
            hasDestination = true;
        }

        private void Update()
        {
            Vector3 toDestination = destination - transform.position;
            toDestination.y = 0f;
            float distance = toDestination.magnitude;
            float step = speed * Time.deltaTime;
            if (!hasDestination || distance < 1e-4f || step <= 0f)
            {
                return;
            }
            // The agent turns instantly and moves at full speed right up to the point. Unity's
            // agent eases turning and speed with angularSpeed and acceleration, and halts at
            // stoppingDistance.
            transform.rotation = Quaternion.LookRotation(toDestination);
            transform.position += distance <= step ? toDestination : toDestination * (step / distance);
        }
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }
}
