/*
 * Declares a P/Invoke binding to the Win32 SetWindowPos function in user32.dll, used to move or
 * resize a window by its handle.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace QopsModule.Helpers
{
    internal class WindowMover
    {
        // SetWindowPos
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);
    }
}
