/*
 * Wraps an unmanaged pointer so it is freed at most once, by Dispose or by the finalizer. Release
 * hands it to Module1.FreeMemory and then clears it, so later calls do nothing.
 */
using System;

namespace msclr
{
namespace interop
{
    internal class UnmanagedBuffer : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        ~UnmanagedBuffer()
        {
            Dispose(false);
        }

        private unsafe void Release()
        {
            if (_ptr != null)
            {
                Module1.FreeMemory(_ptr);
                _ptr = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Release();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
}
