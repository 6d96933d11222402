using System;
using System.Runtime.InteropServices;

namespace Drawing.WindowsUsb
{
    public static class InteropHelper
    {
        /// <summary>
        /// An unmanaged HGlobal block that is freed on Dispose.
        /// </summary>
        public sealed class AutoIntPtr : IDisposable
        {
            private IntPtr _ptr;

            public AutoIntPtr(int size)
            {
                _ptr = Marshal.AllocHGlobal(size);
            }

            public static explicit operator IntPtr(AutoIntPtr p)
            {
                return p._ptr;
            }

            public void Dispose()
            {
                if (_ptr != IntPtr.Zero) Marshal.FreeHGlobal(_ptr);
                _ptr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Pins a byte array for as long as it is not disposed; adding an offset gives the address
        /// of that byte.
        /// </summary>
        public sealed class AutoPinnedPtr : IDisposable
        {
            private GCHandle _handle;

            public AutoPinnedPtr(byte[] data)
            {
                _handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            }

            public static IntPtr operator +(AutoPinnedPtr p, int offset)
            {
                return p._handle.AddrOfPinnedObject() + offset;
            }

            public void Dispose()
            {
                if (_handle.IsAllocated) _handle.Free();
            }
        }
    }
}
