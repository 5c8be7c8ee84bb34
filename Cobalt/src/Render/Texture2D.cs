/*
 * Two-dimensional texture whose size and level count come straight from the PSM texture; PsTexture
 * hides the base property with a typed cast. CreateWhiteTexture builds a 1×1 opaque white texture
 * directly, without a loader.
 */
using Cobalt.Data;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Cobalt.Render
{
    public class Texture2D : Texture
    {
        public Sce.PlayStation.Core.Graphics.Texture2D PsTexture { get { return (Sce.PlayStation.Core.Graphics.Texture2D)this.tex; } }
        public int Width    { get { return this.tex.Width; } }
        public int Height   { get { return this.tex.Height; } }
        public int NumLevels { get { return this.tex.LevelCount; } }

        public static Texture2D CreateWhiteTexture()
        {
            var tex = new Sce.PlayStation.Core.Graphics.Texture2D(1, 1, true, PixelFormat.Rgba);
            tex.SetPixels(0, new Rgba[1] { new Rgba(0xFF, 0xFF, 0xFF, 0xFF) });
            return new Texture2D() { tex = tex };
        }
    }
}
