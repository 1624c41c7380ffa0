// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and ImageConversion: texture pixels are kept for real; render targets hold nothing drawn.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;
        Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; _pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(_white._pixels, Color.white); }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color) { if ((uint)x < (uint)width && (uint)y < (uint)height) _pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => _pixels[Wrap(y, height) * width + Wrap(x, width)];
        int Wrap(int i, int size) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, size - 1) : (i % size + size) % size;
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            colors.CopyTo(_pixels, 0);
        }
        public void LoadRawTextureData(byte[] data)
        {
            int stride = format == TextureFormat.RGB24 ? 3 : 4;
            // RGBAFloat data always throws here, while Unity loads it.
            if (format == TextureFormat.RGBAFloat || data.Length < _pixels.Length * stride) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = new Color(data[i * stride] / 255f, data[i * stride + 1] / 255f, data[i * stride + 2] / 255f, stride == 4 ? data[i * stride + 3] / 255f : 1f);
        }
        /// <summary>
        /// Fills the destination rectangle with default, transparent black, colors instead of
        /// copying from RenderTexture.active or the screen as Unity does, and it ignores the source
        /// x and y.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, default);
        }
        /// <summary>
        /// Empty here, while Unity uploads the pixels to the GPU. Because this stub keeps pixels
        /// only in memory, GetPixel and EncodeToPNG see SetPixel changes without it.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Create always reports success and Release frees nothing, because no GPU surface is
        /// allocated.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Each call builds a new RenderTexture, where Unity reuses pooled ones, and
        /// ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int channels = tex.format == TextureFormat.RGB24 ? 3 : 4;
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + tex.width * channels];
                for (int y = tex.height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < tex.width; x++)
                    {
                        Color c = tex.GetPixel(x, y);
                        for (int k = 0; k < channels; k++) row[1 + x * channels + k] = (byte)Math.Round(Math.Clamp(k == 0 ? c.r : k == 1 ? c.g : k == 2 ? c.b : c.a, 0f, 1f) * 255f);
                    }
                    zlib.Write(row);
                }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, tex.width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), tex.height);
            header[8] = 8; header[9] = (byte)(channels == 3 ? 2 : 6);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", compressed.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var bytes = new byte[8 + data.Length + 4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, bytes, 4); data.CopyTo(bytes, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= bytes[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8 + data.Length), ~crc);
            png.Write(bytes);
        }
    }
}
