// Stand-in for the Unity engine's small services: Time (advanced by Engine.RunFrame),
// Application (persistentDataPath is a folder under the current directory), Resources, Debug,
// Canvas, CanvasGroup, CanvasRenderer, Texture2D and RectTransformUtility. Nothing is drawn.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime => time;

        public static float deltaTime { get; private set; }

        internal static void BeginFrame(float delta)
        {
            frameCount++;
            deltaTime = delta;
            time += delta;
        }
    }

    public static class Application
    {
        public static string persistentDataPath => Path.Combine(Environment.CurrentDirectory, "PersistentData");
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive and DontDestroyOnLoad ones included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Engine.AllObjects
                .SelectMany(o => new Object[] { o }.Concat(o.Components))
                .OfType<T>()
                .Where(o => o)
                .ToArray();
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception)
        {
            Engine.Exceptions.Add(exception);
            Console.Error.WriteLine(exception);
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>
        /// Layout is computed by LayoutRebuilder; with nothing drawn there is nothing else to do.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        private byte[] RawData { get; set; } = Array.Empty<byte>();

        public void LoadRawTextureData(byte[] data)
        {
            RawData = (byte[])data.Clone();
        }

        /// <summary>
        /// The pixels are kept as loaded; with nothing drawn there is no GPU copy to update.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The bounds of the child's rect in the root's space.
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if (child is not RectTransform rectTransform)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            Rect rect = rectTransform.rect;
            Vector2 offset = rectTransform.WorldOrigin - root.WorldOrigin;
            Vector2 center = rect.center + offset;
            return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(rect.width, rect.height, 0f));
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
