/*
 * Copies a fixed byte table into memory allocated with execute, read and write access, then wraps
 * that memory in a delegate that takes one byte array. Callers can then run the bytes against a
 * buffer they supply. The constructor allocates and copies, and it works only in a 32-bit process.
 * GetCpudId pins the caller's buffer for the length of one call and runs the code. Dispose frees
 * the memory and drops the delegate, after which GetCpudId throws.
 */
using System;
using System.Runtime.InteropServices;

namespace SolneNo.Update.UpdateControl.Util
{
    internal class CpuSerial : IDisposable
    {
        [Flags]
        public enum MemoryProtection : uint
        {
            EXECUTE = 0x10,
            EXECUTE_READ = 0x20,
            EXECUTE_READWRITE = 0x40,
            EXECUTE_WRITECOPY = 0x80,
            NOACCESS = 0x01,
            READONLY = 0x02,
            READWRITE = 0x04,
            WRITECOPY = 0x08,
            GUARD_Modifierflag = 0x100,
            NOCACHE_Modifierflag = 0x200,
            WRITECOMBINE_Modifierflag = 0x400,
        }


        [Flags]
        private enum AllocationType : uint
        {
            COMMIT = 0x1000,
            RESERVE = 0x2000,
            RESET = 0x80000,
            LARGE_PAGES = 0x20000000,
            PHYSICAL = 0x400000,
            TOP_DOWN = 0x100000,
            WRITE_WATCH = 0x200000
        }

        /// <summary>
        /// These bytes are run as native code through the delegate, so any change to them changes
        /// what the call does to the caller's buffer.
        /// </summary>
        private static readonly byte[] x86CpuIdBytes = new byte[]
            {
              0x55,
              0x8B, 0xEC,
              0x83,0xEC, 0x0C,
              0x53,
              0xC7, 0x45, 0xF4, 0x00, 0x00, 0x00, 0x00,
              0xC7, 0x45, 0xF8, 0x00, 0x00, 0x00, 0x00,
              0xC7, 0x45, 0xFC, 0x00, 0x00, 0x00, 0x00,
              0x33, 0xC0,
              0xB8, 0x01, 0x00, 0x00, 0x00,
              0x0F, 0xA2,
              0x89, 0x45, 0xFC,
              0xB8, 0x03, 0x00, 0x00, 0x00,
              0x0F, 0xA2,
              0x89, 0x55, 0xF8,
              0x89, 0x4D, 0xF4,
              0x8B, 0x45, 0x08,
              0x8B, 0x4D, 0xFC,
              0x89, 0x08,
              0xB8, 0x01, 0x00, 0x00, 0x00,
              0x5B,
              0x8B, 0xE5,
              0x5D,
              0xC3
        };

        private IntPtr _codePointer = IntPtr.Zero;


        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, AllocationType flAllocationType, MemoryProtection flProtect);


        [DllImport("kernel32")]
        private static extern bool VirtualFree(IntPtr lpAddress, UInt32 dwSize, UInt32 dwFreeType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CpuIDDelegate(byte[] buffer);


        private CpuIDDelegate _cpuIdDelg;

        public CpuSerial()
        {
            byte[] codeBytes;


            codeBytes = x86CpuIdBytes;


            // A process whose pointers are not 4 bytes gets NotSupportedException before any
            // memory is allocated, so nothing needs freeing in that case.
            if (IntPtr.Size != 4)
            {
                throw new NotSupportedException();
            }

            // One region the size of the table is reserved and committed in a single call; execute
            // access is what lets the delegate call run it.
            _codePointer = VirtualAlloc(IntPtr.Zero,
                                        new UIntPtr((uint)codeBytes.Length),
                                        AllocationType.COMMIT | AllocationType.RESERVE,
                                        MemoryProtection.EXECUTE_READWRITE);

            Marshal.Copy(codeBytes, 0, _codePointer, codeBytes.Length);

            // The calling convention comes from the Cdecl attribute on CpuIDDelegate.
            _cpuIdDelg = (CpuIDDelegate)Marshal.GetDelegateForFunctionPointer(_codePointer, typeof(CpuIDDelegate));
        }

        public void Dispose()
        {
            if (_codePointer != IntPtr.Zero)
            {
                // With MEM_RELEASE (0x8000) the size must be 0, which frees the whole region
                // VirtualAlloc reserved; clearing the pointer makes a second Dispose do nothing.
                VirtualFree(_codePointer, 0, 0x8000);
                _codePointer = IntPtr.Zero;
                _cpuIdDelg = null;
            }
        }

        internal void GetCpudId(byte[] cpudIdBytes)
        {
            // A null delegate means Dispose has run.
            if (_cpuIdDelg == null)
            {
                throw new ObjectDisposedException("GetCpu");
            }

            // Starting from the default handle lets the finally block free only a handle that
            // Alloc actually created.
            GCHandle pinnedBuffer = new GCHandle();
            try
            {
                // Pinning keeps the array from moving while the native code writes into it.
                pinnedBuffer = GCHandle.Alloc(cpudIdBytes, GCHandleType.Pinned);
                _cpuIdDelg(cpudIdBytes);
            }
            finally
            {
                if (pinnedBuffer != default(GCHandle))
                {
                    pinnedBuffer.Free();
                }
            }

        }
    }
}
