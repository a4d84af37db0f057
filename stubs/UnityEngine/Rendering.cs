// Stand-in for Unity's textures, materials and renderers. Textures hold real pixels on the CPU,
// rows bottom-up as in Unity; Graphics.Blit resamples them in place of the GPU (no shaders).
// LoadImage decodes with the StbImageSharp package.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
        sRGB
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        protected Texture(int width, int height)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        /// <summary>
        /// Bilinear sample at texel centres, clamped or repeated by wrapMode.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx);
            Color top = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        private Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
            : base(width, height)
        {
        }

        /// <summary>
        /// format, mipChain and linear are ignored; every texture stores float Color pixels
        /// whatever format is asked for, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
            : base(width, height)
        {
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length)
            {
                // Any length other than width*height throws here, unlike Unity, which also accepts
                // a longer array.
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels(Array.ConvertAll(colors, color => (Color)color));
        }

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            return Sample(u, v);
        }

        /// <summary>
        /// Copies a block of the active render texture into this texture at (destX, destY).
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture target = RenderTexture.active;
            if (target == null)
            {
                throw new InvalidOperationException("ReadPixels needs an active render texture");
            }
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = target.pixels[((int)source.y + y) * target.width + (int)source.x + x];
                }
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>
        /// Uploads the pixels; with makeNoLongerReadable the CPU copy is no longer readable, so
        /// later reads and writes throw, as in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            readable = !makeNoLongerReadable;
        }

        /// <summary>
        /// Decodes a JPEG or PNG and resizes the texture to it; false when the data is not an image.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // The decoder's rows run top-down; the texture's run bottom-up.
                    int index = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[index], image.Data[index + 1], image.Data[index + 2], image.Data[index + 3]);
                }
            }
            readable = true;
            return true;
        }

        private void CheckReadable()
        {
            if (!readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable");
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// depthBuffer, format and readWrite are ignored and each call makes a new texture, unlike
        /// Unity, which can hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temporary)
        {
            Destroy(temporary);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Resamples the source into the target at the target's size, whether or not the source
        /// is readable.
        /// </summary>
        public static void Blit(Texture source, RenderTexture target)
        {
            for (int y = 0; y < target.height; y++)
            {
                for (int x = 0; x < target.width; x++)
                {
                    target.pixels[y * target.width + x] = source.Sample((x + 0.5f) / target.width, (y + 0.5f) / target.height);
                }
            }
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public Color GetColor(string name)
        {
            colors.TryGetValue(name, out Color value);
            return value;
        }

        public Texture GetTexture(string name)
        {
            textures.TryGetValue(name, out Texture value);
            return value;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            colors.Clear();
            textures.Clear();
            if (source == null)
            {
                return;
            }
            foreach (KeyValuePair<string, Color> entry in source.colors)
            {
                colors[entry.Key] = entry.Value;
            }
            foreach (KeyValuePair<string, Texture> entry in source.textures)
            {
                textures[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// A material's properties are the ones the host has set, which stands in for its shader.
    /// </summary>
    public class Material : Object
    {
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public Material(string name)
        {
            this.name = name;
        }

        public bool HasProperty(string name) => properties.colors.ContainsKey(name) || properties.textures.ContainsKey(name);
        public Color GetColor(string name) => properties.GetColor(name);
        public Texture GetTexture(string name) => properties.GetTexture(name);
        public void SetColor(string name, Color value) => properties.SetColor(name, value);
        public void SetTexture(string name, Texture value) => properties.SetTexture(name, value);
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored);
            properties.CopyFrom(stored);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class Light : Component
    {
        public Color color { get; set; } = Color.white;
    }
}
