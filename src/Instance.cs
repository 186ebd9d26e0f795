using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PelmeNex;

/// <summary>Single instance: click while running shows the open window instead of a second updater.</summary>
static class Instance
{
    const int ERROR_ALREADY_EXISTS = 183;
    const int SW_RESTORE = 9;
    static nint handle;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint CreateMutexW(nint attr, bool owner, string name);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowW(string cls, string title);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint w, int cmd);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint w);

    public static bool Acquire(string bas)
    {
        try
        {
            // Slash and case variants of one path give the same mutex name.
            string id = bas.Replace("/", "\\").ToLowerInvariant();
            string name = "Local\\PelmeNex_" + Paths.Hex(SHA1.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 16);
            // Wait briefly (up to 10 × 250 ms) for a predecessor to release the mutex.
            for (int i = 0; i < 10; i++)
            {
                // Not owned: the lock is that the named object exists, held open through the
                // stored handle.
                nint m = CreateMutexW(nint.Zero, false, name);
                // Read the error right after CreateMutexW, since ERROR_ALREADY_EXISTS means
                // another process still holds this name.
                if (m != nint.Zero && Marshal.GetLastWin32Error() != ERROR_ALREADY_EXISTS) { handle = m; return true; }
                // Close our handle to the existing mutex, or it keeps the object alive and every
                // retry would see it again.
                if (m != nint.Zero) CloseHandle(m);
                Thread.Sleep(250);
            }
            return false;
        }
        catch { return true; }   // on failure rather run twice than lock out
    }
    /// <summary>
    /// Clear the field before closing so a second call does nothing.
    /// </summary>
    public static void Release() { if (handle != nint.Zero) { nint h = handle; handle = nint.Zero; CloseHandle(h); } }
    public static void ShowOther()
    {
        try
        {
            // Look for another process of the same name that has a window; fall back to the window title.
            nint w = nint.Zero;
            using (var self = Process.GetCurrentProcess())
                foreach (var p in Process.GetProcessesByName(self.ProcessName))
                    using (p) if (p.Id != self.Id && p.MainWindowHandle != nint.Zero) w = p.MainWindowHandle;
            if (w == nint.Zero) w = FindWindowW("TkTopLevel", "Taltevel");
            if (w != nint.Zero) { ShowWindow(w, SW_RESTORE); SetForegroundWindow(w); }
        }
        catch { }
    }
}
