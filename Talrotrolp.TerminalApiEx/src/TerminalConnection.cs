/*
 * Holds a native terminal connection handle and hands itself to
 * TerminalManager.DisposeTerminalConnection once, from Dispose or the finalizer, then zeroes the
 * handle.
 */
using System;
using System.Security;
using System.Security.Permissions;

namespace Talrotrolp.TerminalApiEx
{
    [SecuritySafeCritical]
    [PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
    internal class TerminalConnection : IDisposable
    {
        bool _disposed = false;

        internal TerminalConnection(IntPtr connection)
        {
            NativeTerminalConnection = connection;
        }

        ~TerminalConnection()
        {
            Dispose(false);
        }

        internal IntPtr NativeTerminalConnection { get; set;}

        internal bool IsDisposed
        {
            get { return _disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }

            // A zero handle skips the manager call, but the object is still marked disposed.
            if (NativeTerminalConnection != IntPtr.Zero)
            {
                TerminalManager.DisposeTerminalConnection(this);
                // Cleared only after the manager call, so the manager still sees the handle.
                NativeTerminalConnection = IntPtr.Zero;
            }

            _disposed = true;
         }
    }
}
