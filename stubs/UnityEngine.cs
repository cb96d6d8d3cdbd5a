// Stand-in for the Unity engine: the members the plug-in and its host call, on plain pixel
// arrays with the bottom row first, as GetPixels32 gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => o != null && !o._destroyed;

        /// <summary>
        /// This marks the object at once, unlike Unity, which destroys it at the end of the frame.
        /// </summary>
        public static void Destroy(Object o) => o._destroyed = true;

        // A live copy, with fresh behaviours that are then sent OnEnable.
        public static GameObject Instantiate(GameObject original)
        {
            var copy = original.Copy();
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                GameObject.Call(behaviour, "OnEnable");
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly GameObject[] _children;

        public GameObject(string name = null, params GameObject[] children) => (this.name, _children) = (name, children);

        public T AddComponent<T>() where T : Component, new() => Add(new T());

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            _components.OfType<T>().Concat(_children.SelectMany(c => c.GetComponentsInChildren<T>(true))).ToArray();

        // Calls the method, private too, on each component that has one.
        public void SendMessage(string method) => _components.ForEach(c => Call(c, method));

        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);

        internal GameObject Copy()
        {
            var copy = new GameObject(name, _children.Select(c => c.Copy()).ToArray());
            foreach (var c in _components)
            {
                // Behaviours are made fresh with default fields, unlike Unity, which copies their
                // serialized fields.
                copy.Add(c is MonoBehaviour ? (Component)Activator.CreateInstance(c.GetType()) : c.Copy());
            }
            return copy;
        }

        private T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        private Material[] _materials;
        public Material sharedMaterial { get; set; }

        // This renderer's own copies, made on first use.
        public Material[] materials => _materials ??= new[] { new Material(sharedMaterial) };
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector2[] uv { get; set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(string name) => this.name = name;

        public Material(Material source) : this(source.name + " (Instance)") => _properties = new Dictionary<string, object>(source._properties);

        public Texture GetTexture(string property) => _properties.TryGetValue(property, out var t) ? t as Texture : null;
        public void SetTexture(string property, Texture texture) => _properties[property] = texture;
        public Color GetColor(string property) => (Color)_properties[property];
        public void SetColor(string property, Color color) => _properties[property] = color;
    }

    public class Texture : Object
    {
        internal Color32[] _pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored, and every texture holds Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) =>
            (this.width, this.height, _pixels) = (width, height, new Color32[width * height]);

        public TextureWrapMode wrapMode { get; set; }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();

        /// <summary>
        /// Apply is empty because the pixel array is the texture here, whereas Unity needs Apply to
        /// upload changes.
        /// </summary>
        public void Apply()
        {
        }

        // Copies a rectangle of the active render texture to (x, y).
        public void ReadPixels(Rect source, int x, int y)
        {
            var from = RenderTexture.active;
            for (var row = 0; row < source.height; row++)
            {
                Array.Copy(from._pixels, ((int)source.yMin + row) * from.width + (int)source.xMin, _pixels, (y + row) * width + x, (int)source.width);
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format and readWrite are ignored, and the texture has no pixels until a Blit.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height };

        /// <summary>
        /// The texture is marked destroyed rather than pooled for reuse as in Unity.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// The source pixels are copied unscaled and the target keeps its width and height, unlike
        /// Unity, which scales to the target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture target) => target._pixels = (Color32[])source._pixels.Clone();
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture; anything else gives false.
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            StbImage.stbi_set_flip_vertically_on_load(1); // bottom row first
            try
            {
                var image = data[0] == 0x89 && data[1] == 'P' || data[0] == 0xFF && data[1] == 0xD8
                    ? ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha) : throw new FormatException();
                (texture.width, texture.height) = (image.Width, image.Height);
                texture._pixels = MemoryMarshal.Cast<byte, Color32>(image.Data).ToArray();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Rect
    {
        public float xMin, yMin, xMax, yMax;

        public Rect(float x, float y, float width, float height) => (xMin, yMin, xMax, yMax) = (x, y, x + width, y + height);

        public float width => xMax - xMin;
        public float height => yMax - yMin;

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect { xMin = xmin, yMin = ymin, xMax = xmax, yMax = ymax };

        public override string ToString() => $"(x:{xMin:F2}, y:{yMin:F2}, width:{width:F2}, height:{height:F2})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static int Range(int min, int max) => _random.Next(min, max);
    }

    public static class Time
    {
        // Set by the host before it ticks Update.
        public static float deltaTime { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
}
