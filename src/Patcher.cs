/*
 * Brings the folder `bas` in line with a signed file list from the patch server. `Run` repeats
 * `Round` while a `Stale` signal reports that the server's files changed mid-way. `Round` verifies
 * the manifest and first updates the running executable if its hash differs. It then compares
 * local files against sizes and a size/mtime hash cache, checks free space, and downloads each
 * wrong or missing file into a hash-tagged `.part` file before swapping it in. The fields `done`
 * and `total` carry overall byte progress through `Download`, `Resume` and `FetchInto`, and `need`
 * keeps the last space estimate for error texts.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelmeNex;

internal sealed class Patcher
{
    private static string[] L => Texts.L;
    private readonly IUi ui;
    private readonly string bas;
    private readonly string cachePath;
    /// <summary>
    /// Holds the built-in default until a `Round` completes; only then is it set to the manifest's
    /// `launch` value.
    /// </summary>
    public string Launch = "Taltevel.exe";
    private readonly Conn conn = new();
    private long done;
    private long total;
    /// <summary>
    /// Estimated space still required, in GB (bytes / 1e9), kept for `DiskError`'s message; it
    /// stays 0 until `CheckSpace` runs with pending files, hence the 0.1 floor there.
    /// </summary>
    private double need;

    public Patcher(IUi ui, string bas)
    {
        this.ui = ui;
        this.bas = bas;
        this.cachePath = Path.Combine(bas, "UserData", "patcher_cache.json");
    }

    // ---------------------------------------------------------------
    // Pfade
    // ---------------------------------------------------------------
    private string SafePath(string rel)
    {
        // Resolves a manifest-relative path under `bas` or throws `PatchError`. Null, empty,
        // rooted paths, paths containing ':' or a ".." segment (after treating both slash kinds
        // alike), and paths resolving outside `bas` all fail. For example, "data/../x" is refused
        // even though it would land inside `bas`.
        string? p = null;
        string[] norm = (rel ?? "").Replace('\\', '/').Split('/');
        try
        {
            if (!string.IsNullOrEmpty(rel) && !Path.IsPathRooted(rel))
            {
                p = Path.GetFullPath(Path.Combine(bas, rel));
            }
        }
        catch
        {
            p = null;
        }

        // The trailing separator keeps a sibling folder such as "bas2" from passing the prefix
        // test; the comparison is ordinal, so case must match exactly.
        string root = bas.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (p == null
            || rel.Contains(':')
            || norm.Contains("..")
            || !p.StartsWith(root, StringComparison.Ordinal))
        {
            throw new PatchError(L[7]);
        }

        return p;
    }

    // ---------------------------------------------------------------
    // Dateiliste: prüfen, parsen
    // ---------------------------------------------------------------
    private (JsonElement Root, List<FileEntry> Files) Manifest()
    {
        // Up to three attempts. A network or `Stale` error aborts at once, while a signature
        // mismatch or malformed JSON waits 2 s and fetches both files again. The `?t=` suffix with
        // the current Unix seconds makes each request URL differ.
        byte[] key = Convert.FromHexString(Cfg.PublicKey);
        for (int tries = 0; tries < 3; tries++)
        {
            byte[] raw;
            byte[] sigRaw;
            try
            {
                raw = conn.Fetch(Cfg.PatchPath + "manifest.json?t=" + (long)Clock.Unix);
                sigRaw = conn.Fetch(Cfg.PatchPath + "manifest.sig?t=" + (long)Clock.Unix);
            }
            catch (Exception e) when (e is NetError || e is Stale)
            {
                Log.Write("Dateiliste nicht geladen: " + e.Message);
                throw new PatchError(L[6]);
            }

            try
            {
                // The signature file is hex text; it is checked against the raw bytes before
                // anything is parsed, so no JSON is read from unverified data.
                var sig = Ed25519.Verify(key, raw,
                    Convert.FromHexString(Encoding.ASCII.GetString(sigRaw).Trim()));
                if (!sig) throw new FormatException("Signatur");
                var doc = JsonDocument.Parse(raw);
                // `Clone` gives a root element that does not depend on `doc`'s lifetime.
                var root = doc.RootElement.Clone();
                var list = new List<FileEntry>();
                foreach (var jf in root.GetProperty("files").EnumerateArray())
                {
                    // Each entry carries `p` (relative path), `s` (size in bytes), `h` (hex hash)
                    // and the optional flag `k`.
                    list.Add(new FileEntry
                    {
                        P = jf.GetProperty("p").GetString()!,
                        S = jf.GetProperty("s").GetInt64(),
                        H = jf.GetProperty("h").GetString()!,
                        K = jf.TryGetProperty("k", out var kv) && Truthy(kv),
                    });
                }

                return (root, list);
            }
            catch (Exception e) when (e is FormatException || e is JsonException
                                      || e is KeyNotFoundException || e is InvalidOperationException)
            {
                Log.Write("Signatur passt nicht, Versuch " + (tries + 1));
                Clock.Sleep(2.0);
            }
        }

        // Reached after three verification or parse failures in a row.
        throw new PatchError(L[7]);
    }

    /// <summary>
    /// `true`, a nonzero number or a non-empty string count as set; for example, the string "0" is
    /// set because it is non-empty. `false`, null, arrays and objects are not.
    /// </summary>
    private static bool Truthy(JsonElement k) => k.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => k.GetDouble() != 0,
        JsonValueKind.String => k.GetString()!.Length > 0,
        _ => false,
    };

    /// <summary>
    /// Missing or JSON null gives null, and strings are unwrapped. Any other kind comes back as raw
    /// JSON text, so the number 12 yields "12".
    /// </summary>
    private static string? Str(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e) || e.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
    }

    // ---------------------------------------------------------------
    // Prüfsummen-Liste
    // ---------------------------------------------------------------
    private Dictionary<string, CacheEntry> LoadCache()
    {
        // The cache file is a JSON object mapping manifest paths to [size, mtime in ns, hash].
        // Broken entries are skipped one by one. A missing or unreadable file, or a non-object
        // root, yields an empty cache, so every file gets hashed again.
        var cache = new Dictionary<string, CacheEntry>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(cachePath));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                try
                {
                    var a = prop.Value;
                    cache[prop.Name] = new CacheEntry
                    {
                        Size = a[0].GetInt64(),
                        Mtime = a[1].GetInt64(),
                        Hash = a[2].GetString()!,
                    };
                }
                catch
                {
                    // Einzelner Eintrag kaputt: bei der nächsten Suche neu prüfen.
                }
            }
        }
        catch
        {
            cache.Clear();
        }

        return cache;
    }

    private void SaveCache(Dictionary<string, CacheEntry> cache)
    {
        // Writes a `.tmp` file and only then replaces the real cache. Any error is swallowed,
        // since a lost cache only costs rehashing later.
        string tmp = cachePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var w = new Utf8JsonWriter(fs))
            {
                w.WriteStartObject();
                foreach (var kv in cache)
                {
                    w.WriteStartArray(kv.Key);
                    w.WriteNumberValue(kv.Value.Size);
                    w.WriteNumberValue(kv.Value.Mtime);
                    w.WriteStringValue(kv.Value.Hash);
                    w.WriteEndArray();
                }

                w.WriteEndObject();
            }

            Paths.Replace(tmp, cachePath);
        }
        catch
        {
        }
    }

    // ---------------------------------------------------------------
    // Ablauf
    // ---------------------------------------------------------------
    public void Run()
    {
        // Runs the whole update. `PatchError` and `SelfUpdated` pass through to the caller.
        Log.Write("Start " + Cfg.UserAgent + " (" + Cfg.Build + ") in " + bas);

        Paths.Remove(Path.Combine(bas, "config.exe"));
        // Only `Stale` restarts a round: the connection is closed and `Cfg.StaleWait` elapses
        // before the manifest is fetched again.
        for (int round = 0; round < 3; round++)
        {
            try
            {
                Round();
                Log.Write("Fertig");
                return;
            }
            catch (Stale e)
            {
                Log.Write("Dateiliste veraltet: " + e.Message);
                conn.Close();
                ui.Status(L[0], false);
                Clock.Sleep(Cfg.StaleWait);
            }
        }

        // Three rounds in a row hit a changed file list.
        throw new PatchError(L[9]);
    }

    private void Round()
    {
        // One pass: manifest, self-update, scan, space check, downloads, version file.
        ui.Status(L[0], false);
        ui.Progress(0, "");
        var (root, files) = Manifest();
        string? name = Str(root, "name");
        Log.Write("Dateiliste " + (name ?? "None") + " (" + files.Count + " Dateien)");
        if (!string.IsNullOrEmpty(name))
        {
            ui.Version(name);
        }

        string launch = Str(root, "launch") ?? "Taltevel.exe";
        // Result discarded; the call only makes the round fail before any download if `launch`
        // escapes `bas`.
        SafePath(launch);

        var cache = LoadCache();
        // The running executable's entry is matched case-insensitively on its relative path with
        // forward slashes and removed from `files`, so `Scan` and the downloads never touch the
        // running file.
        string? me = Paths.SelfExe();
        if (me != null)
        {
            string rel = Path.GetRelativePath(bas, me).Replace('\\', '/');
            var m = files.FirstOrDefault(f => f.P.ToLowerInvariant() == rel.ToLowerInvariant());
            if (m != null)
            {
                files = files.Where(f => !ReferenceEquals(f, m)).ToList();
                // On a hash mismatch `SelfUpdate` either throws `SelfUpdated` after starting the
                // new executable or returns after a failed swap, in which case patching goes on
                // with the old one.
                if (Paths.Sha256(me, null) != m.H)
                {
                    // Ersetzt den eigenen Prozess durch den neuen.
                    SelfUpdate(me, m);
                }
            }
        }

        var todo = Scan(files, cache);
        // Drops the connection left from the manifest fetch before the downloads start.
        conn.Close();
        CheckSpace(todo);
        // `total` is the byte sum of all pending files and `done` grows per finished file, so
        // progress reads `done` plus the current file's bytes, out of `total`.
        total = todo.Sum(f => f.S);
        done = 0;
        Log.Write(Texts.Fmt("%d Dateien zu laden, %.1f MB", todo.Count, total / 1e6));
        try
        {
            for (int i = 0; i < todo.Count; i++)
            {
                Download(todo[i], i + 1, todo.Count, cache);
                done += todo[i].S;
                // Saved after each file so a later run does not rehash what already arrived.
                SaveCache(cache);
            }
        }
        finally
        {
            // The `finally` block also saves the cache when a download throws, keeping the files
            // completed so far.
            conn.Close();
            ui.Idle();
            SaveCache(cache);
        }

        try
        {
            Directory.CreateDirectory(Path.Combine(bas, "UserData"));
            long v = 0;
            // Accepts a number or a numeric string; a non-numeric string throws, and the catch
            // below then skips writing the file. Without the property, 0 is written.
            if (root.TryGetProperty("version", out var ve))
            {
                v = ve.ValueKind == JsonValueKind.Number
                    ? (long)ve.GetDouble()
                    : long.Parse(ve.GetString()!);
            }

            File.WriteAllText(Path.Combine(bas, "UserData", "taltevel_version.txt"), v.ToString());
        }
        catch
        {
            // Anzeige, kein Grund zum Abbruch.
        }

        // Set only here, after every file is in place.
        Launch = launch;
        ui.Progress(1, "");
        ui.Status(L[2], false);
    }

    // ---------------------------------------------------------------
    // Selbstupdate
    // ---------------------------------------------------------------
    private void SelfUpdate(string me, FileEntry entry)
    {
        // Progress for this single download is reset to the executable's size. A throwaway
        // dictionary keeps the real cache untouched, and the new file lands next to the old one as
        // `.new`.
        this.total = entry.S;
        this.done = 0;
        string neu = me + ".new";
        Download(entry, 1, 1, new Dictionary<string, CacheEntry>(), neu);
        conn.Close();
        string old = me + ".old";
        // If a previous `.old` cannot be removed, a name tagged with the process id is used
        // instead.
        Paths.Remove(old);
        if (File.Exists(old))
        {
            old = me + "." + Environment.ProcessId + ".old";
        }
        var swapped = false;
        // Loads every referenced assembly into the process before the executable file is moved
        // away.
        Preload();
        try
        {
            // Order matters: first the current file moves to `.old`, then `.new` moves into its
            // place. `swapped` records that the original is gone, so the rollback knows to restore
            // it.
            RetryReplace(me, old);
            swapped = true;
            RetryReplace(neu, me);
            // The single-instance lock is released before the new process starts so that process
            // can take it.
            Instance.Release();
            var ps = new ProcessStartInfo(me) { WorkingDirectory = bas, UseShellExecute = false };
            Process.Start(ps)?.Dispose();
        }
        catch (Exception e) when (Paths.IsDiskError(e) || e is System.ComponentModel.Win32Exception)
        {
            Log.Write("Selbst-Update fehlgeschlagen: " + e.GetType().Name + ": " + e.Message);
            if (swapped)
            {
                try
                {
                    // Rollback moves whatever now sits at `me` back to `.new`, then `.old` back to
                    // `me`. The lock is then retaken and the method returns so the round
                    // continues.
                    if (File.Exists(me)) Paths.Replace(me, neu);
                    Paths.Replace(old, me);
                }
                catch (Exception e2) when (Paths.IsDiskError(e2))
                {
                    Log.Write("Zurueckholen fehlgeschlagen: " + e2.GetType().Name + ": " + e2.Message);
                }
            }
            Instance.Acquire(bas);
            return;
        }
        Log.Write("Selbst-Update installiert");
        // Signals the caller that the new executable is running; `Run` does not catch it.
        throw new SelfUpdated();
    }

    private static void Preload()
    {
        // Depth-first walk over the reference graph, starting from all loaded assemblies. Names
        // already seen are skipped and load failures are ignored.
        var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
        var q = new Stack<System.Reflection.Assembly>(AppDomain.CurrentDomain.GetAssemblies());
        while (q.Count > 0)
        {
            foreach (var n in q.Pop().GetReferencedAssemblies())
            {
                if (!loaded.Add(n.Name)) continue;
                try { q.Push(System.Reflection.Assembly.Load(n)); } catch { }
            }
        }
    }

    private static void RetryReplace(string src, string dst, double seconds = 5.0)
    {
        // Retries every 500 ms for up to `seconds` (default 5) on disk errors other than
        // not-found. Not-found and non-disk errors propagate at once, and after the deadline the
        // last error is rethrown.
        double until = Clock.Now + seconds;
        while (true)
        {
            try
            {
                Paths.Replace(src, dst);
                break;
            }
            catch (Exception e) when (Paths.IsDiskError(e) && !Paths.IsNotFound(e))
            {
                if (Clock.Now >= until) throw;
                Thread.Sleep(500);
            }
        }
    }

    // ---------------------------------------------------------------
    // Abgleich: fehlend, Größe, Prüfsumme
    // ---------------------------------------------------------------
    private List<FileEntry> Scan(List<FileEntry> files, Dictionary<string, CacheEntry> cache)
    {
        // Sorts each file into a stage. Missing files are queued. Existing `K` files are kept
        // whatever their content. A size mismatch is queued. A cache hit with the same size and
        // mtime compares the cached hash without reading the file. Everything else is hashed
        // below.
        var todo = new List<FileEntry>();
        var check = new List<(FileEntry f, string full, FileInfo info)>();
        foreach (var f in files)
        {
            string full = SafePath(f.P);
            var info = new FileInfo(full);
            // A directory at the path counts as present; its size is taken as 0, so it is queued
            // unless the entry's size is 0.
            if (!info.Exists && !Directory.Exists(full))
            {
                todo.Add(f);
                continue;
            }

            if (f.K)
            {
                continue;
            }

            long size = info.Exists ? info.Length : 0;
            if (size != f.S)
            {
                todo.Add(f);
                continue;
            }

            if (cache.TryGetValue(f.P, out var c) && c.Size == size
                && c.Mtime == Paths.MtimeNs(info))
            {
                if (c.Hash != f.H)
                {
                    todo.Add(f);
                }

                continue;
            }

            check.Add((f, full, info));
        }

        // Floored to 1 so the fraction below never divides by zero when every file to hash is
        // empty.
        long all = check.Sum(x => x.info.Length);
        if (all == 0)
        {
            all = 1;
        }

        long got = 0;
        double last = 0;
        double start = Clock.Now;
        foreach (var (f, full, info) in check)
        {
            string sum;
            try
            {
                sum = Paths.Sha256(full, n =>
                {
                    got += n;
                    double now = Clock.Now;
                    // Progress updates are limited to about ten per second.
                    if (now - last > 0.1)
                    {
                        last = now;
                        double frac = (double)got / all;
                        ui.Progress(frac, null);
                        ui.Status(Texts.Fmt(L[11], (int)(frac * 100)), false);
                    }
                });
            }
            catch (Exception e) when (Paths.IsDiskError(e))
            {
                // Wir lesen ohne Sperren; Wenn das trotzdem schief geht, wird sie geladen.
                Log.Write("Pruefen nicht moeglich " + f.P + ": " + e.GetType().Name + ": " + e.Message);
                todo.Add(f);
                continue;
            }

            // The hash is cached even when it does not match, so an unchanged wrong file is not
            // reread next time but is still queued.
            cache[f.P] = new CacheEntry { Size = info.Length, Mtime = Paths.MtimeNs(info), Hash = sum };
            if (sum != f.H)
            {
                todo.Add(f);
            }

            // The cache is also written every 5 s of hashing, not only at the end.
            if (Clock.Now - start > 5.0)
            {
                start = Clock.Now;
                SaveCache(cache);
            }
        }

        SaveCache(cache);
        return todo;
    }

    private void CheckSpace(List<FileEntry> todo)
    {
        if (todo.Count == 0)
        {
            return;
        }

        // Sums each file's growth over its current size, never below zero, then adds the largest
        // file, because a whole `.part` copy exists beside the old file until the swap. Example: a
        // 100 MB file replacing 80 MB plus a new 50 MB file gives 20 + 50 + 100 = 170 MB.
        long need = 0;
        foreach (var f in todo)
        {
            var info = new FileInfo(SafePath(f.P));
            need += Math.Max(0, f.S - (info.Exists ? info.Length : 0));
        }

        need += todo.Max(f => f.S);
        this.need = need / 1e9;
        long free;
        try
        {
            free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(bas))!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            // If the drive cannot be queried, the check is skipped and downloading proceeds.
            return;
        }

        if (free < need)
        {
            Log.Write("Speicher: frei " + free + ", noetig " + need);
            throw new PatchError(Texts.Fmt(L[13], this.need));
        }
    }

    // ---------------------------------------------------------------
    // Laden
    // ---------------------------------------------------------------
    private PatchError DiskError(Exception e)
    {
        Log.Write("Dateifehler: " + e.GetType().Name + ": " + e.Message);
        // Uses the low 16 bits of `HResult`. Codes 39 and 112 get the same text as `CheckSpace`
        // with `need` (at least 0.1). Access exceptions and codes 5, 32 and 33 get `L[14]`, and
        // anything else gets `L[9]`.
        int win32 = e.HResult & 0xFFFF;
        if (win32 == 39 || win32 == 112)
        {
            return new PatchError(Texts.Fmt(L[13], Math.Max(need, 0.1)));
        }

        if (e is UnauthorizedAccessException || win32 == 5 || win32 == 32 || win32 == 33)
        {
            return new PatchError(L[14]);
        }

        return new PatchError(L[9]);
    }

    private void Show(int n, int count, string name)
    {
        ui.Status(Texts.Fmt(L[1], name, n, count), false);
    }

    private void Download(FileEntry f, int n, int count, Dictionary<string, CacheEntry> cache, string? target = null)
    {
        // A `target` path (used by `SelfUpdate`) replaces the manifest destination and also skips
        // the cache update at the end.
        string full = target ?? SafePath(f.P);
        string name = f.P.Replace('\\', '/').Split('/').Last();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // The `.part` name carries the first 12 hex digits of the expected hash, so a partial
            // file from a different file version is never resumed. `CleanParts` deletes those
            // other partial files.
            string part = full + "." + f.H.Substring(0, 12) + ".part";
            CleanParts(full, part);
            Show(n, count, name);
            var state = Resume(part, f);
            string url = Cfg.PatchPath + "files/" + Paths.Quote(f.P);
            // `tries` counts network failures and resets when an attempt advanced at least
            // `Cfg.ProgressReset` bytes. It throws at `Cfg.MaxTries` and switches `Conn.Fallback`
            // on the third. The wait is 2^tries seconds capped at `Cfg.BackoffMax`, so 2 s after
            // the first failure and 4 s after the second.
            int tries = 0;
            int mismatch = 0;
            while (true)
            {
                if (state.Got < f.S)
                {
                    long before = state.Got;
                    try
                    {
                        FetchInto(url, part, f, state);
                    }
                    catch (NetError e)
                    {
                        conn.Close();
                        ui.Idle();
                        if (state.Got - before >= Cfg.ProgressReset)
                        {
                            tries = 0;
                        }

                        tries++;
                        Log.Write(f.P + " bei " + state.Got + "/" + f.S + ": " + e.Message + " (Versuch " + tries + ")");
                        if (tries >= Cfg.MaxTries)
                        {
                            throw new PatchError(L[6]);
                        }

                        if (tries == 3)
                        {
                            Conn.Fallback("Downloadabbrueche");
                        }

                        ui.Status(Texts.Fmt(L[12], tries, Cfg.MaxTries - 1), false);
                        Clock.Sleep(Math.Min(Cfg.BackoffMax, Math.Pow(2, tries)));
                        Show(n, count, name);
                        continue;
                    }
                }

                // Checked against the hash of every byte of the part, including the resumed
                // prefix.
                if (state.Hex() == f.H)
                {
                    try
                    {
                        Swap(part, full);
                        break;
                    }
                    catch (Exception e) when (Paths.IsNotFound(e))
                    {
                        Log.Write("Teil-Datei verschwunden (Virenscanner?): " + f.P);
                    }
                }
                else
                {
                    Log.Write("Pruefsumme falsch: " + f.P);
                }

                // A wrong hash or a vanished part file means deleting it and starting from an
                // empty file. The second such failure throws `Stale`, so `Run` fetches a fresh
                // manifest.
                Paths.Remove(part);
                mismatch++;
                if (mismatch >= 2)
                {
                    throw new Stale(f.P);
                }

                state = new DlState();
                File.Create(part).Dispose();
            }
        }
        catch (Exception e) when (Paths.IsDiskError(e))
        {
            // Disk exceptions become a `PatchError` with a text from `DiskError`.
            throw DiskError(e);
        }

        if (target == null)
        {
            var info = new FileInfo(full);
            cache[f.P] = new CacheEntry { Size = info.Length, Mtime = Paths.MtimeNs(info), Hash = f.H };
        }
    }

    private static void CleanParts(string full, string keep)
    {
        string dir = Path.GetDirectoryName(full)!;
        string pre = Path.GetFileName(full) + ".";
        foreach (var ent in Directory.EnumerateFileSystemEntries(dir))
        {
            var nm = Path.GetFileName(ent);
            if (nm.StartsWith(pre, StringComparison.Ordinal)
                && nm.EndsWith(".part", StringComparison.Ordinal)
                && ent != keep)
            {
                Paths.Remove(ent);
            }
        }
    }

    private DlState Resume(string part, FileEntry f)
    {
        // A part larger than the expected size is discarded, and a missing one is created empty
        // with a fresh state. Otherwise the existing bytes are rehashed in 1 MiB blocks to rebuild
        // the running hash and `Got`, so the download continues after them.
        var st = new DlState();
        var info = new FileInfo(part);
        long prefix = info.Exists ? info.Length : -1;
        if (prefix > f.S)
        {
            Paths.Remove(part);
            prefix = -1;
        }

        if (prefix < 0)
        {
            File.Create(part).Dispose();
            return st;
        }

        double lastui = 0;
        using (var input = new FileStream(part, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite))
        {
            var buf = new byte[1 << 20];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                st.H.AppendData(buf, 0, n);
                st.Got += n;
                double now = Clock.Now;
                if (now - lastui > 0.1)
                {
                    lastui = now;
                    ui.FileProgress(done + st.Got, total, 0);
                }
            }
        }

        Log.Write("Setze fort: " + f.P + " bei " + st.Got + "/" + f.S);
        return st;
    }

    private void FetchInto(string url, string part, FileEntry f, DlState st)
    {
        // Requests from offset `st.Got`. A 206 reply must report a start equal to `Got` and a
        // total equal to the file size. A different total throws `Stale`. A missing range or a
        // wrong start empties the part and throws `NetError`, so `Download` retries from zero.
        long size = f.S;
        using var resp = conn.Get(url, st.Got, 1);
        FileMode mode;
        if (resp.Status == (int)HttpStatusCode.PartialContent)
        {
            var range = resp.M.Content.Headers.ContentRange;
            bool valid = range != null && range.From.HasValue && range.Length.HasValue;
            if (!valid || range!.From != st.Got || range.Length != size)
            {
                conn.Close();
                if (valid && range!.Length != size)
                {
                    throw new Stale(f.P);
                }

                st.H.Dispose();
                st.H = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                st.Got = 0;
                File.Create(part).Dispose();
                throw new NetError("Content-Range passt nicht");
            }

            mode = FileMode.Append;
        }
        else
        {
            // A non-206 reply is taken as the whole file. A length other than the expected size
            // means `Stale`, and otherwise the hash and count restart while `FileMode.Create`
            // truncates the part.
            var length = resp.M.Content.Headers.ContentLength;
            if (length != null && length != size)
            {
                conn.Close();
                throw new Stale(f.P);
            }

            st.H.Dispose();
            st.H = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            st.Got = 0;
            mode = FileMode.Create;
        }

        double t0 = Clock.Now;
        double lastUi = t0;
        double lastChk = t0;
        long start = st.Got;
        long chkGot = st.Got;
        var buf = new byte[Cfg.Chunk];
        using (var dst = new FileStream(part, mode, FileAccess.Write, FileShare.Read))
        {
            while (st.Got < size)
            {
                int n;
                try
                {
                    // Reads are capped at the bytes still missing, so the part never grows past
                    // the expected size.
                    n = resp.Read(buf, (int)Math.Min(Cfg.Chunk, size - st.Got));
                }
                catch (Exception e) when (Conn.IsNet(e))
                {
                    throw new NetError(e is OperationCanceledException
                        ? "timed out" : e.GetType().Name + ": " + e.Message);
                }

                // A read of 0 bytes before the file is complete counts as a broken connection.
                if (n == 0)
                {
                    throw new NetError("Verbindung vorzeitig beendet");
                }

                dst.Write(buf, 0, n);
                st.H.AppendData(buf, 0, n);
                st.Got += n;
                double now = Clock.Now;
                if (now - lastUi > 0.1)
                {
                    lastUi = now;
                    // Speed in MB/s, with elapsed time floored at 0.3 s to avoid huge readings
                    // just after the start.
                    ui.FileProgress(done + st.Got, total,
                        (st.Got - start) / Math.Max(0.3, now - t0) / 1e6);
                }

                // Once per `Cfg.SlowWindow` seconds, a gain below `Cfg.SlowBytes` counts as a
                // network failure and goes through `Download`'s retry.
                if (now - lastChk > Cfg.SlowWindow)
                {
                    if (st.Got - chkGot < Cfg.SlowBytes)
                    {
                        throw new NetError("zu langsam");
                    }

                    lastChk = now;
                    chkGot = st.Got;
                }
            }
        }

        ui.FileProgress(done + st.Got, total,
            (st.Got - start) / Math.Max(0.3, Clock.Now - t0) / 1e6);
        conn.Used = Clock.Now;
    }

    private void Swap(string part, string full)
    {
        // Clears the read-only flag on the old file, then tries `RetryReplace` for 5 s. A
        // not-found error goes back to `Download`, which restarts the part.
        ui.Idle();
        try
        {
            if (File.Exists(full))
            {
                File.SetAttributes(full, File.GetAttributes(full) & ~FileAttributes.ReadOnly);
            }
        }
        catch (Exception e) when (Paths.IsDiskError(e))
        {
        }
        try
        {
            RetryReplace(part, full);
            return;
        }
        catch (Exception e) when (Paths.IsDiskError(e) && !Paths.IsNotFound(e))
        {
            Log.Write("Gesperrt: " + full + " (" + e.GetType().Name + ": " + e.Message + ")");
        }

        // While the file stays locked, `L[8]` is shown with the flag set and the replace is
        // retried every second until `Cfg.LockWait` ends, then `PatchError` is thrown.
        ui.Status(L[8], true);
        double until = Clock.Now + Cfg.LockWait;
        while (Clock.Now < until)
        {
            Thread.Sleep(1000);
            try
            {
                Paths.Replace(part, full);
                ui.Status("", false);
                return;
            }
            catch (Exception e) when (Paths.IsDiskError(e) && !Paths.IsNotFound(e))
            {
            }
        }

        throw new PatchError(L[8]);
    }
}
