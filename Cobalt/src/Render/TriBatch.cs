using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Cobalt.Render
{
    /// <summary>
    /// Triangles are queued in CPU arrays and drawn with one indexed DrawArrays per Flush.
    /// Positions are transformed to screen pixels and UVs normalised as each reservation is
    /// committed, so the transforms may change freely between draws; texture, blend, wrap and clip
    /// changes flush first, and Flush applies them to the GraphicsContext before drawing.
    /// </summary>
    public class TriBatch : IDisposable
    {
        // Indices are 1.5 times the vertices, the ratio of a quad (4 vertices, 6 indices), so a
        // request clamped to an empty batch keeps whole quads.
        public const int MaxVerts   = 4096;
        public const int MaxIndices = 6144;

        private GraphicsContext   gx;
        private VertexBuffer      vb;
        private ShaderProgram     shd;
        private Vertex[]          vVerts;
        private ushort[]          vIndices;
        private Texture2D         white;

        private int numVerts, numIndices;
        private Size screenSize;
        private Matrix4 projection = Matrix4.Identity;
        private Matrix3x3A transform = Matrix3x3A.Identity;
        private Matrix3x3A rootTransform = Matrix3x3A.Identity;
        private Matrix3x3A fullTransform = Matrix3x3A.Identity;
        private Texture2D texture;
        private float invTexW = 1, invTexH = 1;
        private BlendMode blendMode;
        private WrapMode wrapMode;
        private List<Rectangle> clips = new List<Rectangle>();

        public TriBatch(GraphicsContext gx)
        {
            this.gx = gx;

            this.vVerts = new Vertex[MaxVerts];
            this.vIndices = new ushort[MaxIndices];

            // This layout must match Vertex: a Float2 position, a Float2 UV, then a UByte4N color,
            // bound to aPos, aUv and aColor below.
            this.vb = new VertexBuffer(MaxVerts, MaxIndices, VertexFormat.Float2, VertexFormat.Float2, VertexFormat.UByte4N);
            this.shd = new ShaderProgram("/Application/shaders/TriBatch.cgx");
            this.shd.SetAttributeBinding(0, "aPos");
            this.shd.SetAttributeBinding(1, "aUv");
            this.shd.SetAttributeBinding(2, "aColor");
            this.shd.SetUniformBinding(0, "uMtx");

            this.white = Texture2D.CreateWhiteTexture();
            this.texture = this.white;
        }

        public void Dispose()
        {
            if (this.vb == null) return;
            this.vb.Dispose();
            this.vb = null;
            shd.Dispose();
            shd = null;
            white.Dispose();
            white = null;
        }

        /// <summary>
        /// Physical pixels, origin top-left, y down; the projection maps them onto the viewport.
        /// </summary>
        public Size ScreenSize
        {
            set
            {
                Flush();
                this.screenSize = value;
                this.projection = Matrix4.Ortho(0, value.Width, value.Height, 0, -1, 1);
            }
        }

        public BlendMode BlendMode
        {
            get { return this.blendMode; }
            set { if (value != this.blendMode) { Flush(); this.blendMode = value; } }
        }

        /// <summary>
        /// Null binds a white texture, so untextured geometry draws in its vertex color.
        /// </summary>
        public Texture2D Texture
        {
            set
            {
                if (value == null) value = this.white;
                if (value == this.texture) return;
                Flush();
                this.texture = value;
                this.invTexW = 1.0f / value.Width;
                this.invTexH = 1.0f / value.Height;
            }
        }

        public WrapMode WrapMode
        {
            set { if (value != this.wrapMode) { Flush(); this.wrapMode = value; } }
        }

        // No flush is needed for the transforms because ReleaseBuffer applies them on the CPU.
        public Matrix3x3A Transform
        {
            get { return this.transform; }
            set { SetTransform(ref value); }
        }

        public void SetTransform(ref Matrix3x3A m)
        {
            this.transform = m;
            Matrix3x3A.Multiply(ref this.rootTransform, ref this.transform, out this.fullTransform);
        }

        /// <summary>
        /// Applied outside Transform: vertex → RootTransform × Transform → screen pixels.
        /// </summary>
        public Matrix3x3A RootTransform
        {
            get { return this.rootTransform; }
            set
            {
                this.rootTransform = value;
                Matrix3x3A.Multiply(ref this.rootTransform, ref this.transform, out this.fullTransform);
            }
        }

        /// <summary>
        /// Clip rectangles are in screen pixels; each push is intersected with the one below it.
        /// </summary>
        public void PushClipRect(Rectangle rc)
        {
            Flush();
            if (this.clips.Count != 0)
                rc.ClipTo(this.clips[this.clips.Count - 1]);
            this.clips.Add(rc);
        }

        public void PopClipRect()
        {
            Flush();
            this.clips.RemoveAt(this.clips.Count - 1);
        }

        public Rectangle? GetClipRect()
        {
            if (this.clips.Count == 0) return null;
            return this.clips[this.clips.Count - 1];
        }

        /// <summary>
        /// Flush draws with whatever buffer and shader are bound, so these must still be bound at
        /// End.
        /// </summary>
        public void Begin()
        {
            this.gx.SetViewport(0, 0, this.screenSize.Width, this.screenSize.Height);
            this.gx.SetVertexBuffer(0, this.vb);
            this.gx.SetShaderProgram(this.shd);
        }

        public void End()
        {
            Flush();
        }

        /// <summary>
        /// src is in texels of the bound texture; an empty src draws untextured.
        /// </summary>
        public void DrawRect(RectangleF dest, RectangleF src, Rgba color)
        {
            if (src.Width == 0 && src.Height == 0)
                Texture = null;

            Vertex[] verts;
            int vertStart, indexStart;
            ushort[] indices;
            GetBuffer(4, 2, out verts, out vertStart, out indices, out indexStart);

            verts[vertStart].Pos = new Vec2(dest.X, dest.Y);  // tl
            verts[vertStart].Uv  = new Vec2(src.X, src.Y);
            verts[vertStart + 1].Pos = new Vec2(dest.X + dest.Width, dest.Y);  // tr
            verts[vertStart + 1].Uv  = new Vec2(src.X + src.Width, src.Y);
            verts[vertStart + 2].Pos = new Vec2(dest.X + dest.Width, dest.Y + dest.Height);  // br
            verts[vertStart + 2].Uv  = new Vec2(src.X + src.Width, src.Y + src.Height);
            verts[vertStart + 3].Pos = new Vec2(dest.X, dest.Y + dest.Height);  // bl
            verts[vertStart + 3].Uv  = new Vec2(src.X, src.Y + src.Height);
            for (int i = 0; i < 4; i++)
                verts[vertStart + i].Cl = color;

            indices[indexStart + 0] = 0; indices[indexStart + 1] = 1; indices[indexStart + 2] = 2;
            indices[indexStart + 3] = 0; indices[indexStart + 4] = 2; indices[indexStart + 5] = 3;

            ReleaseBuffer(4, 2);
        }

        /// <summary>
        /// Reserves room for numVerts vertices and numTris triangles, flushing first if they don't
        /// fit. The caller writes from vertStart and indexStart, with indices relative to
        /// vertStart, then commits with ReleaseBuffer.
        /// </summary>
        public void GetBuffer(int numVerts, int numTris, out Vertex[] verts, out int vertStart, out ushort[] indices, out int indexStart)
        {
            if (this.numVerts + numVerts > MaxVerts || this.numIndices + numTris * 3 > MaxIndices)
                Flush();

            verts = this.vVerts;
            vertStart = this.numVerts;
            indices = this.vIndices;
            indexStart = this.numIndices;
        }

        /// <summary>
        /// As above, but a request larger than an empty batch is cut down to what fits; the caller
        /// draws the rest with further requests.
        /// </summary>
        public void GetBuffer(ref int numVerts, ref int numTris, out Vertex[] verts, out int vertStart, out ushort[] indices, out int indexStart)
        {
            GetBuffer(numVerts, numTris, out verts, out vertStart, out indices, out indexStart);
            if (numVerts > MaxVerts) numVerts = MaxVerts;
            if (numTris > MaxIndices / 3) numTris = MaxIndices / 3;
        }

        /// <summary>
        /// Commits the reservation: positions go through RootTransform × Transform to screen
        /// pixels, UVs are divided by the texture size, and indices are rebased by vertStart.
        /// </summary>
        public void ReleaseBuffer(int numVertsUsed, int numTrisUsed)
        {
            int vEnd = this.numVerts + numVertsUsed;
            for (int i = this.numVerts; i < vEnd; i++)
            {
                this.fullTransform.MulPoint(ref this.vVerts[i].Pos);
                this.vVerts[i].Uv.X *= this.invTexW;
                this.vVerts[i].Uv.Y *= this.invTexH;
            }

            int iEnd = this.numIndices + numTrisUsed * 3;
            for (int i = this.numIndices; i < iEnd; i++)
                this.vIndices[i] += (ushort)this.numVerts;

            this.numVerts = vEnd;
            this.numIndices = iEnd;
        }

        private void Flush()
        {
            if (this.numIndices == 0) return;
            this.vb.SetVertices(this.vVerts, 0, 0, this.numVerts);
            this.vb.SetIndices(this.vIndices, 0, 0, this.numIndices);

            this.shd.SetUniformValue(0, ref this.projection);

            var tex = this.texture.PsTexture;
            tex.SetWrap(this.wrapMode == WrapMode.Clamp ? TextureWrapMode.ClampToEdge : TextureWrapMode.Repeat);
            this.gx.SetTexture(0, tex);

            switch (this.blendMode)
            {
                case BlendMode.PremultipliedAlpha:
                    this.gx.Enable(EnableMode.Blend);
                    this.gx.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.OneMinusSrcAlpha);
                    break;
                case BlendMode.Alpha:
                    this.gx.Enable(EnableMode.Blend);
                    this.gx.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.OneMinusSrcAlpha);
                    break;
                case BlendMode.Additive:
                    this.gx.Enable(EnableMode.Blend);
                    this.gx.SetBlendFunc(BlendFuncMode.Add, BlendFuncFactor.SrcAlpha, BlendFuncFactor.One);
                    break;
                default:
                    this.gx.Disable(EnableMode.Blend);
                    break;
            }

            // The scissor has its origin at the bottom left, so y is flipped against the screen.
            if (this.clips.Count != 0)
            {
                var rc = this.clips[this.clips.Count - 1];
                this.gx.Enable(EnableMode.ScissorTest);
                this.gx.SetScissor(rc.X, this.screenSize.Height - rc.Y - rc.Height, rc.Width, rc.Height);
            }
            else
                this.gx.Disable(EnableMode.ScissorTest);

            this.gx.DrawArrays(DrawMode.Triangles, 0, this.numIndices);

            this.numVerts = 0;
            this.numIndices = 0;
        }

        public struct Vertex
        {
            public Vec2 Pos;
            public Vec2 Uv;
            public Rgba Cl;
        }
    }
}
