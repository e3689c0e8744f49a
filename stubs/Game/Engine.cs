// Stand-in for the Unity engine: objects and components with their lifecycle on a simulated clock,
// prefabs, the math types, flat-ground physics, Addressables over the game's asset table, and the
// networking and event types that the plug-ins touch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).persistent = true;
        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Instantiate(original, position, rotation);
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.live.ToArray().SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool isPrefab;
        internal bool persistent;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            isPrefab = prefab;
            transform = AddComponent<Transform>();
            if (!prefab) Engine.live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (!isPrefab) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        /// <summary>
        /// Looks only at this object's own components and ignores includeInactive, since the stub
        /// has no child hierarchy; Unity's GetComponentInChildren also searches the children.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Clearing enabled here only stops FixedUpdate from being sent; this stub has no OnEnable
        /// or OnDisable message as Unity does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            if (c.Step()) Engine.coroutines.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        private float resumeAt;
        private int yieldedFrame;

        internal bool Ready => Engine.frame > yieldedFrame && Time.time + 1e-4f >= resumeAt;

        /// <summary>Runs the routine to its next yield; false once it has ended or its owner is gone.</summary>
        internal bool Step()
        {
            if (!owner || !routine.MoveNext()) return false;
            yieldedFrame = Engine.frame;
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
            return true;
        }
    }

    public static class Time
    {
        /// <summary>
        /// One frame is one fixed step of 0.1 s, so deltaTime never varies and time is frame times
        /// 0.1, for example frame 30 gives 3.0 s; in Unity the default fixed step is 0.02 s and
        /// deltaTime is the frame's real length.
        /// </summary>
        public const float fixedDeltaTime = 0.1f;
        public static float deltaTime => fixedDeltaTime;
        public static float time => (float)(Engine.frame * (double)fixedDeltaTime);
    }

    /// <summary>The frame loop: Start, then coroutines, then FixedUpdate, one fixed step a frame.</summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> unstarted = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static int frame;

        internal static void Send(Component c, string message)
        {
            var t = c.GetType();
            if (!messages.TryGetValue((t, message), out var m))
            {
                for (var s = t; m == null && s != null && s != typeof(MonoBehaviour); s = s.BaseType)
                    m = s.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Send(mb, "Awake");
            unstarted.Add(mb);
        }

        /// <summary>
        /// Only Awake, Start, FixedUpdate and OnDestroy are ever sent in this stub; Unity's Update
        /// and LateUpdate never run.
        /// </summary>
        internal static void Step()
        {
            frame++;
            var starting = unstarted.ToArray();
            unstarted.Clear();
            foreach (var mb in starting)
            {
                if (!mb) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            foreach (var c in coroutines.ToArray())
                if (c.Ready && !c.Step()) coroutines.Remove(c);
            coroutines.RemoveAll(c => !c.owner);
            foreach (var go in live.ToArray())
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToArray())
                    if (mb && mb.started && mb.enabled) Send(mb, "FixedUpdate");
        }

        /// <summary>
        /// Destruction happens at once, so the object tests as null right after the call, whereas
        /// Unity delays it to the end of the frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                live.Remove(go);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.destroyed = true;
                return;
            }
            obj.destroyed = true;
            if (obj is Component comp)
            {
                comp.gameObject.components.Remove(comp);
                if (comp is MonoBehaviour mb) Send(mb, "OnDestroy");
            }
        }

        /// <summary>
        /// A live copy of a prefab (or of a live object): every component with the template's field
        /// values, references into the template pointed at the copy, events and collections fresh.
        /// </summary>
        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Throws for anything that is neither a GameObject nor a Component, such as a
            // ScriptableObject, which Unity's Instantiate can clone.
            var src = original as GameObject ?? (original as Component)?.gameObject ?? throw new NotSupportedException("Instantiate " + original);
            var copy = new GameObject(src.name + "(Clone)");
            var map = new Dictionary<Object, Object> { [src] = copy, [src.transform] = copy.transform };
            foreach (var c in src.components.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.gameObject = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (var pair in map.Where(p => p.Key is Component).ToArray())
            {
                for (var t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(pair.Key);
                        // Unity copies only serialized fields, and it does copy serialized lists
                        // and UnityEvent listeners set up in the editor; here every field is
                        // copied, private ones included, except events and non-array collections.
                        if (v is Events.UnityEventBase || (v is ICollection && !(v is Array))) continue;
                        if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                        f.SetValue(pair.Value, v);
                    }
            }
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var c in copy.components.ToArray()) Awaken(c);
            return (T)(original is GameObject ? copy : map[original]);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var half = angle * Math.PI / 360.0;
            var a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }

        /// <summary>Yaw about y, then pitch about x, then roll about z, in degrees.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            return Euler((float)(-Math.Asin(f.y) * 180 / Math.PI), (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI), 0);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Abs(float f) => Math.Abs(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0, so every run draws the same sequence, whereas Unity seeds its generator
        /// differently at each start.
        /// </summary>
        private static readonly System.Random rng = new System.Random(0);
        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        /// <summary>The stand-in world has one layer, World, as bit 0.</summary>
        public static int GetMask(params string[] layerNames) => layerNames.Contains("World") ? 1 : 0;
    }

    /// <summary>The stand-in world is flat ground at the scene's height on the World layer.</summary>
    public static class Physics
    {
        public static float groundHeight;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var d = direction.normalized;
            // There are no colliders: only the World bit of the mask and a downward ray are
            // checked, and queryTriggerInteraction is ignored.
            if ((layerMask & 1) == 0 || d.y >= 0f || origin.y < groundHeight) return false;
            var distance = (origin.y - groundHeight) / -d.y;
            if (distance > maxDistance) return false;
            hitInfo.point = origin + d * distance;
            hitInfo.point.y = groundHeight;
            hitInfo.distance = distance;
            return true;
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>The stand-in is always the host.</summary>
    public static class NetworkServer
    {
        public static bool active => true;
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A load that has already completed: Completed fires as soon as it is subscribed.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; }
        internal AsyncOperationHandle(TObject result) { Result = result; }
        public TObject WaitForCompletion() => Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        /// <summary>Looks the key up in the game's asset table; the result is null for an unknown path.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>(RoR2.GameContent.Assets.TryGetValue(key as string ?? "", out var asset) && asset is TObject t ? t : default);
    }
}
