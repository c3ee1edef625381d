/*
 * Attaches an existing window handle to a NativeWindow so its messages are routed through this
 * object. Each instance is keyed in the static managers table by an id from Module1.GetUniqueID.
 * GetByRef only finds an instance after InstallHooks succeeds. Dispose removes the table entry,
 * while UninstallHooks only releases the handle, so both are needed to drop a window fully.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleDor
{
    // Subclasses the host's chart window; the host holds it by the reference it is handed.
    class ManagedHookManager : NativeWindow, IDisposable
    {
        public static Dictionary<int, ManagedHookManager> managers = new Dictionary<int, ManagedHookManager>();
        private IntPtr _hWnd;
        private int unManagedRef;

        public ManagedHookManager(int hWnd)
        {
            this._hWnd = new IntPtr(hWnd);
            this.unManagedRef = Module1.GetUniqueID();
        }

        public int GetUnManagedRef()
        {
            return (unManagedRef);
        }

        public static ManagedHookManager GetByRef(int unManagedRef)
        {
            ManagedHookManager manager;
            managers.TryGetValue(unManagedRef, out manager);
            return (manager);
        }

        public int InstallHooks()
        {
            try
            {
                this.AssignHandle(_hWnd);
            }
            catch (Exception ex)
            {
                Globals.DebugMessage("InstallHooks: " + ex.Message);
                // A failed attach reports -1 and leaves the instance out of the table, so GetByRef
                // won't return it.
                return (-1);
            }
            managers[unManagedRef] = this;
            return (0);
        }

        public void UninstallHooks()
        {
            this.ReleaseHandle();
        }

        void IDisposable.Dispose()
        {
            managers.Remove(unManagedRef);
        }
    }
}
