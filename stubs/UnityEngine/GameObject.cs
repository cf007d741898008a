// Stand-in for the Unity engine's GameObject: a named node with components, a Transform in a real
// hierarchy, activation with OnEnable/OnDisable and the scene it belongs to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private Scene _scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            bool rect = components.Contains(typeof(RectTransform));
            Transform transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            Engine.Register(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        internal IReadOnlyList<Component> Components => _components;

        internal Scene Scene
        {
            get => _scene;
            set => _scene = value;
        }

        public Transform transform => (Transform)_components[0];

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Scene scene => transform.parent == null ? _scene : transform.root.gameObject._scene;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy)
            {
                if (value)
                {
                    Activate();
                }
                else
                {
                    Deactivate();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not looked at here; Unity adds a
        /// component's required components first and refuses a second copy of a disallowed one.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.RunAwakeAndEnable();
            }

            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.IsDestroyed);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if ((includeInactive || current.gameObject.activeInHierarchy) && current.gameObject.GetComponent(typeof(T)) is T found)
                {
                    return found;
                }
            }

            return default;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enabled && activeInHierarchy && component is MonoBehaviour mono)
            {
                mono.SendMessageIfExists("OnDisable");
            }

            if (component is MonoBehaviour destroyed && destroyed.Awoken)
            {
                destroyed.SendMessageIfExists("OnDestroy");
            }

            _components.Remove(component);
            component.IsDestroyed = true;
        }

        internal void Activate()
        {
            foreach (GameObject gameObject in Walk(this).ToList())
            {
                if (!gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (MonoBehaviour behaviour in gameObject._components.OfType<MonoBehaviour>().ToList())
                {
                    behaviour.RunAwakeAndEnable();
                }
            }
        }

        internal void Deactivate()
        {
            foreach (GameObject gameObject in Walk(this).ToList())
            {
                foreach (MonoBehaviour behaviour in gameObject._components.OfType<MonoBehaviour>().ToList())
                {
                    behaviour.RunDisable();
                }
            }
        }

        internal void DestroyTree()
        {
            if (IsDestroyed)
            {
                return;
            }

            if (activeInHierarchy)
            {
                Deactivate();
            }

            transform.SetParent(null, false);
            foreach (GameObject gameObject in Walk(this).Reverse().ToList())
            {
                foreach (MonoBehaviour behaviour in gameObject._components.OfType<MonoBehaviour>().Where(b => b.Awoken).ToList())
                {
                    behaviour.SendMessageIfExists("OnDestroy");
                }

                foreach (Component component in gameObject._components)
                {
                    component.IsDestroyed = true;
                }

                gameObject.IsDestroyed = true;
                Engine.Unregister(gameObject);
            }
        }

        internal static IEnumerable<GameObject> Walk(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.Children.ToList())
            {
                foreach (GameObject descendant in Walk(child.gameObject))
                {
                    yield return descendant;
                }
            }
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }

            result.AddRange(gameObject._components.Where(c => !c.IsDestroyed).OfType<T>());
            foreach (Transform child in gameObject.transform.Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }
    }
}
