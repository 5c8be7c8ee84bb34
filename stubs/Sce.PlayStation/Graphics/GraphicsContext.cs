// Stand-in for the PlayStation Mobile SDK: a graphics context that renders nothing, on a screen of 960x544
// or the size that the environment variable PSM_SCREEN_SIZE gives as WIDTHxHEIGHT (544x960, say). It
// records each draw of a frame and keeps the draws of the last presented frame; SwapBuffers paces frames
// to 60 per second like the device's vsync.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Sce.PlayStation.Core.Graphics
{
    public class GraphicsContext : IDisposable
    {
        internal static readonly int ScreenWidth = ScreenSize(0, 960), ScreenHeight = ScreenSize(1, 544);

        /// <summary>
        /// The device has one context; the "screen" input line prints this one's draws.
        /// </summary>
        internal static GraphicsContext Current;

        private readonly VertexBuffer[] vertexBuffers = new VertexBuffer[4];
        private readonly Texture[] textures = new Texture[8];
        private List<DrawRecord> drawing = new List<DrawRecord>();
        private List<DrawRecord> presented = new List<DrawRecord>();
        private readonly Stopwatch sinceSwap = new Stopwatch();

        public GraphicsContext()
        {
            Screen = new FrameBuffer(ScreenWidth, ScreenHeight);
            Current = this;
        }

        public FrameBuffer Screen { get; private set; }

        private static int ScreenSize(int part, int unset)
        {
            string size = System.Environment.GetEnvironmentVariable("PSM_SCREEN_SIZE");
            return size == null ? unset : int.Parse(size.Split('x')[part], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The draws of the last presented frame, in order; replaced at each SwapBuffers.
        /// </summary>
        public IReadOnlyList<DrawRecord> PresentedDraws { get { return this.presented; } }

        public void SetClearColor(float r, float g, float b, float a) { }
        public void Clear() { }
        public void Enable(EnableMode mode) { }
        public void Enable(EnableMode mode, bool status) { }
        public void Disable(EnableMode mode) { }
        public void SetBlendFunc(BlendFuncMode mode, BlendFuncFactor srcFactor, BlendFuncFactor dstFactor) { }
        public void SetScissor(int x, int y, int w, int h) { }
        public void SetViewport(int x, int y, int w, int h) { }
        public void SetShaderProgram(ShaderProgram program) { }

        public void SetVertexBuffer(int index, VertexBuffer buffer)
        {
            this.vertexBuffers[index] = buffer;
        }

        public void SetTexture(int index, Texture texture)
        {
            this.textures[index] = texture;
        }

        /// <summary>
        /// With an index array, the vertices are the ones indices first..first+count-1 name.
        /// </summary>
        public void DrawArrays(DrawMode mode, int first, int count)
        {
            var draw = new DrawRecord { Mode = mode, VertexCount = count };
            if (this.textures[0] != null) {
                draw.TextureWidth = this.textures[0].Width;
                draw.TextureHeight = this.textures[0].Height;
            }
            VertexBuffer vb = this.vertexBuffers[0];
            for (int i = 0; i < count; i++) {
                int v = vb.IndexCount > 0 ? vb.Indices[first + i] : first + i;
                float x = vb.PosX[v], y = vb.PosY[v];
                if (i == 0 || x < draw.MinX) draw.MinX = x;
                if (i == 0 || x > draw.MaxX) draw.MaxX = x;
                if (i == 0 || y < draw.MinY) draw.MinY = y;
                if (i == 0 || y > draw.MaxY) draw.MaxY = y;
            }
            this.drawing.Add(draw);
        }

        /// <summary>
        /// Records a draw as DrawArrays would of two untextured triangles over the rectangle at screen
        /// pixel x,y of the given size; the UI toolkit's widgets are drawn so.
        /// </summary>
        internal void DrawRectangle(float x, float y, float width, float height)
        {
            this.drawing.Add(new DrawRecord { Mode = DrawMode.Triangles, VertexCount = 6, MinX = x, MaxX = x + width, MinY = y, MaxY = y + height });
        }

        public void SwapBuffers()
        {
            this.presented = this.drawing;
            this.drawing = new List<DrawRecord>();
            double wait = 1000.0 / 60 - this.sinceSwap.Elapsed.TotalMilliseconds;
            if (this.sinceSwap.IsRunning && wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            this.sinceSwap.Restart();
        }

        public void Dispose()
        {
        }
    }

    public class FrameBuffer
    {
        internal FrameBuffer(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    /// <summary>
    /// One DrawArrays call: TextureWidth and TextureHeight are 0 when no texture is bound; the Min and
    /// Max fields are the range of the drawn vertex positions as uploaded.
    /// </summary>
    public struct DrawRecord
    {
        public DrawMode Mode;
        public int VertexCount;
        public int TextureWidth, TextureHeight;
        public float MinX, MinY, MaxX, MaxY;

        /// <summary>
        /// For example "Triangles 6 texture 256x128 x 0..960 y 0..544", or "texture none".
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} texture {2} x {3}..{4} y {5}..{6}",
                Mode, VertexCount, TextureWidth == 0 ? "none" : TextureWidth + "x" + TextureHeight, MinX, MaxX, MinY, MaxY);
        }
    }
}
