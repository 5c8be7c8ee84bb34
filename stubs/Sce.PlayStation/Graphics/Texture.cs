// Stand-in for the PlayStation Mobile SDK: textures keep their size and level count; nothing is rendered, so pixels are not kept.
using System;
using System.Numerics;

namespace Sce.PlayStation.Core.Graphics
{
    /// <summary>
    /// Pixel buffers only hold the size, level count and format given at construction, and
    /// Texture2D works out that level count itself: with mipmaps, 256x128 gives 1 + Log2(256) = 9
    /// levels.
    /// </summary>
    public abstract class PixelBuffer : IDisposable
    {
        protected PixelBuffer(int width, int height, int levelCount, PixelFormat format)
        {
            Width = width;
            Height = height;
            LevelCount = levelCount;
            Format = format;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int LevelCount { get; private set; }
        public PixelFormat Format { get; private set; }

        public void Dispose()
        {
        }
    }

    public abstract class Texture : PixelBuffer
    {
        protected Texture(int width, int height, int levelCount, PixelFormat format)
            : base(width, height, levelCount, format)
        {
        }

        public void SetWrap(TextureWrapMode mode)
        {
        }

        public void SetFilter(TextureFilterMode mode)
        {
        }

        public void SetFilter(TextureFilterMode mag, TextureFilterMode min, TextureFilterMode mip)
        {
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// With mipmaps the chain runs down to 1x1.
        /// </summary>
        public Texture2D(int width, int height, bool mipmap, PixelFormat format)
            : base(width, height, mipmap ? 1 + BitOperations.Log2((uint)Math.Max(width, height)) : 1, format)
        {
        }

        public void SetPixels(int level, Array pixels)
        {
        }

        public void SetPixels(int level, Array pixels, int offset, int pitch)
        {
        }
    }
}
