/*
 * Declares two user32 functions for code that works on raw window handles; with CharSet.Unicode
 * the title text is passed as UTF-16.
 */
using System;
using System.Runtime.InteropServices;

namespace Launcher
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string text);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
