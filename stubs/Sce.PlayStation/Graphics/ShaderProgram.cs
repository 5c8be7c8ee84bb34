// Stand-in for the PlayStation Mobile SDK: a shader program that takes its path without reading the
// file (nothing is rendered) and keeps only its uniform bindings.
using System;
using System.Collections.Generic;

namespace Sce.PlayStation.Core.Graphics
{
    public class ShaderProgram : IDisposable
    {
        private readonly Dictionary<string, int> uniforms = new Dictionary<string, int>();

        public ShaderProgram(string fileName)
        {
        }

        public void SetAttributeBinding(int index, string name)
        {
        }

        public void SetUniformBinding(int index, string name)
        {
            this.uniforms[name] = index;
        }

        /// <summary>
        /// -1 when no uniform is bound to the name.
        /// </summary>
        public int FindUniform(string name)
        {
            int index;
            return this.uniforms.TryGetValue(name, out index) ? index : -1;
        }

        public void SetUniformValue(int index, ref Matrix4 value)
        {
        }

        public void SetUniformValue(int index, ref Vector4 value)
        {
        }

        public void Dispose()
        {
        }
    }
}
