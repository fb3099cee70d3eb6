// Stand-in for the Unity engine (UnityEngine, .SceneManagement, .Rendering): not the real engine, only what TrioMod, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host's handle on the engine: runs frames, loads scenes, starts a new world.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();
        internal static bool cloning;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Text of every label drawn during the last frame, in drawing order.</summary>
        public static readonly List<string> Labels = new List<string>();
        public static string SceneName { get; private set; } = "";
        public static IEnumerable<GameObject> Roots => objects.Where(o => o.transform.parent == null).ToList();

        /// <summary>Runs one frame: Start for new scripts, Update, then OnGUI, then pending destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.clock += dt;
            foreach (MonoBehaviour b in behaviours.ToList())
                if (b.on && !b.started) { b.started = true; Call(b, "Start"); }
            // Each frame runs only Start, Update and OnGUI here, and OnGUI only once; Unity also
            // calls FixedUpdate and LateUpdate, and it calls OnGUI once for each GUI event, so
            // several times in a frame. Code placed in those other methods never runs in this
            // stub.
            foreach (MonoBehaviour b in behaviours.ToList())
                if (b.on && b.started) Call(b, "Update");
            Labels.Clear();
            foreach (MonoBehaviour b in behaviours.ToList())
                if (b.on) Call(b, "OnGUI");
            Flush();
        }

        /// <summary>Runs 60 frames a second until the given game time has passed.</summary>
        public static void Run(float seconds)
        {
            double end = Time.clock + seconds - 0.5 / 60.0;
            while (Time.clock < end) Frame();
        }

        /// <summary>Destroys every object that is not kept across loads, builds the new scene and raises sceneLoaded.</summary>
        public static void LoadScene(string name, Action build)
        {
            foreach (GameObject go in Roots)
                if (!go.kept) Kill(go);
            SceneName = name;
            build();
            SceneManagement.SceneManager.Raise(new SceneManagement.Scene { name = name });
        }

        /// <summary>A new world, as a new start of the game: every object and scene handler goes (the clock runs on).</summary>
        public static void Reset()
        {
            foreach (GameObject go in Roots) Kill(go);
            Flush();
            SceneManagement.SceneManager.Clear();
            Labels.Clear();
            SceneName = "";
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null || b.destroyed) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Queue(Object o) { if (!doomed.Contains(o)) doomed.Add(o); }

        static void Flush()
        {
            while (doomed.Count > 0)
            {
                Object o = doomed[0];
                doomed.RemoveAt(0);
                Kill(o);
            }
        }

        /// <summary>Switches every script under the object on or off after an active or enabled change.</summary>
        internal static void Refresh(GameObject root)
        {
            if (cloning) return;
            foreach (Component c in root.transform.Walk().SelectMany(t => t.gameObject.components).ToList())
                if (c is MonoBehaviour b) Refresh(b);
        }

        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awake) { b.awake = true; Call(b, "Awake"); }
            bool on = active && b.enabled && !b.destroyed;
            if (on == b.on) return;
            b.on = on;
            Call(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void Kill(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform t in go.transform.Walk().Reverse().ToList())
                {
                    foreach (Component c in t.gameObject.components.ToList()) Kill(c);
                    t.gameObject.destroyed = true;
                    objects.Remove(t.gameObject);
                }
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.on) { b.on = false; Call(b, "OnDisable"); }
                    if (b.awake) Call(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                // A Transform is not refused here: it is dropped from its object's components like
                // any other component. Unity does not allow a Transform to be destroyed and logs
                // an error instead.
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }
    }

    internal static class Lifecycle
    {
        internal static IEnumerable<Transform> Walk(this Transform t)
        {
            yield return t;
            foreach (Transform c in t.children.ToList())
                foreach (Transform d in c.Walk()) yield return d;
        }
    }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) { if (obj) Engine.Queue(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored here, and any object given is destroyed at once. Unity
        /// refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.Kill(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A component, or an object deep in a hierarchy, marks its whole root as kept here.
            // Unity's DontDestroyOnLoad works only for root objects and components on them, and it
            // warns and does nothing for a child.
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        /// <summary>Copies a GameObject with its children and components (references inside the copy point into
        /// the copy), or a ScriptableObject, or the GameObject of a component.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            if (original is ScriptableObject)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Copy(original, copy, null);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            Engine.cloning = true;
            GameObject root;
            try
            {
                root = Clone(source.transform, map).gameObject;
                foreach (var pair in map)
                    if (pair.Key is Component c && !(c is Transform)) Copy(c, pair.Value, map);
            }
            finally { Engine.cloning = false; }
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            Engine.Refresh(root);
            return original is GameObject ? (T)(object)root : (T)map[original];
        }

        static Transform Clone(Transform t, Dictionary<Object, Object> map)
        {
            var go = new GameObject(t.gameObject.name) { activeSelfValue = t.gameObject.activeSelf };
            map[t.gameObject] = go;
            map[t] = go.transform;
            go.transform.localPosition = t.localPosition;
            go.transform.localRotation = t.localRotation;
            go.transform.localScale = t.localScale;
            foreach (Component c in t.gameObject.components)
                if (!(c is Transform)) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in t.children.ToList()) Clone(child, map).SetParent(go.transform, false);
            return go.transform;
        }

        static void Copy(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Lifecycle flags (declared on MonoBehaviour) are not copied: the copy wakes on its own.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(ScriptableObject); t = t.BaseType)
                if (t != typeof(MonoBehaviour))
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field is copied here, including private fields,
                        // non-serialized fields and property backing fields. Unity's Instantiate
                        // carries over only serialized state, so a field that Unity would reset
                        // keeps its value in this stub. A reference that does not point into the
                        // cloned hierarchy is shared with the source, not copied.
                        object v = f.GetValue(from);
                        if (map != null && v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                        f.SetValue(to, v);
                    }
            to.name = from.name;
            to.hideFlags = from.hideFlags;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool kept;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Engine.objects.Add(this);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.behaviours.Add(b);
            return c;
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            activeSelfValue = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) Attach(new ParticleSystemRenderer());
            if (c is TextMesh && GetComponent<MeshRenderer>() == null) Attach(new MeshRenderer());
            if (c is MonoBehaviour b) Engine.Refresh(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>A unit primitive with its mesh, renderer (Standard material) and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // h is half the mesh height. It is 1 for a cylinder, which gives two units, and 0.5
            // for the other shapes. A capsule is therefore one unit tall here, while Unity's
            // capsule primitive is two units tall, like its cylinder. The mesh holds only two
            // corner vertices for its bounds and no triangles.
            float h = type == PrimitiveType.Cylinder ? 1f : 0.5f;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = type.ToString(),
                vertices = new[] { new Vector3(-0.5f, -h, -0.5f), new Vector3(0.5f, h, 0.5f) }
            };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { enabledValue = value; if (this is MonoBehaviour b) Engine.Refresh(b); }
        }
    }

    /// <summary>Scripts: Awake, OnEnable, Start, Update, OnGUI, OnDisable and OnDestroy are called by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, on, started;
    }

    public enum Space { World, Self }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parent == null ? p : parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            Engine.Refresh(gameObject);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.World) rotation = turn * rotation;
            else localRotation = localRotation * turn;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0f) { }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n = Dot(normal, normal);
            return n < 1e-8f ? v : v - normal * (Dot(v, normal) / n);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            double h = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
        }

        /// <summary>Unity's order: z first, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 r = this * Vector3.right, u = this * Vector3.up, f = this * Vector3.forward;
                double ex = Math.Asin(Math.Clamp(-f.y, -1f, 1f));
                double ey = Math.Atan2(f.x, f.z);
                double ez = Math.Atan2(r.y, u.y);
                float D(double a) => Mathf.Repeat((float)(a * 180.0 / Math.PI), 360f);
                return new Vector3(D(ex), D(ey), D(ez));
            }
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward vector is not caught here. f, r and u all come out zero, and
            // FromBasis falls through to its last case: s2 = 2, which gives (0, 0, 1, 0), a half
            // turn about z. Unity logs that the viewing vector is zero and returns the identity.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.99999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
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
            float s2 = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-45f * 8f);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
            hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so value lies in [0, 1) and the float Range never reaches
        /// max. Unity documents both Random.value and the float Random.Range as inclusive of their
        /// upper end.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Time
    {
        /// <summary>Kept in double so that a long run does not drift off its frame times.</summary>
        internal static double clock;
        public static float time => (float)clock;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here. Unity reports the actual size of the game window
        /// or screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Only one line goes to standard output: the exception type, the method that threw and the
        /// message, with no stack trace. Unity's LogException sends the exception with its stack
        /// trace to the log and the console.
        /// </summary>
        public static void LogException(Exception e) =>
            Console.WriteLine($"{e.GetType().Name} in {e.TargetSite?.DeclaringType?.Name}.{e.TargetSite?.Name}: {e.Message}");
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => Engine.objects.Where(o => o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Every enabled box collider on an active object that the ray enters within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            // Only BoxColliders are tested here, so rays pass straight through sphere and capsule
            // colliders, and layerMask is ignored. Unity tests every collider type and skips
            // colliders on layers outside the mask.
            foreach (GameObject go in Engine.objects.Where(o => o.activeInHierarchy).ToList())
                foreach (BoxCollider box in go.GetComponents<BoxCollider>())
                {
                    if (!box.enabled || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                    Transform t = box.transform;
                    Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + dir) - o;
                    Vector3 lo = box.center - box.size * 0.5f, hi = box.center + box.size * 0.5f;
                    float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                    int axis = -1;
                    for (int i = 0; i < 3; i++)
                    {
                        float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                        float li = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hiI = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                        if (Math.Abs(di) < 1e-9f)
                        {
                            if (oi < li || oi > hiI) { exit = -1f; break; }
                            continue;
                        }
                        float t1 = (li - oi) / di, t2 = (hiI - oi) / di;
                        if (t1 > t2) (t1, t2) = (t2, t1);
                        if (t1 > enter) { enter = t1; axis = i; }
                        exit = Math.Min(exit, t2);
                    }
                    if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) continue;
                    float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0f ? -1f : 1f;
                    Vector3 n = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
                    hits.Add(new RaycastHit { point = origin + dir * enter, normal = (t.rotation * n).normalized, distance = enter, collider = box });
                }
            return hits.ToArray();
        }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public int[] triangles { get; private set; } = new int[0];
        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => verts; set { verts = value; RecalculateBounds(); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored, and the list replaces all triangles; Unity keeps a
        /// separate triangle list for each submesh. RecalculateNormals below does nothing, so no
        /// normals ever exist here.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] mats = new Material[0];
        /// <summary>A copy of the renderer's list, as Unity hands out; set it back to change it.</summary>
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set => mats = new[] { value };
        }
        /// <summary>
        /// The material getter returns the shared material itself. Unity gives the renderer its own
        /// copy the first time material is read, so a change made through material stays on that
        /// renderer. Here, the same change shows on every renderer sharing that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Dictionary<string, object>> known = new Dictionary<string, Dictionary<string, object>>
        {
            ["Standard"] = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null, ["_Glossiness"] = 0.5f, ["_EmissionColor"] = Color.black },
            ["Sprites/Default"] = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null },
            ["Particles/Standard Unlit"] = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null, ["_EmissionColor"] = Color.black },
            ["Unlit/Transparent"] = new Dictionary<string, object> { ["_MainTex"] = null },
            ["Unlit/Color"] = new Dictionary<string, object> { ["_Color"] = Color.white },
        };
        internal Dictionary<string, object> properties;

        /// <summary>The named shader, or null when the build has none by that name.</summary>
        public static Shader Find(string name) =>
            known.TryGetValue(name, out var props) ? new Shader { name = name, properties = props } : null;
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    /// <summary>Keeps a property table taken from its shader; only the shader's properties exist.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> values;
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            values = new Dictionary<string, object>(shader.properties);
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            name = source.name;
        }

        public bool HasProperty(string property) => values.ContainsKey(property);
        public Color GetColor(string property) => values.TryGetValue(property, out object v) && v is Color c ? c : default;
        public void SetColor(string property, Color value) { if (HasProperty(property)) values[property] = value; }
        public void SetFloat(string property, float value) { if (HasProperty(property)) values[property] = value; }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture
        {
            get => values.TryGetValue("_MainTex", out object v) ? v as Texture : null;
            set { if (HasProperty("_MainTex")) values["_MainTex"] = value; }
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class Font : Object
    {
        public Material material { get; } = new Material(Shader.Find("Unlit/Transparent"));
    }

    public static class Resources
    {
        static Font legacy;

        /// <summary>Only LegacyRuntime.ttf is built in; any other name throws, as in recent engines.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf")
                return (T)(object)(legacy ??= new Font { name = "LegacyRuntime" });
            throw new ArgumentException(path + " is not a valid built-in resource.");
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public class TextMesh : Component
    {
        public Font font { get; set; }
        public string text { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class AudioClip : Object
    {
        float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip played through PlayOneShot, with its volume.</summary>
        public readonly List<(AudioClip clip, float volume)> played = new List<(AudioClip, float)>();
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool playOnAwake { get; set; } = true;
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add((clip, volumeScale));
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    /// <summary>Keeps every module setting; plays from creation, as playOnAwake does.</summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isEmitting => isPlaying && emission.enabled;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);
        }

        public class MainModule
        {
            public bool loop { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public int maxParticles { get; set; } = 1000;
        }

        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; }
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public Vector3 scale { get; set; } = Vector3.one;
            public Vector3 rotation { get; set; }
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 12 };
        public GUIStyle box { get; } = new GUIStyle { fontSize = 12 };
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    /// <summary>Records the text of each label drawn in the frame into Engine.Labels.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Labels.Add(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text, GUIStyle style) => Engine.Labels.Add(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        internal static void Raise(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        internal static void Clear() => sceneLoaded = null;
    }
}
