/*
 * Stand-in for the Unity engine's frame clock, keyboard, shaders, renderers, textures, sprites and
 * fonts. The host sets the frame time and the keys held down for one frame; Texture2D.LoadImage
 * really decodes image bytes (with StbImageSharp). Nothing is drawn.
 */
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Set by the host at the start of each frame.
        /// </summary>
        public static float deltaTime { get; set; }

        public static float time { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        /// <summary>
        /// The host presses a key for the next frame and releases it after.
        /// </summary>
        public static void SetKeyDown(KeyCode key, bool down)
        {
            if (down)
            {
                s_keysDown.Add(key);
            }
            else
            {
                s_keysDown.Remove(key);
            }
        }

        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// The same name always gives the same id, and different names different ids.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;

        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out Color value) ? value : default;
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        /// <summary>
        /// Replaces the contents of dest with this renderer's properties.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) => Copy(m_block, dest);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => Copy(properties, m_block);

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.m_colors.Clear();
            foreach (KeyValuePair<int, Color> pair in from.m_colors)
            {
                to.m_colors[pair.Key] = pair.Value;
            }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextAnchor
    {
        LowerLeft = 6,
        MiddleCenter = 4
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private byte[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new byte[width * height * 4];
        }

        /// <summary>
        /// Decodes PNG (or other image) bytes into RGBA pixels and takes the image's size. Bytes
        /// that are no image leave the texture as it was and give false.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch
            {
                return false;
            }

            width = image.Width;
            height = image.Height;
            m_pixels = image.Data;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Font : Object
    {
    }
}
