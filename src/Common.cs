/*
 * Holds the shared pieces the rest of the patcher builds on: fixed settings in Cfg, a monotonic
 * clock and a wall clock, an append-only log under UserData, file helpers for hashing, moving,
 * deleting and percent-encoding paths, and the exception types that classify how a run failed. Log
 * resolves its folder through Paths.BaseDir when the class is first used, so the log sits in
 * UserData next to the running executable.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace PelmeNex;

static class Cfg
{
    public const string Server = "https://taltevel.example";
    public static string Host = "patch.taltevel.example";
    public static string PublicKey = "7ac458726f2b888928e143009d3af76f10c4804097c6ef13de09be6ce89f9c7e";
    public const string Discord = "https://discord.gg/EXAMPLE";
    public const string PatchPath = "/patch/";
    public const string UserAgent = "PelmeNex/2";
    public const string Build = "C# 3.0";
    public static int HttpPort = 80;
    public static double Timeout = 20, BackoffMax = 20;
    public const double IdleMax = 10;
    public static double SlowWindow = 30;
    public const double EyePeriod = 3.2;
    public const int MaxTries = 9;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 and 256 * 1024 is 262,144; once patcher.log grows past LogMax
    /// bytes, Log.Write starts it over.
    /// </summary>
    public const long ProgressReset = 1 << 20, LogMax = 256 * 1024;
    /// <summary>
    /// 64 &lt;&lt; 10 is 65,536 bytes.
    /// </summary>
    public const int Chunk = 64 << 10;
    public static long SlowBytes = 32768;
    public static double LockWait = 600, StaleWait = 5;
}

static class Clock
{
    /// <summary>
    /// Monotonic seconds from the high-resolution counter, unaffected by changes to the system
    /// clock; MainForm subtracts two readings to detect stalled downloads.
    /// </summary>
    public static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    public static double Unix => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    /// <summary>
    /// Negative durations become zero, so a deadline that has already passed returns at once
    /// instead of being rejected or read as an infinite wait.
    /// </summary>
    public static void Sleep(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, seconds)));
}

static class Log
{
    static readonly object Lock = new();
    public static string Base = Paths.BaseDir();

    public static void Write(string msg)
    {
        // Any failure, such as a locked or read-only folder, is swallowed so logging does not
        // raise to the caller.
        try
        {
            lock (Lock)
            {
                var p = Path.Combine(Base, "UserData", "patcher.log");
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // When the file is over LogMax, FileMode.Create truncates it and this entry
                // becomes its first line, keeping the log roughly bounded.
                var big = File.Exists(p) && new FileInfo(p).Length > Cfg.LogMax;
                using var fs = new FileStream(p, big ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg.Replace("\n", "\r\n") + "\r\n";
                var data = System.Text.Encoding.UTF8.GetBytes(line);
                fs.Write(data, 0, data.Length);
            }
        }
        catch { }
    }
}

static class Paths
{
    public static string? SelfExe() => Environment.ProcessPath;
    public static string BaseDir() => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    public static bool IsNotFound(Exception e) => e is FileNotFoundException or DirectoryNotFoundException;
    public static bool IsDiskError(Exception e) => e is IOException or UnauthorizedAccessException;

    public static void Replace(string src, string dst) => File.Move(src, dst, overwrite: true);

    public static void Remove(string path)
    {
        try { File.Delete(path); } catch { }
    }

    public static long MtimeNs(FileInfo fi)
        => (fi.LastWriteTimeUtc.ToFileTimeUtc() - 116444736000000000L) * 100;

    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Reads in 1 MiB blocks, and tick receives each block's byte count so callers can report
    /// progress; FileShare.ReadWrite lets hashing proceed while another handle has the file open
    /// for writing.
    /// </summary>
    public static string Sha256(string path, Action<int>? tick = null)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 << 10);
        var buf = new byte[1 << 20];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { h.AppendData(buf, 0, n); tick?.Invoke(n); }
        return Hex(h.GetHashAndReset());
    }

    /// <summary>
    /// Percent-encodes each UTF-8 byte except ASCII letters, digits and _.-~/, so slashes stay path
    /// separators; bytes of 0x80 and above always encode, e.g. "a b/ü" becomes "a%20b/%C3%BC".
    /// </summary>
    public static string Quote(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            var ch = (char)b;
            if ((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || "_.-~/".IndexOf(ch) >= 0)
                sb.Append(ch);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}

class PatchError(string msg) : Exception(msg);
class NetError(string msg) : Exception(msg);
class Stale(string msg) : Exception(msg);
class SelfUpdated : Exception;
