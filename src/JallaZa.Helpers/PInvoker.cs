using System;
using System.Runtime.InteropServices;

namespace JallaZa.Helpers
{
    /// <summary>
    /// The user32 calls that single-instance start-up needs.
    /// </summary>
    public static class PInvoker
    {
        public const int HWND_BROADCAST = 0xffff;

        [DllImport("user32.dll")]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
