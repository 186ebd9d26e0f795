using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace PelmeNex;

#region ---------- Low-level I/O ----------

/// <summary>HttpClient-Antwort als Stream. Ein Dispose gibt Socket/Handle frei – schluckt keine Fehler.</summary>
sealed class Resp : IDisposable
{
    public readonly HttpResponseMessage M;
    public readonly Stream S;
    public Resp(HttpResponseMessage m) { M = m; S = m.Content.ReadAsStream(); }
    public int Status => (int)M.StatusCode;
    // Lesen streng mit dem normalen Timeout.
    public int Read(byte[] buf, int count)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Cfg.Timeout));
        return S.ReadAsync(buf.AsMemory(0, count), cts.Token).AsTask().GetAwaiter().GetResult();
    }
    public void Dispose() { try { S.Dispose(); } catch { } M.Dispose(); }
}

#endregion

#region ---------- Connection (cached HTTP client) ----------

/// <summary>Hält einen HttpClient; ist er länger als 10 s ungenutzt, wird er geschlossen und neu aufgebaut.</summary>
sealed class Conn
{
    HttpClient? client;
    public double Used;

    public static volatile bool UseHttps = true;   // false → HTTP auf Cfg.HttpPort
    public static void Fallback(object? why)
    { if (UseHttps) { UseHttps = false; Log.Write("Wechsel auf HTTP: " + why); } }

    static HttpClient Make() => new(new SocketsHttpHandler
    {
        UseProxy = false, AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None, UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(Cfg.Timeout),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(Cfg.IdleMax),
        MaxConnectionsPerServer = 1,   // eine TCP-Verbindung
    }) { Timeout = Timeout.InfiniteTimeSpan };   // eigener Per-Request-Watchdog

    /// <summary>Zertifikats-/TLS-Fehler → TLS ist kaputt: auf HTTP wechseln.</summary>
    static bool IsSsl(Exception e)
    { for (Exception? x = e; x != null; x = x.InnerException)
        if (x is AuthenticationException) return true; return false; }

    static string Describe(Exception e)
    {
        if (e is OperationCanceledException) return "timed out";
        StringBuilder b = new(e.GetType().Name + ": " + e.Message);
        for (var x = e.InnerException; x != null; x = x.InnerException) b.Append(" / ").Append(x.GetType().Name).Append(": ").Append(x.Message);
        return b.ToString();
    }   // Wurzelursache mit beschreiben

    /// <summary>Netzwerk-/Protokollfehler die einen neu aufgebauten Retry wert sind.</summary>
    public static bool IsNet(Exception e) => e is HttpRequestException or IOException or OperationCanceledException
        or SocketException or ObjectDisposedException;

    /// <summary>Öffnet eine GET-Antwort (200 oder 206); bis zu <paramref name="tries"/> Versuche mit Backoff
    /// und bei 404/416 <see cref="Stale"/>, zusätzlich TLS→HTTP-Fallback. Die Antwort streamt; Caller disposet.</summary>
    public Resp Get(string path, long offset = 0, int tries = 4)
    {
        string? last = null;
        for (int a = 0; a < tries;)
        {
            try
            {
                if (client != null && Clock.Now - Used > Cfg.IdleMax) Close();
                client ??= Make();
                string scheme = UseHttps ? "https://" : "http://";
                using var req = new HttpRequestMessage(HttpMethod.Get, scheme + Cfg.Host + (UseHttps ? "" : ":" + Cfg.HttpPort) + path);
                req.Headers.TryAddWithoutValidation("User-Agent", Cfg.UserAgent);
                if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);   // Resume ab offset
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Cfg.Timeout*2));   // Watchdog über Header + Status
                var r = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                Used = Clock.Now;
                int code = (int)r.StatusCode;
                if (code == 200 || code == 206) return new Resp(r);
                r.Dispose();
                if (code is 404 or 416) throw new Stale($"HTTP {code} {path}");
                last = "HTTP " + code;
            }
            catch (Exception e) when (IsSsl(e))
            { Close(); last = Describe(e); if (UseHttps) { Fallback(last); continue; } }
            catch (Exception e) when (IsNet(e)) { Close(); last = Describe(e); }
            a++;
            if (a == 2) Fallback(last);
            if (a < tries) Clock.Sleep(Math.Min(Cfg.BackoffMax, 1.0 + a*2));
        }
        throw new NetError(last ?? "");   // nie OperationCanceledException
    }

    /// <summary>GET, das die ganze Antwort in den Speicher liest; bis zu drei Versuche.</summary>
    public byte[] Fetch(string path)
    {
        string? last = null;
        for (int a = 0; a < 3; a++)
        {
            using var r = Get(path, 0, 4);
            try { var ms = new MemoryStream(); var buf = new byte[Cfg.Chunk]; int got;
                while ((got = r.Read(buf, buf.Length)) > 0) ms.Write(buf, 0, got);
                Used = Clock.Now; return ms.ToArray(); }
            catch (Exception e) when (IsNet(e)) { Close(); last = Describe(e); }
        }
        throw new NetError(last ?? "");
    }

    public void Close() { if (client != null) { try { client.Dispose(); } catch { } client = null; } }
}

#endregion
