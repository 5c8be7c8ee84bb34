/*
 * Holds one counted reference to a pack record. The constructor adds a reference and Close
 * releases it once, after which the lookups throw ObjectDisposedException. The finalizer calls
 * Close if the handle was never closed.
 */
using System;
using Henchmen.Lua;

namespace Cobalt.Data
{
    public class PackHandle: IDataHandle, IDisposable
    {
        internal PackHandle(ResourceManager.PackRec pak)
        {
            this.pak = pak;
            pak.AddRef();
        }

        ~PackHandle()
        {
            Close();
        }

        public bool IsClosed => pak == null;

        public void Close()
        {
            if (pak == null) return;
            pak.Release();
            pak = null;
            // Reached only on the first close, so the finalizer is skipped once the reference has
            // been released.
            GC.SuppressFinalize(this);
        }

        void IDisposable.Dispose() => Close();

        public Pack GetPack()
        {
            if (pak == null) throw new ObjectDisposedException("PackHandle");
            // Blocks until the record reports loaded, so the returned Pack is ready to use.
            pak.WaitUntilLoaded();
            return pak.Pack;
        }

        public Resource GetResource(LString resName)
        {
            if (pak == null) throw new ObjectDisposedException("PackHandle");
            // Searches linearly and returns the first resource whose name matches, or null if none
            // does. It does not wait for loading first.
            foreach (var r in pak.Resources)
            {
                if (r.ResName == resName)
                    return r.GetResource();
            }
            return null;
        }

        public ResourceHandle GetResourceHandle(LString resName)
        {
            if (pak == null) throw new ObjectDisposedException("PackHandle");
            foreach (var r in pak.Resources)
            {
                if (r.ResName == resName)
                    return new ResourceHandle(r);
            }
            return null;
        }

        public bool Equals(PackHandle other)
        {
            // Compares record identity, so two handles to the same pack are equal. Two closed
            // handles both hold null and also compare equal.
            return other != null && pak == other.pak;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PackHandle);
        }

        public override int GetHashCode()
        {
            return pak == null ? 0 : pak.GetHashCode();
        }

        public bool IsLoaded => pak != null && pak.IsLoaded;
        public void WaitUntilLoaded()
        {
            if (pak == null) return;
            pak.WaitUntilLoaded();
        }

        private ResourceManager.PackRec pak;
    }
}
