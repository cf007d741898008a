// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: components reach their
// GameObject and siblings, and MonoBehaviour receives Awake, OnEnable, Start, Update, OnDisable
// and OnDestroy and runs coroutines from the frame loop in Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        behaviour.RunAwakeAndEnable();
                    }
                    else
                    {
                        behaviour.RunDisable();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A coroutine that yields one of these waits only one frame in this stub, since Engine.Step
    /// nests only IEnumerators; in Unity it waits until that coroutine finishes.
    /// </summary>
    public class Coroutine
    {
        internal Coroutine(IEnumerator routine)
        {
            Stack.Push(routine);
        }

        internal Stack<IEnumerator> Stack { get; } = new Stack<IEnumerator>();

        internal int ResumeFrame { get; set; }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private List<Coroutine> _coroutines = new List<Coroutine>();
        private bool _enabledCalled;

        internal bool Awoken { get; private set; }

        internal bool Started { get; set; }

        /// <summary>
        /// No check is made that the object is active; Unity refuses to start a coroutine on an
        /// inactive GameObject.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            _coroutines.Add(coroutine);
            Engine.Step(coroutine);
            return coroutine;
        }

        internal void ResetLifecycle()
        {
            Awoken = false;
            Started = false;
            _enabledCalled = false;
            _coroutines = new List<Coroutine>();
        }

        internal void RunAwakeAndEnable()
        {
            if (!Awoken)
            {
                Awoken = true;
                Engine.Track(this);
                SendMessageIfExists("Awake");
            }

            if (enabled && !_enabledCalled && gameObject.activeInHierarchy && !IsDestroyed)
            {
                _enabledCalled = true;
                SendMessageIfExists("OnEnable");
            }
        }

        internal void RunDisable()
        {
            if (_enabledCalled)
            {
                _enabledCalled = false;
                // Setting enabled to false also lands here and drops the coroutines; Unity stops
                // coroutines when the GameObject is deactivated or destroyed, not when the
                // behaviour is only disabled.
                _coroutines.Clear();
                SendMessageIfExists("OnDisable");
            }
        }

        internal void RunCoroutines()
        {
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (coroutine.ResumeFrame <= Time.frameCount && _coroutines.Contains(coroutine) && !Engine.Step(coroutine))
                {
                    _coroutines.Remove(coroutine);
                }
            }
        }

        internal void SendMessageIfExists(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, message), out MethodInfo method))
                {
                    for (Type current = type; current != null && method == null; current = current.BaseType)
                    {
                        method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }

                    Messages[(type, message)] = method;
                }

                return method;
            }
        }
    }
}
