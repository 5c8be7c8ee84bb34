using Sce.PlayStation.Core;

namespace Cobalt.Lua
{
    /// <summary>
    /// Scripts pass colours as numbers packed 0xRRGGBBAA.
    /// </summary>
    internal static class LuaColor
    {
        /// <summary>
        /// 0xFF000080 gives red 255 and alpha 128.
        /// </summary>
        public static Rgba ToRgba(uint packed)
        {
            return new Rgba((int)(packed >> 24), (int)(packed >> 16) & 0xFF, (int)(packed >> 8) & 0xFF, (int)packed & 0xFF);
        }
    }
}
