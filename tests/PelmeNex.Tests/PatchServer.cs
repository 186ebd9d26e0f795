/*
 * Runs a throwaway HTTP server on a free loopback port that serves a signed manifest and file
 * bodies from an in-memory map. It also points the static Cfg and Conn settings at itself, so each
 * test's Patcher talks to it over plain HTTP. Tests fill it with Serve or List, flip BadSignature
 * or IgnoreRange, and read Requests to see what the client fetched. A background thread answers
 * requests until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace PelmeNex.Tests;

/// <summary>A patch server on 127.0.0.1 for the tests: a signed file list and files that honour Range.</summary>
sealed class PatchServer : IDisposable
{
    readonly HttpListener http = new();
    /// <summary>
    /// A fresh Ed25519 key per server; its public half goes into Cfg.PublicKey, so only manifests
    /// signed here verify.
    /// </summary>
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>
    /// Only requests under /patch/files/ are logged, as the path, a space, then the Range header or
    /// nothing.
    /// </summary>
    public readonly List<string> Requests = new();   // path and Range of each file request
    public int Port;
    public bool BadSignature, IgnoreRange;

    public PatchServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        // These settings are static, so PatcherTests turns off parallel test runs for the
        // assembly.
        Conn.UseHttps = false;
        Cfg.Host = "127.0.0.1"; Cfg.HttpPort = Port;
        Cfg.PublicKey = Convert.ToHexString(key.GeneratePublicKey().GetEncoded());
        // Zeroing these keeps retries in failing tests from waiting.
        Cfg.StaleWait = 0; Cfg.BackoffMax = 0;
    }

    public static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>Lists entries (path, size, hash, extra JSON) as the manifest, signed with this server's key.</summary>
    public void List(string extra, params (string p, long s, string h, string more)[] files)
    {
        // Values are pasted into the JSON unescaped, so paths must not contain quotes or
        // backslashes; more is appended raw and must start with a comma.
        var items = files.Select(f => $"{{\"p\": \"{f.p}\", \"s\": {f.s}, \"h\": \"{f.h}\"{f.more}}}");
        // extra also goes in raw after version, for example ", \"launch\": \"Game.exe\"".
        var json = Encoding.UTF8.GetBytes($"{{\"name\": \"t1\", \"version\": 12{extra}, \"files\": [{string.Join(", ", items)}]}}");
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(json, 0, json.Length);
        var sig = signer.GenerateSignature();
        // Flips one bit after signing, so the bytes still look like a signature but fail
        // verification.
        if (BadSignature) sig[0] ^= 1;
        Files["/patch/manifest.json"] = json;
        // The signature is stored as uppercase hex text, not raw bytes.
        Files["/patch/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToHexString(sig));
    }

    /// <summary>Serves each file under /patch/files/ and lists it.</summary>
    public void Serve(string extra, params (string p, byte[] data)[] files)
    {
        foreach (var f in files) Files["/patch/files/" + f.p] = f.data;
        // Size and hash come from the served bytes, so the listing matches the body unless a test
        // swaps Files afterwards.
        List(extra, files.Select(f => (f.p, (long)f.data.Length, Sha(f.data), "")).ToArray());
    }

    void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the listener, which ends this thread.
            try { c = http.GetContext(); } catch { return; }
            // Disposing the response at the end of each pass sends it, including the 404 on
            // continue.
            using var r = c.Response;
            string path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath);
            // With IgnoreRange, a ranged request gets a plain 200 with the whole body.
            string? range = IgnoreRange ? null : c.Request.Headers["Range"];
            if (path.StartsWith("/patch/files/")) lock (Requests) Requests.Add(path + " " + range);
            if (!Files.TryGetValue(path, out var data)) { r.StatusCode = 404; continue; }
            // Only the open-ended form is parsed: "bytes=100000-" loses "bytes=" and the dash,
            // giving 100000.
            long from = range is null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
            if (range is not null)
            {
                r.StatusCode = 206;
                // For 300,000 bytes from 100000 this reads "bytes 100000-299999/300000".
                r.Headers["Content-Range"] = $"bytes {from}-{data.Length - 1}/{data.Length}";
            }
            r.ContentLength64 = data.Length - from;
            r.OutputStream.Write(data, (int)from, (int)(data.Length - from));
        }
    }

    public void Dispose() => http.Close();
}
