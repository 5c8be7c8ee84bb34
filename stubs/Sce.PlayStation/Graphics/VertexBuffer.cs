// Stand-in for the PlayStation Mobile SDK: a vertex buffer that keeps the uploaded positions (its first
// vertex attribute, a Float format) and indices, so the GraphicsContext can record what each draw covers.
using System;
using Sce.PlayStation.Core.Memory;

namespace Sce.PlayStation.Core.Graphics
{
    public class VertexBuffer : IDisposable
    {
        private readonly VertexFormat[] formats;
        internal readonly float[] PosX, PosY;
        internal readonly ushort[] Indices;

        public VertexBuffer(int vertexCount, params VertexFormat[] formats)
            : this(vertexCount, 0, formats)
        {
        }

        public VertexBuffer(int vertexCount, int indexCount, params VertexFormat[] formats)
        {
            this.formats = formats;
            PosX = new float[vertexCount];
            PosY = new float[vertexCount];
            Indices = new ushort[indexCount];
        }

        public int VertexCount { get { return PosX.Length; } }
        public int IndexCount { get { return Indices.Length; } }

        /// <summary>
        /// All streams interleaved: each element of the array holds one vertex in format order.
        /// </summary>
        public void SetVertices(Array vertices)
        {
            SetVertices(vertices, 0, 0, VertexCount);
        }

        public void SetVertices(Array vertices, int to, int from, int count)
        {
            int stride = 0;
            foreach (VertexFormat f in this.formats) stride += SizeOf(f);
            Upload(vertices, stride, to, from, count);
        }

        public void SetVertices(int stream, Array vertices)
        {
            SetVertices(stream, vertices, 0, 0, VertexCount);
        }

        /// <summary>
        /// One stream only; positions are stream 0, so the others are not kept.
        /// </summary>
        public void SetVertices(int stream, Array vertices, int to, int from, int count)
        {
            if (stream == 0) Upload(vertices, SizeOf(this.formats[0]), to, from, count);
        }

        public void SetIndices(ushort[] indices)
        {
            SetIndices(indices, 0, 0, IndexCount);
        }

        public void SetIndices(ushort[] indices, int to, int from, int count)
        {
            Array.Copy(indices, from, Indices, to, count);
        }

        public void Dispose()
        {
        }

        // to, from and count are in vertices; the position sits at the start of each vertex.
        private void Upload(Array vertices, int stride, int to, int from, int count)
        {
            byte[] bytes = PinnedBytes.Of(vertices);
            bool hasY = ((int)this.formats[0] & 0xF) > 0;
            for (int i = 0; i < count; i++) {
                int at = (from + i) * stride;
                PosX[to + i] = BitConverter.ToSingle(bytes, at);
                PosY[to + i] = hasY ? BitConverter.ToSingle(bytes, at + 4) : 0;
            }
        }

        private static int SizeOf(VertexFormat f)
        {
            int type = ((int)f >> 8) & 0xF;
            return (((int)f & 0xF) + 1) * (type == 1 ? 4 : type >= 8 ? 1 : 2);
        }
    }
}
