// Stand-in for Unity's player loop: the scene, the lifecycle messages Unity sends to
// MonoBehaviours (Awake, OnEnable, Start, Update, coroutines, LateUpdate, OnDisable, OnDestroy),
// deferred Destroy, Instantiate and scene unloading. One call to Frame runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => Objects.Add(go);

        internal static GameObject[] Scene() => Objects.FindAll(go => go && !go.IsAsset).ToArray();

        /// <summary>A prefab: an asset root whose components wake only in its clones.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { asset = true };

        /// <summary>Advances Time and runs one frame.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.frameCount++;
            var live = new List<MonoBehaviour>();
            foreach (GameObject go in Scene())
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb) live.Add(mb);
                }
            }
            foreach (MonoBehaviour mb in live)
            {
                if (mb.isActiveAndEnabled && !mb.started)
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
            // No FixedUpdate is ever sent and no physics step runs, unlike Unity, which calls
            // FixedUpdate on its fixed timestep.
            Each(live, mb => Send(mb, "Update"));
            Each(live, mb =>
            {
                foreach (Coroutine co in mb.routines.ToArray())
                {
                    if (Time.time >= co.resumeAt && mb.routines.Contains(co) && !Step(co)) mb.routines.Remove(co);
                }
            });
            Each(live, mb => Send(mb, "LateUpdate"));
            Flush();
        }

        /// <summary>Runs frames for the given seconds.</summary>
        public static void Run(float seconds, float step = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += step) Frame(step);
        }

        private static void Each(List<MonoBehaviour> live, Action<MonoBehaviour> action)
        {
            foreach (MonoBehaviour mb in live)
            {
                if (mb && mb.isActiveAndEnabled) action(mb);
            }
        }

        internal static bool Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Report(co.routine.GetType().Name, e);
                return false;
            }
            // Any yielded value other than WaitForSeconds resumes next frame, including a nested
            // Coroutine or IEnumerator. Unity instead waits for a nested coroutine to finish
            // before resuming.
            co.resumeAt = co.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time + 1e-6f;
            return true;
        }

        /// <summary>Sends a lifecycle message as Unity does: by name, private or not.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Report(type.Name + "." + message, e.InnerException);
            }
        }

        /// <summary>Unity logs an exception thrown by a script and goes on with the frame.</summary>
        private static void Report(string where, Exception e) =>
            Console.Error.WriteLine("[Engine] Exception in " + where + ": " + e);

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (mb.isActiveAndEnabled) Send(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mb) continue;
                if (active && !mb.awoken) Wake(mb);
                else if (mb.awoken && mb.enabled) Send(mb, active ? "OnEnable" : "OnDisable");
                if (!active) mb.StopAllCoroutines();
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
            }
        }

        private static List<Transform> Hierarchy(GameObject go)
        {
            var all = new List<Transform> { go.transform };
            for (int i = 0; i < all.Count; i++) all.AddRange(all[i].children);
            return all;
        }

        internal static void Destroy(Object obj)
        {
            if (obj && !Doomed.Contains(obj)) Doomed.Add(obj);
        }

        private static void Flush()
        {
            while (Doomed.Count > 0)
            {
                Object obj = Doomed[0];
                Doomed.RemoveAt(0);
                if (obj is GameObject go) DestroyNow(go);
                else if (obj is Component c && c is not Transform && c) DestroyComponent(c);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
                mb.StopAllCoroutines();
            }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        private static void DestroyNow(GameObject go)
        {
            if (!go) return;
            foreach (Transform t in Hierarchy(go))
            {
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (c is not Transform) DestroyComponent(c);
                }
            }
            go.transform.parent?.children.Remove(go.transform);
            foreach (Transform t in Hierarchy(go))
            {
                t.destroyed = true;
                t.gameObject.destroyed = true;
                Objects.Remove(t.gameObject);
            }
        }

        internal static void UnloadScene()
        {
            Flush();
            foreach (GameObject go in Scene())
            {
                if (go && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            }
        }

        /// <summary>
        /// Clones a hierarchy with its components. Public and [SerializeField] fields are copied;
        /// references into the cloned hierarchy point at the clones. beforeAwake runs before any
        /// clone wakes.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation, Action<GameObject> beforeAwake)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original.transform, null, map).gameObject;
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, (Component)pair.Value, map);
            }
            root.transform.SetPositionAndRotation(position, rotation);
            beforeAwake?.Invoke(root);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is GameObject source && source.activeSelf) ((GameObject)pair.Value).SetActive(true);
            }
            return root;
        }

        private static Transform CloneTree(Transform source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.gameObject.name) { layer = source.gameObject.layer };
            go.SetActive(false);
            map[source.gameObject] = go;
            map[source] = go.transform;
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            foreach (Component c in source.gameObject.components)
            {
                if (c is not Transform) map[c] = go.Attach(c.GetType());
            }
            if (parent != null)
            {
                go.transform.parent = parent;
                go.transform.localPosition = source.localPosition;
                go.transform.localRotation = source.localRotation;
            }
            foreach (Transform child in source.children) CloneTree(child, go.transform, map);
            return go.transform;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField));
                    if (!serialized || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    object value = f.GetValue(from);
                    if (value is Object o) f.SetValue(to, map.TryGetValue(o, out Object clone) ? clone : o);
                    else if (value == null || f.FieldType.IsValueType || value is string) f.SetValue(to, value);
                }
            }
        }
    }
}
