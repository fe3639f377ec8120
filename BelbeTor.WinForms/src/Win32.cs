/*
 * Declares the entry points of a native helper library that creates, destroys and swaps an OpenGL
 * context for a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace BelbeTor
{
    public static class Win32
    {
        private const string MyDLLWin32 = "BelbeTor.WinForms.WGL.dll";

        /// <summary>
        /// On success the native call writes the new context into phRC; on failure
        /// GetLastWin32Error can report why.
        /// </summary>
        [DllImport(MyDLLWin32, SetLastError = true)]
        public static extern bool SetupWin32Context(IntPtr hWnd, ref IntPtr phRC);
        [DllImport(MyDLLWin32)]
        public static extern void DestroyWin32Context(IntPtr hRC);
        [DllImport(MyDLLWin32)]
        public static extern bool Win32SwapBuffers();
    }
}
