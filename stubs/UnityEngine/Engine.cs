// Stand-in for the Unity engine's player loop, which a host program drives: RunFrame advances
// Time, calls Start and Update on enabled behaviours, steps coroutines and destroys the objects
// that Destroy queued; Quit destroys everything as the engine does at exit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> DestroyQueue = new List<Object>();

        /// <summary>
        /// Exceptions that engine callbacks threw; the engine logs them and goes on.
        /// </summary>
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        internal static IEnumerable<GameObject> AllObjects => Objects.ToList();

        internal static void Register(GameObject gameObject) => Objects.Add(gameObject);

        internal static void Unregister(GameObject gameObject) => Objects.Remove(gameObject);

        internal static void Track(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        internal static void QueueDestroy(Object obj) => DestroyQueue.Add(obj);

        public static void RunFrame(float deltaSeconds = 1f / 60f)
        {
            Time.BeginFrame(deltaSeconds);
            Behaviours.RemoveAll(b => b.IsDestroyed);
            foreach (MonoBehaviour behaviour in Behaviours.ToList().Where(b => b.isActiveAndEnabled && !b.Started))
            {
                behaviour.Started = true;
                behaviour.SendMessageIfExists("Start");
            }

            foreach (MonoBehaviour behaviour in Behaviours.ToList().Where(b => b.isActiveAndEnabled && b.Started))
            {
                behaviour.SendMessageIfExists("Update");
            }

            foreach (MonoBehaviour behaviour in Behaviours.ToList().Where(b => b.isActiveAndEnabled))
            {
                behaviour.RunCoroutines();
            }

            FlushDestroyed();
        }

        /// <summary>
        /// Runs frames until the given seconds of game time have passed.
        /// </summary>
        public static void Wait(float seconds, float deltaSeconds = 0.1f)
        {
            float end = Time.time + seconds;
            while (Time.time + deltaSeconds / 2f < end)
            {
                RunFrame(deltaSeconds);
            }
        }

        /// <summary>
        /// Ends the program: every object is destroyed, so behaviours get OnDisable and OnDestroy.
        /// </summary>
        public static void Quit()
        {
            foreach (GameObject gameObject in Objects.Where(o => o.transform.parent == null).ToList())
            {
                Object.DestroyImmediate(gameObject);
            }

            Objects.Clear();
            Behaviours.Clear();
            DestroyQueue.Clear();
            SceneManager.Reset();
        }

        internal static void FlushDestroyed()
        {
            foreach (Object obj in DestroyQueue.ToList())
            {
                Object.DestroyImmediate(obj);
            }

            DestroyQueue.Clear();
        }

        internal static IEnumerable<GameObject> RootsOf(Scene scene) =>
            Objects.Where(o => o.transform.parent == null && o.scene == scene).ToList();

        /// <summary>
        /// Runs a coroutine to its next yield; false once it has finished.
        /// </summary>
        internal static bool Step(Coroutine coroutine)
        {
            while (coroutine.Stack.Count > 0)
            {
                IEnumerator top = coroutine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return false;
                }

                if (!moved)
                {
                    coroutine.Stack.Pop();
                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    coroutine.Stack.Push(nested);
                    continue;
                }

                // Anything else yielded waits for the next frame.
                coroutine.ResumeFrame = Time.frameCount + 1;
                return true;
            }

            return false;
        }
    }
}
