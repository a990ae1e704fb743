// Host-side frame loop for the Unity stand-in (never called from src/): steps frames and presses keys.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Engine
    {
        private static readonly HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();

        /// <summary>Exceptions thrown by Awake/Start/Update/... and coroutines; Unity logs them and carries on, so does this.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Every UnityEngine.Debug log line, "[Level:Unity] text".</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Runs frames: advances Time, then Start (first frame only) and Update on active enabled MonoBehaviours in creation order,
        /// coroutines, LateUpdate, canvas rebuilds, deferred Destroy; then clears per-frame key state.
        /// </summary>
        public static void Step(int frames = 1, float deltaTime = 0.02f)
        {
            for (int i = 0; i < frames; i++)
            {
                Input.s_down.Clear();
                Input.s_down.UnionWith(s_pendingDown);
                s_pendingDown.Clear();
                var releaseAfter = new List<KeyCode>(s_tapped);
                s_tapped.Clear();

                Time.frameCount++;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.time += Time.deltaTime;
                Time.unscaledTime += deltaTime;
                Time.realtimeSinceStartup += deltaTime;

                Runtime.RunFrame();

                Input.s_down.Clear();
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

        /// <summary>Releases a key: GetKey is false from now on.</summary>
        public static void KeyUp(KeyCode key) => Input.s_held.Remove(key);

        /// <summary>Presses a key now; it is released automatically after the next frame.</summary>
        public static void Tap(KeyCode key)
        {
            KeyDown(key);
            s_tapped.Add(key);
        }
    }
}
