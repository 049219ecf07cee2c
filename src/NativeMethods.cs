/*
 * Declares the native library's entry points: one context struct that every call takes by
 * reference, an error struct delivered to a registered callback, and functions that take that
 * context with a user and pid. SymeLiaInit registers the callback; KeyExchange, Register and
 * WalkMaze return text through an out string, while Check, Free and Routine return only a code.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.AntiPiracy
{
    /// <summary>
    /// Entry points of the native SymeLia library. Every function returns an AntiPiracyErrorCode
    /// value, and an out string is a buffer that the native side allocates with malloc.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// DllImport resolves this bare name with the platform's own prefix and suffix, such as
        /// libSymeLia.so on Linux.
        /// </summary>
        const string Library = "SymeLia";

        /// <summary>
        /// Sequential layout keeps the fields in declared order to match the native struct, and the
        /// fixed buffers hold their 32 bytes inline rather than as pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct AP_CTX
        {
            public fixed byte server_key[32];
            public fixed byte hw_info[32];
            public ulong save_tscp;
            public uint routine_type;
            public IntPtr args1;
            public IntPtr args2;
            public IntPtr args3;
            public IntPtr args4;
            public IntPtr args5;
            public IntPtr args6;
            public IntPtr args_ret;
        }

        /// <summary>
        /// CharSet.Unicode keeps file_name as two-byte chars when the struct is marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public unsafe struct ErrorInfo
        {
            public fixed char file_name[260];
            public uint file_checksum;
            public uint memory_checksum;
            public uint crc32_a;
            public ulong crc32_tick_count_a;
            public uint new_crc32;
            public ulong new_crc32_tick_count;
            public IntPtr buffer;
            public uint buffer_length;
            public uint param;
        }

        /// <summary>
        /// Cdecl has to match the native caller. The delegate given to SymeLiaInit must stay
        /// referenced on the managed side while native code may call it, because the garbage
        /// collector does not track the native copy of the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AP_CALLBACK(uint errorCode, ref ErrorInfo error);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SymeLiaInit(ref AP_CTX ctx, AP_CALLBACK callback);

        /// <summary>
        /// CharSet.Unicode passes user, pid and text as UTF-16, and the out pointer comes back as a
        /// managed string.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int KeyExchange(ref AP_CTX ctx, string user, string pid, string text, out string cryptText);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int Register(ref AP_CTX ctx, string user, string pid, string text, out string serverText);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WalkMaze(ref AP_CTX ctx, string user, string pid, string text, out string cryptText);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int Check(ref AP_CTX ctx, string user, string pid);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int Free(ref AP_CTX ctx, string user, string pid);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int Routine(ref AP_CTX ctx, string user, string pid);
    }
}
