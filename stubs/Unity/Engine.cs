// Host-side frame loop for the Unity stand-in (never called from src/): steps frames, presses keys, moves the mouse.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_pendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();

        /// <summary>Mouse position in screen pixels, as Input.mousePosition reports it.</summary>
        public static Vector3 MousePosition { get; set; }
        /// <summary>Scroll wheel delta that Input.mouseScrollDelta reports; set it before a Step, it goes back to zero after that frame.</summary>
        public static Vector2 MouseScrollDelta { get; set; }
        /// <summary>What EventSystem.IsPointerOverGameObject reports.</summary>
        public static bool PointerOverUI { get; set; }
        /// <summary>Values Input.GetAxis returns, by axis name (0 when absent).</summary>
        public static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        /// <summary>Exceptions thrown by Awake/Start/Update/... and coroutines; Unity logs them and carries on, so does this.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Every UnityEngine.Debug log line, "[Level:Unity] text".</summary>
        public static readonly List<string> Log = new List<string>();

        private static GameObject s_prefabRoot;

        /// <summary>An inactive holder for prefabs: objects under it never Awake or Update, their Instantiate clones
        /// (made without this parent) are active, as with Unity prefab assets.</summary>
        public static Transform PrefabRoot
        {
            get
            {
                if (!s_prefabRoot) { s_prefabRoot = new GameObject("StandIn Prefabs"); s_prefabRoot.SetActive(false); }
                return s_prefabRoot.transform;
            }
        }

        /// <summary>A new GameObject under PrefabRoot (with the given components), to serve as a prefab.</summary>
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var transformOnly = Array.FindAll(components ?? Type.EmptyTypes, t => typeof(Transform).IsAssignableFrom(t));
            var go = new GameObject(name, transformOnly);
            go.transform.SetParent(PrefabRoot, false);
            foreach (Type t in components ?? Type.EmptyTypes)
                if (!typeof(Transform).IsAssignableFrom(t)) go.AddComponent(t);
            return go;
        }

        /// <summary>
        /// Runs frames: advances Time, then Start (first frame only) and Update on active enabled MonoBehaviours in creation order,
        /// Invoke calls, coroutines, LateUpdate, WaitForEndOfFrame coroutines, deferred Destroy; then clears per-frame key state.
        /// </summary>
        public static void Step(int frames = 1, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++)
            {
                Input.s_down.Clear(); Input.s_up.Clear();
                Input.s_down.UnionWith(s_pendingDown);
                Input.s_up.UnionWith(s_pendingUp);
                s_pendingDown.Clear(); s_pendingUp.Clear();
                var releaseAfter = new List<KeyCode>(s_tapped);
                s_tapped.Clear();

                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.time += Time.deltaTime;
                Time.unscaledTime += deltaTime;
                Time.realtimeSinceStartup += deltaTime;

                Runtime.RunFrame();

                Input.s_down.Clear(); Input.s_up.Clear();
                MouseScrollDelta = Vector2.zero;
                foreach (KeyCode k in releaseAfter) KeyUp(k);
            }
        }

        /// <summary>Runs as many frames as needed to cover the given seconds.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f) => Step(Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4)), deltaTime);

        /// <summary>Presses a key (KeyCode.Mouse0.. for mouse buttons): GetKeyDown is true during the next frame,
        /// GetKey from now until KeyUp.</summary>
        public static void KeyDown(KeyCode key)
        {
            s_pendingDown.Add(key);
            Input.s_held.Add(key);
        }

        /// <summary>Releases a key: GetKey is false from now on, GetKeyUp is true during the next frame.</summary>
        public static void KeyUp(KeyCode key)
        {
            Input.s_held.Remove(key);
            s_pendingUp.Add(key);
        }

        /// <summary>Presses a key now; it is released automatically after the next frame.</summary>
        public static void Tap(KeyCode key)
        {
            KeyDown(key);
            s_tapped.Add(key);
        }
    }
}
