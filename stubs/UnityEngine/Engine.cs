// Stand-in for the Unity engine's player loop, Time and Input. Engine is not a Unity type: it is the
// handle the host (the example or a test) uses to run frames, since there is no real engine here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        /// <summary>Objects handed to Destroy, destroyed at the end of the frame.</summary>
        internal static readonly List<Object> doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message such as Awake or Update on a behaviour, if its class has one.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>
        /// One frame: Time advances, then Update, coroutines and LateUpdate run on live behaviours,
        /// and what was handed to Destroy is destroyed.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var mb in behaviours.ToList())
                if (!mb.destroyed) Send(mb, "Update");
            foreach (var mb in behaviours.ToList())
                foreach (var co in mb.coroutines.ToList())
                    if (!mb.destroyed) mb.Resume(co);
            foreach (var mb in behaviours.ToList())
                if (!mb.destroyed) Send(mb, "LateUpdate");
            Input.down.Clear();
            DestroyDoomed();
        }

        private static void DestroyDoomed()
        {
            for (; doomed.Count > 0; doomed.RemoveAt(0)) Object.DestroyNow(doomed[0]);
        }

        /// <summary>Steps frames until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - deltaTime / 2; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Destroys every object, as unloading a scene does; Time keeps growing.</summary>
        public static void DestroyAll()
        {
            foreach (var go in gameObjects.ToList())
                if (go.transform.parent == null) Object.Destroy(go);
            DestroyDoomed();
            Input.held.Clear();
            Input.down.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift, RightShift
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Host side: the key goes down in the next frame and is released after it.</summary>
        public static void Press(KeyCode key) => down.Add(key);

        /// <summary>Host side: the key is held until Release.</summary>
        public static void Hold(KeyCode key) => held.Add(key);

        public static void Release(KeyCode key) => held.Remove(key);
    }
}
