/*
 * Batches colored 2D lines and draws them through a vertex buffer and shader. DrawLine applies the
 * current Transform to both end points on the CPU and stores them in an array holding up to
 * MaxBatch lines. Flush uploads the stored vertices, sets the projection and a white color
 * uniform, and draws them as a line list. Begin binds the buffer and shader that Flush draws with,
 * and End flushes the lines that remain.
 */
using System;
using Cobalt.Base;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Memory;

namespace Cobalt.Render
{
    public class WireBatch : IDisposable
    {
        public const int MaxBatch = 1024;

        private GraphicsContext   gx;
        private VertexBuffer      vb;
        private ShaderProgram     shd;
        private Vertex[]          vVerts;

        private int numLines;
        private Matrix4 projection = Matrix4.Identity;
        private Matrix3x3A transform = Matrix3x3A.Identity;

        public WireBatch(GraphicsContext gx)
        {
            this.gx = gx;

            this.vVerts = new Vertex[2 * MaxBatch];

            this.vb = new VertexBuffer(2 * MaxBatch, VertexFormat.Float2, VertexFormat.UByte4N);
            this.shd = new ShaderProgram("/Application/shaders/WireBatch.cgx");
            this.shd.SetAttributeBinding(0, "aPos");
            this.shd.SetAttributeBinding(1, "aColor");
            this.shd.SetUniformBinding(0, "uMtx");
            this.shd.SetUniformBinding(1, "uColor");
        }

        public void Dispose()
        {
            if (this.vb == null) return;
            this.vb.Dispose();
            this.vb = null;
            shd.Dispose();
            shd = null;
        }

        public Matrix4 Projection
        {
            get { return this.projection; }
            // The projection is a uniform read at flush time, so queued lines are drawn with the
            // old one first. Transform needs no flush because it is applied when each line is
            // added.
            set { Flush(); this.projection = value; }
        }

        public Matrix3x3A Transform
        {
            get { return this.transform; }
            set { this.transform = value; }
        }

        public void Begin()
        {
            this.gx.SetVertexBuffer(0, this.vb);
            this.gx.SetShaderProgram(this.shd);
        }

        public void End()
        {
            Flush();
        }

        public void DrawLine(Vec2 start, Vec2 end, Rgba cl)
        {
            // A full batch of 1024 lines (2048 vertices) is drawn before the new line is stored.
            if (this.numLines == MaxBatch) Flush();

            int i = this.numLines * 2;
            start = this.transform.MulPoint(start);
            end   = this.transform.MulPoint(end);
            this.vVerts[i].Pos = start;
            this.vVerts[i].Cl  = cl;
            this.vVerts[i + 1].Pos = end;
            this.vVerts[i + 1].Cl  = cl;
            this.numLines++;
        }

        private void Flush()
        {
            if (this.numLines == 0) return;
            int numVerts = this.numLines * 2;
            this.vb.SetVertices(this.vVerts, 0, 0, numVerts);

            this.shd.SetUniformValue(0, ref this.projection);
            Vector4 cl = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
            this.shd.SetUniformValue(1, ref cl);

            this.gx.DrawArrays(DrawMode.Lines, 0, numVerts);

            this.numLines = 0;
        }

        /// <summary>
        /// Field order matches the buffer's formats: a Float2 position, then a UByte4N color.
        /// </summary>
        private struct Vertex
        {
            public Vec2 Pos;
            public Rgba Cl;
        }
    }
}
