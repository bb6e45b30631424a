// Stand-in for Unity's engine API (UnityEngine, UnityEngine.SceneManagement). Not Unity: no
// renderer and no physics simulation, only the objects, components, transforms, maths, queries and
// lifecycle that the plug-in calls. Frames are run by Engine.Frame (Engine.cs).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Gives scene objects an id and a destroyed flag that makes them test false and compare equal
    /// to null. Each GameObject owns a component list that starts with its Transform, and registers
    /// with Engine when built. World pose and scale come from folding local values up the parent
    /// chain. Lifecycle calls, destruction, cloning and frames go through Engine. Physics queries
    /// only test box colliders against points and rays, and Resources is a path dictionary that the
    /// host fills.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    /// <summary>Marks a private field that Instantiate copies to the clone.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int _lastId;

        [NonSerialized] private readonly int _id = ++_lastId;
        [NonSerialized] private string _name;
        [NonSerialized] internal bool destroyed;
        public HideFlags hideFlags;

        public string name
        {
            get => this is Component c ? c.gameObject._name : _name;
            set
            {
                if (this is Component c) c.gameObject._name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroyed at the end of the current (or next) frame.</summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Engine.Clone(original, position, rotation, null);

        /// <summary>Components of type T on active scene objects; assets are not scene objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Scene())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components)
                {
                    if (c is T t && c) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool asset;
        [NonSerialized] internal bool keepOnLoad;
        [NonSerialized] private bool _active = true;
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            components.Add(transform);
            Engine.Register(this);
        }

        public Transform transform { get; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>A prefab or other asset: no lifecycle, not found, kept across scene loads.</summary>
        internal bool IsAsset => transform.root.gameObject.asset;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            if (activeInHierarchy && !IsAsset) Engine.Wake(c);
            return c;
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && c) return t;
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && c) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!IsAsset && was != activeInHierarchy) Engine.ActiveChanged(this, activeInHierarchy);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, into);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb && awoken && was != isActiveAndEnabled) Engine.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }

        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        public bool isActiveAndEnabled => _enabled && owner && owner.activeInHierarchy && !owner.IsAsset;
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;
        internal float resumeAt;

        internal Coroutine(IEnumerator routine) => this.routine = routine;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> routines = new List<Coroutine>();

        /// <summary>Runs at once to the first yield, then on from frame to frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            if (Engine.Step(co)) routines.Add(co);
            return co;
        }

        public void StopAllCoroutines() => routines.Clear();
    }

    public sealed class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform(GameObject go) => owner = go;

        /// <summary>Setting the parent keeps the world pose, as Unity does by default.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Only direct children are matched, and only by their whole name. Unity's Transform.Find
        /// also follows slash-separated paths, but this stub treats a path as a plain name.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform child in children)
            {
                if (child.gameObject.name == n) return child;
            }
            return null;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other) return true;
            }
            return false;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>There is no sleeping without a physics step, so there is nothing to wake.</summary>
        public void WakeUp()
        {
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal bool Live => enabled && gameObject.activeInHierarchy && !gameObject.IsAsset;

        internal bool Contains(Vector3 point) => Inside(transform.InverseTransformPoint(point) - center, 0f);

        private bool Inside(Vector3 p, float margin) =>
            Mathf.Abs(p.x) <= size.x / 2 + margin && Mathf.Abs(p.y) <= size.y / 2 + margin && Mathf.Abs(p.z) <= size.z / 2 + margin;

        /// <summary>Distance from a world point to the box, measured in the box's frame.</summary>
        internal float Distance(Vector3 point)
        {
            Vector3 p = transform.InverseTransformPoint(point) - center;
            var closest = new Vector3(
                Mathf.Clamp(p.x, -size.x / 2, size.x / 2),
                Mathf.Clamp(p.y, -size.y / 2, size.y / 2),
                Mathf.Clamp(p.z, -size.z / 2, size.z / 2));
            return Vector3.Distance(point, transform.TransformPoint(closest + center));
        }

        /// <summary>Entry distance of a ray that starts outside the box, or -1.</summary>
        internal float Entry(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - center - o;
            if (Inside(o, 0f)) return -1f;
            float near = 0f, far = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                float half = size[axis] / 2, start = o[axis], step = d[axis];
                if (Mathf.Abs(step) < 1e-9f)
                {
                    if (Mathf.Abs(start) > half) return -1f;
                    continue;
                }
                float t1 = (-half - start) / step, t2 = (half - start) / step;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
    }

    public class Light : Behaviour
    {
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    /// <summary>Layer names of this stand-in: Unity's built-in ones and the game's trigger layer.</summary>
    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Triggers" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>Queries over enabled box colliders; nothing moves by itself.</summary>
    public static class Physics
    {
        /// <summary>
        /// Only BoxCollider components take part in queries here, while Unity's physics queries
        /// also test other collider shapes, so colliders of any other type are never found.
        /// </summary>
        private static IEnumerable<BoxCollider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.Live || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return box;
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<Collider>();
            foreach (BoxCollider box in Candidates(layerMask, queryTriggerInteraction))
            {
                if (box.Distance(position) <= radius) hits.Add(box);
            }
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (BoxCollider box in Candidates(layerMask, queryTriggerInteraction))
            {
                float distance = box.Entry(origin, dir, maxDistance);
                if (distance >= 0f) hits.Add(new RaycastHit { collider = box, distance = distance });
            }
            return hits.ToArray();
        }
    }

    /// <summary>Assets by path; the host adds them, as a build would ship them.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>
        /// Unity's Resources has no Add. Here it is the only way an asset gets a path, and a second
        /// Add for the same path replaces the first.
        /// </summary>
        public static void Add(string path, Object asset) => Assets[path] = asset;

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        /// <summary>
        /// Math.Clamp throws ArgumentException when min exceeds max, while Unity's Mathf.Clamp
        /// returns a value without throwing.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float this[int index] => index == 0 ? x : index == 1 ? y : z;

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>Approximate, as in Unity.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * MathF.PI / 360f;
            Vector3 a = axis.normalized * MathF.Sin(half);
            return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
        }

        /// <summary>Unity's order: about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2 * (x * z + w * y), m22 = 1 - 2 * (x * x + y * y), m12 = 2 * (y * z - w * x);
                float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
                const float deg = 180f / MathF.PI;
                return new Vector3(
                    Wrap(MathF.Asin(Math.Clamp(-m12, -1f, 1f)) * deg),
                    Wrap(MathF.Atan2(m02, m22) * deg),
                    Wrap(MathF.Atan2(m10, m11) * deg));
            }
        }

        private static float Wrap(float degrees) => (degrees % 360f + 360f) % 360f;

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// <summary>
        /// This prints the Euler angles in degrees, while Unity's Quaternion.ToString prints the
        /// four x, y, z, w components.
        /// </summary>
        public override string ToString() => eulerAngles.ToString();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>A Single load destroys every scene object not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // The unload and the sceneLoaded event both happen inside this call, while Unity's
            // LoadScene finishes loading on a later frame.
            if (mode == LoadSceneMode.Single) Engine.UnloadScene();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}
