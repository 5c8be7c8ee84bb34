// Stand-in for the PlayStation Mobile SDK: the enums of Sce.PlayStation.Core.Graphics, with the SDK's values.
using System;

namespace Sce.PlayStation.Core.Graphics
{
    public enum PixelFormat : uint
    {
        None = 0, Rgba = 1, RgbaH = 2, Rgba4444 = 3, Rgba5551 = 4, Rgb565 = 5, LuminanceAlpha = 6, LuminanceAlphaH = 7,
        Luminance = 8, LuminanceH = 9, Alpha = 10, AlphaH = 11, Depth16 = 12, Depth24 = 13, Depth16Stencil8 = 14, Depth24Stencil8 = 15
    }

    public enum DrawMode : ushort
    {
        Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4, TriangleFan = 5
    }

    /// <summary>
    /// Bits 8-11 give the component type (1 float, 2 half, 6 short, 7 ushort, 8 byte, 9 ubyte),
    /// bits 0-3 the component count less one; bit 12 marks normalised forms.
    /// </summary>
    public enum VertexFormat : uint
    {
        None = 0, Float = 256, Float2 = 257, Float3 = 258, Float4 = 259, Half = 512, Half2 = 513, Half3 = 514, Half4 = 515,
        Short = 1536, Short2 = 1537, Short3 = 1538, Short4 = 1539, UShort = 1792, UShort2 = 1793, UShort3 = 1794, UShort4 = 1795,
        Byte = 2048, Byte2 = 2049, Byte3 = 2050, Byte4 = 2051, UByte = 2304, UByte2 = 2305, UByte3 = 2306, UByte4 = 2307,
        ShortN = 5632, Short2N = 5633, Short3N = 5634, Short4N = 5635, UShortN = 5888, UShort2N = 5889, UShort3N = 5890, UShort4N = 5891,
        ByteN = 6144, Byte2N = 6145, Byte3N = 6146, Byte4N = 6147, UByteN = 6400, UByte2N = 6401, UByte3N = 6402, UByte4N = 6403
    }

    [Flags]
    public enum EnableMode : uint
    {
        None = 0, ScissorTest = 1, CullFace = 2, Blend = 4, DepthTest = 8, PolygonOffsetFill = 16, StencilTest = 32, Dither = 64, All = 127
    }

    public enum BlendFuncMode : byte
    {
        Add = 0, Subtract = 1, ReverseSubtract = 2
    }

    public enum BlendFuncFactor : byte
    {
        Zero = 0, One = 1, SrcColor = 2, OneMinusSrcColor = 3, SrcAlpha = 4, OneMinusSrcAlpha = 5,
        DstColor = 6, OneMinusDstColor = 7, DstAlpha = 8, OneMinusDstAlpha = 9, SrcAlphaSaturate = 10
    }

    public enum TextureFilterMode : byte
    {
        Nearest = 0, Linear = 1, Disabled = 2
    }

    public enum TextureWrapMode : byte
    {
        ClampToEdge = 0, Repeat = 1
    }
}
