#if NETFRAMEWORK
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace PelmeNex;

// What net48 lacks and Polyfill leaves out. Declared in PelmeNex, so these win over Polyfill's.
enum HighDpiMode { DpiUnaware }

/// <summary>Lets SocketsHttpHandler's settings compile; HttpClientHandler does the work.</summary>
sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
    public TimeSpan PooledConnectionIdleTimeout { get; set; }
}

static class Compat
{
    // net48 processes are DPI-unaware unless a manifest says otherwise.
    extension(Application) { public static bool SetHighDpiMode(HighDpiMode mode) => true; }

    extension(nint) { public static nint Zero => IntPtr.Zero; }

    // The program's own exe, not the host (mono) that runs it.
    extension(Environment) { public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location; }

    // Only GetHashAndReset exists; DlState.Hex() is the last use of each hash.
    public static byte[] GetCurrentHash(this IncrementalHash h) => h.GetHashAndReset();
}
#endif
