// Stand-in for Unity's native player loop internals: object registry, messages (Awake/Start/Update/...), coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Runtime
    {
        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> s_methodCache = new Dictionary<string, MethodInfo>();

        private sealed class RefComparer : IEqualityComparer<Object>
        {
            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);
            public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        // ---- registry ----
        internal static void RegisterGameObject(GameObject go) => s_gameObjects.Add(go);
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (GameObject go in s_gameObjects.ToArray()) if (!go.m_destroyed) yield return go;
        }
        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.m_components.ToArray())
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }
        // Pre-order walk of a GameObject and its descendants; inactive branches skipped unless asked for.
        internal static IEnumerable<GameObject> Subtree(GameObject root, bool includeInactive)
        {
            if (root.m_destroyed || (!includeInactive && !root.activeInHierarchy)) yield break;
            var stack = new Stack<Transform>();
            stack.Push(root.m_transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.m_destroyed || (!includeInactive && !t.m_gameObject.m_activeSelf)) continue;
                yield return t.m_gameObject;
                for (int i = t.m_children.Count - 1; i >= 0; i--) stack.Push(t.m_children[i]);
            }
        }

        // ---- messages ----
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            string key = type.AssemblyQualifiedName + "::" + name + "/" + parameterCount;
            if (s_methodCache.TryGetValue(key, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition) { found = m; break; }
                if (found != null) break;
            }
            s_methodCache[key] = found;
            return found;
        }

        internal static void Report(Exception e, string where)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            StandIn.Engine.Exceptions.Add(e);
            Debug.LogError($"{where} threw {e}");
        }

        internal static object Send(MonoBehaviour b, string message)
        {
            MethodInfo m = FindMethod(b.GetType(), message, 0);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (Exception e) { Report(e, $"{b.GetType().Name}.{message}"); return null; }
        }

        // A started coroutine-returning message (e.g. IEnumerator Start) runs as a coroutine.
        private static void SendMaybeCoroutine(MonoBehaviour b, string message)
        {
            if (Send(b, message) is IEnumerator routine) StartCoroutine(b, routine);
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            s_behaviours.Add(b);
            if (c.m_gameObject.activeInHierarchy) Wake(b);
        }
        private static void Wake(MonoBehaviour b)
        {
            if (!b.m_awoken && !b.m_destroyed) { b.m_awoken = true; Send(b, "Awake"); }
            if (b.m_enabled && !b.m_destroyed && b.m_gameObject.activeInHierarchy) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject root, bool nowActive)
        {
            var list = new List<GameObject>();
            Collect(root, list);
            foreach (GameObject go in list)
                foreach (Component c in go.m_components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b.m_destroyed) continue;
                    if (nowActive) Wake(b);
                    else { StopAllCoroutines(b); if (b.m_enabled) Send(b, "OnDisable"); }
                }
        }
        // Objects under root whose activeInHierarchy follows root's (their own activeSelf is true).
        private static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform c in go.m_transform.m_children.ToArray())
                if (c.m_gameObject.m_activeSelf) Collect(c.m_gameObject, list);
        }

        internal static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (!(behaviour is MonoBehaviour b)) return;
            if (enabled) Wake(b);
            else Send(b, "OnDisable");
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay) => s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));

        internal static void FlushDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_pendingDestroy.FindAll(p => p.Value <= Time.time);
                if (due.Count == 0) return;
                s_pendingDestroy.RemoveAll(p => p.Value <= Time.time);
                foreach (var p in due) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>(Subtree(go, true));
                bool active = go.activeInHierarchy;
                if (active)
                    foreach (GameObject g in all)
                        if (g.activeInHierarchy)
                            foreach (Component c in g.m_components.ToArray())
                                if (c is MonoBehaviour b && b.m_enabled && !b.m_destroyed) { StopAllCoroutines(b); Send(b, "OnDisable"); }
                foreach (GameObject g in all)
                    foreach (Component c in g.m_components.ToArray())
                        if (c is MonoBehaviour b && b.m_awoken && !b.m_destroyed) Send(b, "OnDestroy");
                Transform t = go.m_transform;
                if (!(t.m_parent is null)) t.m_parent.m_children.Remove(t);
                t.m_parent = null;
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components) { c.m_destroyed = true; if (c is MonoBehaviour b) StopAllCoroutines(b); }
                    g.m_destroyed = true;
                }
                s_gameObjects.RemoveAll(g => g.m_destroyed);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour b)
                {
                    StopAllCoroutines(b);
                    if (b.isActiveAndEnabled) Send(b, "OnDisable");
                    if (b.m_awoken) Send(b, "OnDestroy");
                }
                comp.m_gameObject?.m_components.Remove(comp);
                comp.m_destroyed = true;
            }
            else obj.m_destroyed = true;
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original is GameObject g ? g : (original as Component)?.m_gameObject;
            if (srcGo is null)
            {
                Object copy = original.CloneRaw();
                CopyFields(copy, typeof(Object), new Dictionary<Object, Object>(new RefComparer()));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(new RefComparer());
            GameObject root = CloneTree(srcGo, map);
            foreach (Object o in new List<Object>(map.Values))
                if (o is Component c && !(o is Transform)) CopyFields(c, typeof(Component), map);
            root.name = srcGo.name + "(Clone)";

            Transform rt = root.m_transform, st = srcGo.m_transform;
            Vector3 worldPos = st.position; Quaternion worldRot = st.rotation; Vector3 worldScale = st.lossyScale;
            if (!(parent is null)) { rt.m_parent = parent; parent.m_children.Add(rt); }
            if (setPose) { rt.position = position; rt.rotation = rotation; }
            else if (!(parent is null) && worldPositionStays)
            {
                rt.position = worldPos; rt.rotation = worldRot;
                Vector3 ps = parent.lossyScale;
                rt.localScale = new Vector3(ps.x != 0f ? worldScale.x / ps.x : 0f, ps.y != 0f ? worldScale.y / ps.y : 0f, ps.z != 0f ? worldScale.z / ps.z : 0f);
            }

            foreach (GameObject go in Subtree(root, true))
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour b) s_behaviours.Add(b);
            foreach (GameObject go in Subtree(root, false))
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour b && !b.m_destroyed) Wake(b);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, bare: true) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            foreach (Component c in src.m_components)
            {
                if (c.m_destroyed) continue;
                // MemberwiseClone carries every field over to the clone, private and
                // non-serialized ones included, while Unity's Instantiate copies only serialized
                // fields.
                Component cc = (Component)c.CloneRaw();
                cc.m_gameObject = go;
                if (cc is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; }
                if (cc is Transform tc) { tc.m_parent = null; tc.m_children = new List<Transform>(); go.m_transform = tc; }
                go.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.m_transform.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject cg = CloneTree(child.m_gameObject, map);
                cg.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cg.m_transform);
            }
            return go;
        }

        // Points the clone's references into the cloned hierarchy; lists and arrays get their own copies,
        // UnityEvents start empty (runtime listeners are not copied, as in Unity).
        private static void CopyFields(Object c, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != stopAt && t != typeof(Object) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    object n = RemapValue(v, map);
                    if (!ReferenceEquals(n, v)) f.SetValue(c, n);
                }
            c.OnCloned();
        }
        private static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out Object n) ? n : v;
                case Events.UnityEventBase ev: return Activator.CreateInstance(ev.GetType(), true);
                case Array arr:
                {
                    Array copy = (Array)arr.Clone();
                    if (arr.Rank == 1) for (int i = 0; i < copy.Length; i++) { object e = copy.GetValue(i); if (e is Object eo && map.TryGetValue(eo, out Object en)) copy.SetValue(en, i); }
                    return copy;
                }
            }
            Type type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)v) list.Add(e is Object eo && map.TryGetValue(eo, out Object en) ? en : e);
                return list;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(type, v);
            return v;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine until it yields (it then waits for the next frame), or ends; a yielded
        // IEnumerator runs nested first.
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e, $"Coroutine in {co.m_owner.GetType().Name}"); co.m_done = true; return; }
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) co.m_done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                // Any other yielded value, null or not, resumes on the next frame here; Unity
                // treats some values specially, for example waiting out the time of a
                // WaitForSeconds or the end of a yielded Coroutine.
                co.m_yieldFrame = Time.frameCount;
                return;
            }
        }

        internal static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                MonoBehaviour b = co.m_owner;
                if (b.m_destroyed || !b.m_gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (co.m_yieldFrame < Time.frameCount) Advance(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines) if (ReferenceEquals(co.m_owner, owner)) co.m_done = true;
        }

        // ---- per-frame passes ----
        internal static void RunFrame()
        {
            // Each frame here sends only Start, Update and LateUpdate, with coroutines resumed
            // between Update and LateUpdate; Unity also sends messages such as FixedUpdate on its
            // fixed timestep.
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] frame = s_behaviours.ToArray();
            foreach (MonoBehaviour b in frame)
                if (!b.m_started && b.m_awoken && b.isActiveAndEnabled) { b.m_started = true; SendMaybeCoroutine(b, "Start"); }
            foreach (MonoBehaviour b in frame)
                if (b.m_started && b.isActiveAndEnabled) Send(b, "Update");
            RunCoroutines();
            foreach (MonoBehaviour b in frame)
                if (b.m_started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Canvas.RenderCanvases();
            // Pending destroys run after the canvas pass here, so an object destroyed this frame
            // still takes part in that pass; Unity performs delayed destruction before rendering.
            FlushDestroys();
        }
    }
}
