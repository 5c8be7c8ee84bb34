/*
 * Base for engine textures that own a PSM texture. Unload disposes it and clears the field, so
 * Dispose, which calls Unload, can run more than once.
 */
using System;
using Cobalt.Data;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Cobalt.Render
{
    public abstract class Texture : Resource, IDisposable
    {
        internal Sce.PlayStation.Core.Graphics.Texture tex;

        public Sce.PlayStation.Core.Graphics.Texture PsTexture { get { return this.tex; } }

        protected internal override void Unload()
        {
            if (this.tex == null) return;
            this.tex.Dispose();
            this.tex = null;
        }

        public void Dispose()
        {
            this.Unload();
        }
    }
}
