// Stand-in for the Unity engine's player loop: Awake when a component comes to life in the scene,
// Start before its first step, FixedUpdate and RoR2Application.onFixedUpdate every fixed step (50
// per game second), Update every frame (one frame per fixed step here), destruction at the end of
// the frame with OnDestroy, and scene loads that drop what is not kept. Exceptions thrown by a
// script are logged and the loop goes on, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        private static readonly List<GameObject> AllObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> Doomed = new List<Object>();
        internal static string ActiveScene = "title";

        internal static void Track(GameObject go) => AllObjects.Add(go);
        internal static IEnumerable<GameObject> Objects() => AllObjects.Where(g => g.InScene).ToList();

        /// <summary>Runs Awake on every component of an active scene object that has not had it yet.</summary>
        internal static void Wake(GameObject go)
        {
            if (!go.InScene || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToList())
            {
                if (c.awoken || c.destroyed) continue;
                c.awoken = true;
                if (!(c is MonoBehaviour mb)) continue;
                mb.start = mb.Message("Start");
                mb.update = mb.Message("Update");
                mb.fixedUpdate = mb.Message("FixedUpdate");
                Behaviours.Add(mb);
                Run(mb.Message("Awake"), mb);
            }
            foreach (Transform child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        private static void Run(Action a, Object who)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Output.Print("Error  : Unity Log", $"{(e is System.Reflection.TargetInvocationException t ? t.InnerException : e)}\n  (en {who?.name})"); }
        }

        internal static void DestroyLater(Object o) { if (o is object) Doomed.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToList()) Gone(c);
                    go.transform.parentT?.children.Remove(go.transform);
                    go.destroyed = true;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    Gone(c);
                    c.go.components.Remove(c);
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        private static void Gone(Component c)
        {
            if (c.destroyed) return;
            if (c.awoken && c is MonoBehaviour mb) Run(mb.Message("OnDestroy"), mb);
            c.destroyed = true;
        }

        /// <summary>One frame: one fixed step, then the frame's updates.</summary>
        public static void Step()
        {
            Time.Advance();
            List<MonoBehaviour> live = Behaviours.Where(b => !b.IsGone).ToList();
            foreach (MonoBehaviour b in live)
                if (!b.started && b.enabled && b.go.activeInHierarchy && !b.IsGone) { b.started = true; Run(b.start, b); }
            foreach (MonoBehaviour b in live) if (Runs(b)) Run(b.fixedUpdate, b);
            Run(RoR2.RoR2Application.FixedTick, null);
            foreach (MonoBehaviour b in live) if (Runs(b)) Run(b.update, b);
            Input.EndFrame();
            EndOfFrame();
        }

        private static bool Runs(MonoBehaviour b) => b.started && b.enabled && !b.IsGone && b.go.activeInHierarchy;

        internal static void EndOfFrame()
        {
            while (Doomed.Count > 0)
            {
                List<Object> now = Doomed.ToList();
                Doomed.Clear();
                foreach (Object o in now) DestroyNow(o);
            }
            AllObjects.RemoveAll(g => g.destroyed);
            Behaviours.RemoveAll(b => b.IsGone);
        }

        /// <summary>Lets that much game time pass, frame by frame.</summary>
        public static void Wait(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>Unity's scene load: every scene object not kept with DontDestroyOnLoad goes.</summary>
        internal static void LoadScene(string name)
        {
            foreach (GameObject go in Objects())
                if (go.transform.parent is null && !go.keepOnLoad) DestroyNow(go);
            EndOfFrame();
            ActiveScene = name;
        }
    }

    /// <summary>Where the stand-in prints: log lines, chat, sounds and the game over, as they happen.</summary>
    public static class Output
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Printed;

        public static void Print(string source, string text)
        {
            string line = $"[{source}] {text}";
            Lines.Add(line);
            Printed?.Invoke(line);
        }
    }
}
