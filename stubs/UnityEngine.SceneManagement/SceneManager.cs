// Stand-in for the Unity engine's scene management: scenes with a name and handle, the active
// scene, the DontDestroyOnLoad scene, and LoadScene, which destroys the last scene's objects and
// raises sceneLoaded and activeSceneChanged.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int _value;

        private SceneHandle(int value)
        {
            _value = value;
        }

        public static implicit operator int(SceneHandle handle) => handle._value;

        public static explicit operator SceneHandle(int value) => new SceneHandle(value);

        public bool Equals(SceneHandle other) => _value == other._value;

        public override bool Equals(object obj) => obj is SceneHandle other && Equals(other);

        public override int GetHashCode() => _value;

        public override string ToString() => _value.ToString();
    }

    public readonly struct Scene : IEquatable<Scene>
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = (SceneHandle)handle;
        }

        public string name { get; }

        public SceneHandle handle { get; }

        public bool Equals(Scene other) => handle.Equals(other.handle);

        public override bool Equals(object obj) => obj is Scene other && Equals(other);

        public override int GetHashCode() => handle.GetHashCode();

        public static bool operator ==(Scene left, Scene right) => left.Equals(right);

        public static bool operator !=(Scene left, Scene right) => !left.Equals(right);
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static Scene _active;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        internal static Scene DontDestroyOnLoadScene { get; } = new Scene("DontDestroyOnLoad", -1);

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Loads a scene by name. The objects of the last scene are destroyed, then
        /// <paramref name="populate"/> (the scene's content, built by the host) runs inside the new
        /// scene before sceneLoaded is raised, as loaded objects awake before that event.
        /// </summary>
        public static void LoadScene(string sceneName, Action<Scene> populate = null)
        {
            Scene previous = _active;
            foreach (GameObject gameObject in Engine.RootsOf(previous))
            {
                Object.DestroyImmediate(gameObject);
            }

            _active = new Scene(sceneName, ++_nextHandle);
            populate?.Invoke(_active);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, _active);
        }

        internal static void Reset()
        {
            _active = default;
        }
    }
}
