// Stand-in for the engine's textures: every texture keeps its top mip level as bytes in its format, one byte
// array per element (slice); pixels are read and written through a small codec. No GPU, no mip chain kept.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>Turns pixels into a format's bytes and back (uncompressed formats; block formats read as white).</summary>
    internal static class TextureCodec
    {
        internal static bool IsBlock(TextureFormat f) => f == TextureFormat.DXT1 || f == TextureFormat.DXT5;
        internal static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.R16 or TextureFormat.RHalf => 2,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.RGHalf or TextureFormat.RFloat => 4,
            TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };
        internal static int ByteSize(TextureFormat f, int w, int h)
            => IsBlock(f) ? ((w + 3) / 4) * ((h + 3) / 4) * (f == TextureFormat.DXT1 ? 8 : 16) : w * h * BytesPerPixel(f);

        static byte B(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        static void PutHalf(byte[] b, int at, float v) => BitConverter.TryWriteBytes(b.AsSpan(at), (Half)v);
        static float GetHalf(byte[] b, int at) => (float)BitConverter.ToHalf(b, at);

        internal static byte[] Encode(Color[] px, TextureFormat f)
        {
            if (IsBlock(f)) return new byte[ByteSize(f, px.Length, 1)];
            int n = BytesPerPixel(f);
            var b = new byte[px.Length * n];
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i]; int at = i * n;
                switch (f)
                {
                    case TextureFormat.Alpha8: b[at] = B(c.a); break;
                    case TextureFormat.R8: b[at] = B(c.r); break;
                    case TextureFormat.R16: BitConverter.TryWriteBytes(b.AsSpan(at), (ushort)Math.Clamp((int)Math.Round(c.r * 65535f), 0, 65535)); break;
                    case TextureFormat.RHalf: PutHalf(b, at, c.r); break;
                    case TextureFormat.RGB24: b[at] = B(c.r); b[at + 1] = B(c.g); b[at + 2] = B(c.b); break;
                    case TextureFormat.ARGB32: b[at] = B(c.a); b[at + 1] = B(c.r); b[at + 2] = B(c.g); b[at + 3] = B(c.b); break;
                    case TextureFormat.BGRA32: b[at] = B(c.b); b[at + 1] = B(c.g); b[at + 2] = B(c.r); b[at + 3] = B(c.a); break;
                    case TextureFormat.RGHalf: PutHalf(b, at, c.r); PutHalf(b, at + 2, c.g); break;
                    case TextureFormat.RFloat: BitConverter.TryWriteBytes(b.AsSpan(at), c.r); break;
                    case TextureFormat.RGBAHalf: PutHalf(b, at, c.r); PutHalf(b, at + 2, c.g); PutHalf(b, at + 4, c.b); PutHalf(b, at + 6, c.a); break;
                    case TextureFormat.RGFloat: BitConverter.TryWriteBytes(b.AsSpan(at), c.r); BitConverter.TryWriteBytes(b.AsSpan(at + 4), c.g); break;
                    case TextureFormat.RGBAFloat:
                        BitConverter.TryWriteBytes(b.AsSpan(at), c.r); BitConverter.TryWriteBytes(b.AsSpan(at + 4), c.g);
                        BitConverter.TryWriteBytes(b.AsSpan(at + 8), c.b); BitConverter.TryWriteBytes(b.AsSpan(at + 12), c.a); break;
                    default: b[at] = B(c.r); b[at + 1] = B(c.g); b[at + 2] = B(c.b); b[at + 3] = B(c.a); break;
                }
            }
            return b;
        }

        internal static Color[] Decode(byte[] b, TextureFormat f, int count)
        {
            var px = new Color[count];
            if (IsBlock(f) || b == null) { for (int i = 0; i < count; i++) px[i] = new Color(1f, 1f, 1f, 1f); return px; }
            int n = BytesPerPixel(f);
            for (int i = 0; i < count; i++)
            {
                int at = i * n;
                px[i] = f switch
                {
                    TextureFormat.Alpha8 => new Color(0f, 0f, 0f, b[at] / 255f),
                    TextureFormat.R8 => new Color(b[at] / 255f, 0f, 0f, 1f),
                    TextureFormat.R16 => new Color(BitConverter.ToUInt16(b, at) / 65535f, 0f, 0f, 1f),
                    TextureFormat.RHalf => new Color(GetHalf(b, at), 0f, 0f, 1f),
                    TextureFormat.RGB24 => new Color(b[at] / 255f, b[at + 1] / 255f, b[at + 2] / 255f, 1f),
                    TextureFormat.ARGB32 => new Color(b[at + 1] / 255f, b[at + 2] / 255f, b[at + 3] / 255f, b[at] / 255f),
                    TextureFormat.BGRA32 => new Color(b[at + 2] / 255f, b[at + 1] / 255f, b[at] / 255f, b[at + 3] / 255f),
                    TextureFormat.RGHalf => new Color(GetHalf(b, at), GetHalf(b, at + 2), 0f, 1f),
                    TextureFormat.RFloat => new Color(BitConverter.ToSingle(b, at), 0f, 0f, 1f),
                    TextureFormat.RGBAHalf => new Color(GetHalf(b, at), GetHalf(b, at + 2), GetHalf(b, at + 4), GetHalf(b, at + 6)),
                    TextureFormat.RGFloat => new Color(BitConverter.ToSingle(b, at), BitConverter.ToSingle(b, at + 4), 0f, 1f),
                    TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(b, at), BitConverter.ToSingle(b, at + 4), BitConverter.ToSingle(b, at + 8), BitConverter.ToSingle(b, at + 12)),
                    _ => new Color(b[at] / 255f, b[at + 1] / 255f, b[at + 2] / 255f, b[at + 3] / 255f),
                };
            }
            return px;
        }

        /// <summary>Nearest-pixel resize.</summary>
        internal static Color[] Resize(Color[] px, int w, int h, int nw, int nh)
        {
            if (w == nw && h == nh) return px;
            var r = new Color[nw * nh];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                    r[y * nw + x] = px[Math.Min(h - 1, y * h / nh) * w + Math.Min(w - 1, x * w / nw)];
            return r;
        }
    }

    /// <summary>Base of all textures: size, format and the kept top-level bytes of each element.</summary>
    public class Texture : Object
    {
        internal byte[][] m_Elements = new byte[1][];
        internal TextureFormat m_Format = TextureFormat.RGBA32;
        GraphicsFormat m_GraphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual int mipmapCount { get; protected set; } = 1;
        public virtual bool isReadable => true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public GraphicsFormat graphicsFormat => m_GraphicsFormat;
        public uint updateCount { get; private set; }
        public void IncrementUpdateCount() => updateCount++;

        internal void Init(int w, int h, TextureFormat format, bool linear, int mips, int elements)
        {
            width = w; height = h; m_Format = format; mipmapCount = Math.Max(1, mips);
            m_GraphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(format, !linear);
            m_Elements = new byte[Math.Max(1, elements)][];
        }
        internal void Init(int w, int h, GraphicsFormat format, int mips, int elements)
        {
            Init(w, h, GraphicsFormatUtility.GetTextureFormat(format), !GraphicsFormatUtility.IsSRGBFormat(format), mips, elements);
            m_GraphicsFormat = format;
        }
        internal static int MipCount(int w, int h) { int n = 1; while (Math.Max(w, h) >> n > 0) n++; return n; }

        internal override void OnInstantiated(Object source) { m_Elements = ((Texture)source).m_Elements.Select(e => (byte[])e?.Clone()).ToArray(); }
        internal int ElementCount => m_Elements.Length;
        internal TextureFormat TextureFormatForReadback => m_Format;
        /// <summary>The bytes of one element's top level (made on first use).</summary>
        internal byte[] Element(int e) => m_Elements[e] ??= new byte[TextureCodec.ByteSize(m_Format, width, height)];
        /// <summary>One element's pixels at a mip level (lower levels are resized from the top one).</summary>
        internal Color[] ElementPixels(int e, int mip)
        {
            var px = TextureCodec.Decode(Element(e), m_Format, width * height);
            return TextureCodec.Resize(px, width, height, Math.Max(1, width >> mip), Math.Max(1, height >> mip));
        }
        internal Color[] GetRegion(int e, int x, int y, int w, int h)
        {
            var all = ElementPixels(e, 0); var r = new Color[w * h];
            for (int j = 0; j < h; j++) Array.Copy(all, (y + j) * width + x, r, j * w, w);
            return r;
        }
        internal void SetRegion(int e, int x, int y, int w, int h, Color[] px)
        {
            var all = ElementPixels(e, 0);
            for (int j = 0; j < h; j++) Array.Copy(px, j * w, all, (y + j) * width + x, w);
            m_Elements[e] = TextureCodec.Encode(all, m_Format);
        }
    }

    public class Texture2D : Texture
    {
        bool m_Readable = true;
        public TextureFormat format => m_Format;
        public override bool isReadable => m_Readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        { Init(width, height, textureFormat, linear, mipChain ? MipCount(width, height) : 1, 1); }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        { Init(width, height, textureFormat, linear, mipCount < 0 ? MipCount(width, height) : mipCount, 1); }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        { Init(width, height, format, (flags & TextureCreationFlags.MipChain) != 0 ? MipCount(width, height) : 1, 1); }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        { Init(width, height, format, mipCount, 1); }

        static Texture2D s_White;
        public static Texture2D whiteTexture => s_White != null ? s_White : s_White = Filled("white", new Color(1f, 1f, 1f, 1f));
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = c;
            t.SetPixels(px);
            return t;
        }

        public Color[] GetPixels() => ElementPixels(0, 0);
        /// <summary>
        /// Levels other than 0 are nearest-pixel shrinks of the top level, made fresh on each call,
        /// while Unity returns the pixels it keeps for that mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) => ElementPixels(0, miplevel);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) => GetRegion(0, x, y, blockWidth, blockHeight);
        /// <summary>
        /// The mip level is ignored and the block is read from the top level, unlike Unity, which
        /// reads it from the given mip.
        /// </summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel) => GetRegion(0, x, y, blockWidth, blockHeight);
        public void SetPixels(Color[] colors) => SetRegion(0, 0, 0, width, height, colors);
        /// <summary>
        /// Any level other than 0 is dropped without effect here, where Unity writes the colors
        /// into that mip level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) => SetRegion(0, x, y, blockWidth, blockHeight, colors);
        /// <summary>
        /// Only level 0 is written; Unity would write the block into the given mip level.
        /// </summary>
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(x, y, blockWidth, blockHeight, colors); }
        public void SetPixels32(Color32[] colors)
        {
            var px = new Color[colors.Length];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
            SetPixels(px);
        }

        /// <summary>Raw bytes in the texture's format; only the top level is kept, lower levels are ignored.</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) return;
            var src = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            var dst = Element(0);
            src.Slice(0, Math.Min(src.Length, dst.Length)).CopyTo(dst);
        }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => SetPixelData(data.ToArray(), mipLevel, sourceDataStartIndex);
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            byte[] b = mipLevel == 0 ? Element(0) : TextureCodec.Encode(ElementPixels(0, mipLevel), m_Format);
            return NativeArray<T>.Wrap(GpuBytes.Copy<T>(b, 0, b.Length));
        }
        /// <summary>
        /// Data shorter than the texture fills only its start and longer data is cut off, whereas
        /// Unity reports too little data as an error.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => SetPixelData(data, 0);
        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct => SetPixelData(data.ToArray(), 0);
        public byte[] GetRawTextureData() => (byte[])Element(0).Clone();
        public NativeArray<T> GetRawTextureData<T>() where T : struct => GetPixelData<T>(0);
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored: only the update count and the readable
        /// flag change, and pixels can still be read after makeNoLongerReadable, whereas Unity
        /// throws when a texture that is not readable is read.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { IncrementUpdateCount(); if (makeNoLongerReadable) m_Readable = false; }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; m_Elements = new byte[1][]; return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Init(width, height, format, false, hasMipMap ? MipCount(width, height) : 1, 1); return true; }
    }

    public class Texture2DArray : Texture
    {
        bool m_Readable = true;
        public int depth => ElementCount;
        public TextureFormat format => m_Format;
        public override bool isReadable => m_Readable;

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        { Init(width, height, format, (flags & TextureCreationFlags.MipChain) != 0 ? MipCount(width, height) : 1, depth); }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        { Init(width, height, format, mipCount, depth); }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        { Init(width, height, textureFormat, linear, mipChain ? MipCount(width, height) : 1, depth); }

        public Color[] GetPixels(int arrayElement) => ElementPixels(arrayElement, 0);
        public void SetPixels(Color[] colors, int arrayElement) => SetRegion(arrayElement, 0, 0, width, height, colors);
        /// <summary>
        /// Like Texture2D.Apply here, it only counts the update and may clear the readable flag;
        /// nothing is uploaded and no mips are built.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { IncrementUpdateCount(); if (makeNoLongerReadable) m_Readable = false; }
    }

    public class Texture3D : Texture
    {
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        { Init(width, height, textureFormat, false, mipChain ? MipCount(width, height) : 1, depth); this.depth = depth; }
    }

    public class CubemapArray : Texture
    {
        public int cubemapCount { get; }
        public CubemapArray(int width, int cubemapCount, TextureFormat textureFormat, bool mipChain)
        { Init(width, width, textureFormat, false, mipChain ? MipCount(width, width) : 1, cubemapCount * 6); this.cubemapCount = cubemapCount; }
    }

    /// <summary>A render target: keeps bytes like any texture; nothing is rendered into it except Blit/CopyTexture.</summary>
    public class RenderTexture : Texture
    {
        bool m_Created;
        public int depth { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public RenderTextureFormat format { get; set; }
        public override int mipmapCount => useMipMap ? MipCount(width, height) : 1;

        /// <summary>
        /// Setting this only stores the reference, while in Unity it also makes the texture the
        /// target that GL drawing and ReadPixels use.
        /// </summary>
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        { Init(width, height, format, 1, 1); this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { Init(width, height, ToTextureFormat(format), readWrite != RenderTextureReadWrite.sRGB, 1, 1); this.depth = depth; this.format = format; }

        static TextureFormat ToTextureFormat(RenderTextureFormat f) => f switch
        {
            RenderTextureFormat.RFloat or RenderTextureFormat.Depth => TextureFormat.RFloat,
            RenderTextureFormat.RGFloat => TextureFormat.RGFloat,
            RenderTextureFormat.RHalf => TextureFormat.RHalf,
            RenderTextureFormat.R8 => TextureFormat.R8,
            RenderTextureFormat.ARGBHalf => TextureFormat.RGBAHalf,
            _ => TextureFormat.RGBA32,
        };

        /// <summary>
        /// Nothing is allocated and this always returns true, whereas Unity can return false when
        /// the texture cannot be created.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public bool IsCreated() => m_Created;
        public void Release() { m_Created = false; m_Elements = new byte[1][]; }

        /// <summary>
        /// Each call builds a new texture here, unlike Unity, which hands back pooled textures
        /// released earlier; ReleaseTemporary only releases and pools nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        { var rt = new RenderTexture(width, height, depthBuffer, format, readWrite); rt.Create(); return rt; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format)
        { var rt = new RenderTexture(width, height, depthBuffer, format); rt.Create(); return rt; }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }
}
