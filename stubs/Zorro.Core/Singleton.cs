// Stand-in for the game's Zorro.Core helpers: scene singletons, singleton assets and PathUtil.
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>
    /// The live component of the type in the loaded scenes; it registers itself in Awake.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance => _instance ? _instance : null;

        public static bool Exists => Instance != null;

        protected virtual void Awake()
        {
            _instance = (T)this;
        }
    }

    /// <summary>
    /// A settings asset the game loads once; the host hands the instance in.
    /// </summary>
    public class SingletonAsset<T> where T : SingletonAsset<T>
    {
        public static T Instance { get; set; }
    }

    public static class PathUtil
    {
        public static string GetFileName(string path) => Path.GetFileName(path.Replace('\\', '/'));

        /// <summary>
        /// Drops every extension: "Level_1.unity" gives "Level_1".
        /// </summary>
        public static string WithoutExtensions(string fileName)
        {
            int dot = fileName.IndexOf('.');
            return dot < 0 ? fileName : fileName.Substring(0, dot);
        }
    }
}
