using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    /// <summary>
    /// P/Invoke of the C runtime (msvcrt.dll; Mono maps msvcrt to libc on Linux)
    /// </summary>
    public static class MSVCRT
    {
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        public static extern unsafe void* MemCpy(void* dest, void* src, ulong count);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        public static extern IntPtr MemCpy(IntPtr dest, IntPtr src, ulong count);
    }
}
