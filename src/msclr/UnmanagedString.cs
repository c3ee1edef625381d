/*
 * Copies a managed string into unmanaged UTF-16 memory, writes the pointer to the caller's
 * location, and frees the memory on Dispose or finalization. The caller's pointer is valid only
 * until then; Release clears the handle, so a second Dispose frees nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace msclr
{
namespace interop
{
    internal class UnmanagedString : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnmanagedString(char** _to_object, string _from_object)
        {
            // StringToHGlobalUni null-terminates the copy; a null string gives IntPtr.Zero, which
            // Release skips.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        ~UnmanagedString()
        {
            Dispose(false);
        }

        private void Release()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
                _ip = IntPtr.Zero;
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
