// Stand-in for Unity's assets (Resources, Texture2D with real pixels, Font, FontAsset and the asset
// types the memory probe counts), written from the TalleNo client's callers. Resources.Load reads
// from a "Resources" folder beside the program: X.png (8-bit, non-interlaced PNG: grey, RGB,
// palette, grey+alpha, RGBA) as a Texture2D, X.uxml as a VisualTreeAsset, X.uss as a StyleSheet,
// X.ttf / X.otf as a Font. Anything else, or no file, gives null, as a missing asset does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels are kept row by row from the bottom row up, as in Unity.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        internal override long NativeSize => pixels == null ? 0 : pixels.Length * 4L;

        internal override void DestroyNow() { pixels = null; base.DestroyNow(); }

        Color32[] Pixels => pixels ?? throw new NullReferenceException("The texture has been destroyed.");

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("Array size must be width*height");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = Pixels[(y + j) * width + x + i];
            return r;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("Array size must be width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Bilinear sample at normalized (u, v); wrapMode says what lies outside [0, 1).</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            var a = Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx);
            var b = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        Color At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return Pixels[y * width + x];
        }

        /// <summary>Uploads to the GPU in Unity; here the pixels are already where they are read.</summary>
        public void Apply() { _ = Pixels; }
        /// <summary>No mipmaps are kept here, and the pixels stay readable: nothing reads them back after this.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) => Apply();

        /// <summary>Decodes an 8-bit non-interlaced PNG, or returns null.</summary>
        internal static Texture2D FromPng(byte[] data)
        {
            if (data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return null;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int at = p + 8;
                if (len < 0 || at + len > data.Length) return null;
                if (kind == "IHDR")
                {
                    w = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    h = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                    depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                }
                else if (kind == "PLTE") palette = data.AsSpan(at, len).ToArray();
                else if (kind == "tRNS") trns = data.AsSpan(at, len).ToArray();
                else if (kind == "IDAT") idat.Write(data, at, len);
                else if (kind == "IEND") break;
                p = at + len + 4;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0 || channels == 0 || (type == 3 && palette == null)) return null;

            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return null;
            }
            var cur = new byte[stride];
            var prev = new byte[stride];
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = (h - 1 - y) * w;   // PNG rows run top down, Unity's bottom up
                for (int x = 0; x < w; x++)
                {
                    int i = x * channels;
                    Color32 px;
                    switch (type)
                    {
                        case 0: px = new Color32(cur[i], cur[i], cur[i], 255); break;
                        case 2: px = new Color32(cur[i], cur[i + 1], cur[i + 2], 255); break;
                        case 3:
                            int k = cur[i] * 3;
                            px = k + 2 < palette.Length
                                ? new Color32(palette[k], palette[k + 1], palette[k + 2], trns != null && cur[i] < trns.Length ? trns[cur[i]] : (byte)255)
                                : new Color32(0, 0, 0, 255);
                            break;
                        case 4: px = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                        default: px = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                    }
                    tex.pixels[row + x] = px;
                }
                var t = prev; prev = cur; cur = t;
            }
            return tex;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public class Font : Object
    {
        Font(string name) { this.name = name; }

        /// <summary>No fonts are installed here: a Font object with the name, which draws nothing.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);

        internal static Font Named(string name) => new Font(name);
    }

    public class Mesh : Object { }
    public class Material : Object { }
    public class AudioClip : Object { }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> cache = new Dictionary<(Type, string), Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (cache)
            {
                if (cache.TryGetValue((typeof(T), path), out var hit)) return hit as T;
                var obj = Read(typeof(T), Path.Combine(Root, path.Replace('\\', '/')));
                if (obj != null) obj.name = Path.GetFileName(path);
                cache[(typeof(T), path)] = obj;
                return obj as T;
            }
        }

        static Object Read(Type t, string stem)
        {
            try
            {
                if (t.IsAssignableFrom(typeof(Texture2D)) && File.Exists(stem + ".png"))
                    return Texture2D.FromPng(File.ReadAllBytes(stem + ".png"));
                if (t.IsAssignableFrom(typeof(VisualTreeAsset)) && File.Exists(stem + ".uxml"))
                    return VisualTreeAsset.FromFile(stem + ".uxml");
                if (t.IsAssignableFrom(typeof(StyleSheet)) && File.Exists(stem + ".uss"))
                    return new StyleSheet();
                if (t.IsAssignableFrom(typeof(Font)) && (File.Exists(stem + ".ttf") || File.Exists(stem + ".otf")))
                    return Font.Named(Path.GetFileName(stem));
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is System.Xml.XmlException)
            {
                Debug.LogWarning("[Resources] " + stem + ": " + e.Message);
            }
            return null;
        }

        /// <summary>Every live (not destroyed, not collected) object of the type.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Loop.Live<T>().ToArray();

        /// <summary>Drops the loaded-asset cache, so assets nothing else holds can be collected.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            lock (cache) cache.Clear();
            GC.Collect();
            return new AsyncOperation { done = true };
        }

        internal static void Forget() { lock (cache) cache.Clear(); }
    }
}

namespace UnityEngine.TextCore.Text
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
    }

    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    /// <summary>An SDF font asset: settings only; none is ever loaded here (no asset files).</summary>
    public class FontAsset : ScriptableObject
    {
        public bool getFontFeatures { get; set; } = true;
        public LowLevel.GlyphRenderMode atlasRenderMode { get; set; }
        public FaceInfo faceInfo { get; set; }
        public int atlasPadding { get; set; }
        public int atlasWidth { get; set; }
        public int atlasHeight { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Font sourceFontFile { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDFAA_HINTED = 4161, SDFAA = 4165 }
    public enum FontEngineError { Success = 0 }

    public static class FontEngine
    {
        /// <summary>No font face is ever loaded here, so none is left to unload.</summary>
        public static FontEngineError UnloadAllFontFaces() => FontEngineError.Success;
    }
}
