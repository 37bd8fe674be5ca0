// Stand-in for the Unity engine: game objects whose components get Awake at once and Update each
// frame, coroutines stepped once a frame, and real-time clocks. PlayerLoop.Step runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        // There are no scene loads here, so everything already outlives them.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        public T AddComponent<T>() where T : MonoBehaviour => (T)AddComponent(typeof(T));

        public MonoBehaviour AddComponent(Type type)
        {
            var c = (MonoBehaviour)Activator.CreateInstance(type, true);
            Find(type, "Awake")?.Invoke(c, null);
            c.UpdateMethod = Find(type, "Update");
            MonoBehaviour.Live.Add(c);
            return c;
        }

        // The component's own Awake or Update, private ones and base classes' included.
        private static MethodInfo Find(Type type, string message)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal readonly List<IEnumerator> Routines = new List<IEnumerator>();
        internal MethodInfo UpdateMethod;

        // Runs the routine up to its first yield now; PlayerLoop.Step resumes it once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (Resume(routine)) Routines.Add(routine);
        }

        internal static bool Resume(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[Error  :Unity] coroutine failed: " + e); return false; }
        }
    }

    public class WaitForEndOfFrame { }

    public static class PlayerLoop
    {
        // One frame: every component's Update, then every coroutine resumed once (any yield waits a frame).
        public static void Step()
        {
            foreach (var c in MonoBehaviour.Live.ToArray())
            {
                try { c.UpdateMethod?.Invoke(c, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + e.InnerException); }
                foreach (var r in c.Routines.ToArray())
                    if (!MonoBehaviour.Resume(r)) c.Routines.Remove(r);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledTime => time;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }
}
