/*
 * Loads 2D textures from a packed resource into PSM textures. CanLoadFromStream and GetFormatInfo
 * accept the same seven uncompressed formats and throw for any other. ConstructResource picks the
 * resource type from the dimension byte, and LoadResource fills a Texture2D by uploading each mip
 * level from the resource buffer. The header gives dimension at byte 0 and format at bytes 1–2.
 * Width, height and level count are 16-bit values at bytes 5, 7 and 9.
 */
using System;
using Cobalt.Data;
using PackLoader = Cobalt.Data.PackLoader;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Cobalt.Render
{
    public class TextureLoader : ResourceLoader
    {
        /// <summary>
        /// Values up to 115 follow the DXGI format numbering, and values from 0x8000 up hold
        /// formats outside it. The enum is stored as ushort to match the 16-bit header field.
        /// </summary>
        private enum TextureFormat : ushort
        {
            Invalid	            = 0,
            Rgba32_Typeless	    = 1,
            Rgba32_Float	    = 2,
            Rgba32_UInt	        = 3,
            Rgba32_SInt	        = 4,
            Rgb32_Typeless	    = 5,
            Rgb32_Float	        = 6,
            Rgb32_UInt	        = 7,
            Rgb32_SInt	        = 8,
            Rgba16_Typeless	    = 9,
            Rgba16_Float        = 10,
            Rgba16_UNorm        = 11,
            Rgba16_UInt         = 12,
            Rgba16_SNorm        = 13,
            Rgba16_SInt         = 14,
            Rg32_Typeless       = 15,
            Rg32_Float          = 16,
            Rg32_UInt           = 17,
            Rg32_SInt           = 18,
            R32G8X24_Typeless   = 19,
            D32_Float_S8X24_UInt= 20,
            R32_Float_X8X24_Typeless = 21,
            X32_Typeless_G8X24_UInt = 22,
            Rgb10A2_Typeless    = 23,
            Rgb10A2_UNorm       = 24,
            Rgb10A2_UInt        = 25,
            Rg11B10_Float       = 26,
            Rgba8_Typeless      = 27,
            Rgba8_UNorm         = 28,
            Rgba8_UNorm_SRgb    = 29,
            Rgba8_UInt          = 30,
            Rgba8_SNorm         = 31,
            Rgba8_SInt          = 32,
            Rg16_Typeless       = 33,
            Rg16_Float          = 34,
            Rg16_UNorm          = 35,
            Rg16_UInt           = 36,
            Rg16_SNorm          = 37,
            Rg16_SInt           = 38,
            R32_Typeless        = 39,
            D32_Float           = 40,
            R32_Float           = 41,
            R32_UInt            = 42,
            R32_SInt            = 43,
            R24G8_Typeless      = 44,
            D24_UNorm_S8_UInt   = 45,
            R24_UNorm_X8_Typeless = 46,
            X24_Typeless_G8_UInt = 47,
            Rg8_Typeless        = 48,
            Rg8_UNorm           = 49,
            Rg8_UInt            = 50,
            Rg8_SNorm           = 51,
            Rg8_SInt            = 52,
            R16_Typeless        = 53,
            R16_Float           = 54,
            D16_UNorm           = 55,
            R16_UNorm           = 56,
            R16_UInt            = 57,
            R16_SNorm           = 58,
            R16_SInt            = 59,
            R8_Typeless         = 60,
            R8_UNorm            = 61,
            R8_UInt             = 62,
            R8_SNorm            = 63,
            R8_SInt             = 64,
            A8_UNorm            = 65,
            R1_UNorm            = 66,
            R9G9B9E5_SharedExp = 67,
            Rg8_Bg8_UNorm       = 68,
            Gr8_Gb8_UNorm       = 69,
            BC1_Typeless        = 70,
            BC1_UNorm           = 71,
            BC1_UNorm_SRgb      = 72,
            BC2_Typeless        = 73,
            BC2_UNorm           = 74,
            BC2_UNorm_SRgb      = 75,
            BC3_Typeless        = 76,
            BC3_UNorm           = 77,
            BC3_UNorm_SRgb      = 78,
            BC4_Typeless        = 79,
            BC4_UNorm           = 80,
            BC4_SNorm           = 81,
            BC5_Typeless        = 82,
            BC5_UNorm           = 83,
            BC5_SNorm           = 84,
            B5G6R5_UNorm        = 85,
            Bgr5A1_UNorm        = 86,
            Bgra8_UNorm         = 87,
            Bgrx8_UNorm         = 88,
            Rgb10_XR_Bias_A2_Unorm = 89,
            Bgra8_Typeless      = 90,
            Bgra8_UNorm_SRgb    = 91,
            Bgrx8_Typeless      = 92,
            Bgrx8_UNorm_SRgb    = 93,
            BC6H_Typeless       = 94,
            BC6H_UF16           = 95,
            BC6H_SF16           = 96,
            BC7_Typeless        = 97,
            BC7_UNorm           = 98,
            BC7_UNorm_SRgb      = 99,
            AYUV                = 100,
            Y410                = 101,
            Y416                = 102,
            NV12                = 103,
            P010                = 104,
            P016                = 105,
            _420_OPAQUE         = 106,
            YUY2                = 107,
            Y210                = 108,
            Y216                = 109,
            NV11                = 110,
            AI44                = 111,
            IA44                = 112,
            P8                  = 113,
            A8P8                = 114,
            Bgra4_UNorm         = 115,
            Pvr2                = 0x8000,
            Pvr2a               = 0x8001,
            Pvr4                = 0x8002,
            Pvr4a               = 0x8003,
            WebP                = 0x8004,
            WebPa               = 0x8005,
            Rgba4_UNorm         = 0x8010,
            R5G6B5_UNorm        = 0x8011,
            Rgb5A1_UNorm        = 0x8012,
            L8_UNorm            = 0x8013,
            La8_UNorm           = 0x8014,
            Rrrr8_Unorm         = 0x8015,
        };

        /// <summary>
        /// Returns false for every format GetFormatInfo maps; any other format throws here with the
        /// same message.
        /// </summary>
        public override bool CanLoadFromStream(ResourceInfo info)
        {
            TextureFormat format = (TextureFormat)info.Header.GetUInt16(1);
            
            switch (format) {
            case TextureFormat.Rgba8_UNorm:
            case TextureFormat.A8_UNorm:
            case TextureFormat.Rgba4_UNorm:
            case TextureFormat.R5G6B5_UNorm:
            case TextureFormat.Rgb5A1_UNorm:
            case TextureFormat.L8_UNorm:
            case TextureFormat.La8_UNorm:
                return false;

            default:
                throw new NotSupportedException("Unsupported texture format.");
            }
        }

        public override Resource ConstructResource(ResourceInfo info)
        {
            // Only dimension 2 is built; any other value throws.
            int dimension = info.Header[0];
            switch (dimension) {
            case 2: return new Texture2D();
            }
            throw new NotSupportedException();
        }

        public override void LoadResource(Resource res, PackLoader.ResourceStream data)
        {
            // Resources of other types are left unloaded.
            var tex2d = res as Texture2D;
            if (tex2d != null) {
                Load2D(tex2d, data);
            }
        }

        private void Load2D(Texture2D tex, PackLoader.ResourceStream data)
        {
            // Level data is read from the whole resource buffer starting at offset 0, not through
            // stream reads.
            byte[] bytes = data.Buffer;

            TextureFormat format = (TextureFormat)data.ResourceHeader.GetUInt16(1);
            int           width  = data.ResourceHeader.GetUInt16(5);
            int           height = data.ResourceHeader.GetUInt16(7);
            int           levels = data.ResourceHeader.GetUInt16(9);
            // A level count equal to Helpers.CountMips for the base size keeps all levels and
            // creates a mipmapped texture. Any other count loads only the base level.
            bool hasMipmaps = levels == Helpers.CountMips(width, height);
            if (!hasMipmaps) levels = 1;

            int blockSize, blockWidth, blockHeight;
            PixelFormat psmFormat = GetFormatInfo(format, out blockSize, out blockWidth, out blockHeight);

            var psmTex = new Sce.PlayStation.Core.Graphics.Texture2D(width, height, hasMipmaps, psmFormat);

            int offset = 0;
            // Levels are packed back to back with no padding. For a 64×32 Rgba8 texture, level 0
            // has a pitch of 256 and takes 8192 bytes. Level 1 (32×16) starts at offset 8192 with
            // a pitch of 128.
            for (int level = 0; level < levels; level++) {
                // Width and height are rounded up to whole blocks. Every format mapped here has
                // 1×1 blocks, so these equal the pixel size.
                int mipWidth  = (width + blockWidth - 1) / blockWidth;
                int mipHeight = (height + blockHeight - 1) / blockHeight;

                int mipPitch = mipWidth * blockSize;

                psmTex.SetPixels(level, bytes, offset, mipPitch);

                offset += mipWidth * mipHeight * blockSize;

                // Halving clamps at 1, so a 4×1 level is followed by 2×1 and then 1×1.
                width  = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
            }

            tex.tex = psmTex;
        }

        /// <summary>
        /// blockSize is the number of bytes per block; blockWidth and blockHeight give its size in
        /// pixels.
        /// </summary>
        private PixelFormat GetFormatInfo(TextureFormat format, out int blockSize, out int blockWidth, out int blockHeight)
        {
            switch (format) {
            case TextureFormat.Rgba8_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 4;
                return PixelFormat.Rgba;
            case TextureFormat.R5G6B5_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 2;
                return PixelFormat.Rgb565;
            case TextureFormat.Rgb5A1_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 2;
                return PixelFormat.Rgba5551;
            case TextureFormat.Rgba4_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 2;
                return PixelFormat.Rgba4444;
            case TextureFormat.L8_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 1;
                return PixelFormat.Luminance;
            case TextureFormat.A8_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 1;
                return PixelFormat.Alpha;
            case TextureFormat.La8_UNorm:
                blockWidth = 1;
                blockHeight = 1;
                blockSize = 2;
                return PixelFormat.LuminanceAlpha;
            default:
                throw new NotSupportedException("Unsupported texture format.");
            }
        }
    }
}
