/*
 * Runs a real Patcher against a PatchServer into a new temp game folder for each test and checks
 * the folder contents, the file requests made, and the PatchError message for each failure. Each
 * test builds its own server and folder, and Dispose removes both. Because the server rewrites
 * static settings, test parallelization is turned off for the whole assembly.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeNex.Tests;

/// <summary>
/// A UI that drops all progress and keeps only status texts, guarded by a lock on the list.
/// </summary>
sealed class RecordingUi : IUi
{
    public readonly List<string> Texts = new();
    public void Status(string text, bool error = false) { lock (Texts) Texts.Add(text); }
    public void Progress(double frac, string? speed = null) { }
    public void FileProgress(long got, long total, double mbps) { }
    public void Idle() { }
    public void Version(string name) { }
}

public class PatcherTests : IDisposable
{
    /// <summary>
    /// The game folder sits one level inside a unique folder, so a path that climbs out lands in a
    /// place the tests can inspect and Dispose deletes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "pelmenex-" + Guid.NewGuid().ToString("N"), "game");
    readonly PatchServer server = new();
    /// <summary>
    /// 300,000 bytes of i*7 truncated to a byte, large enough to split into a part and a rest.
    /// </summary>
    readonly byte[] big = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    readonly byte[] small = "hello"u8.ToArray();

    public PatcherTests() => Directory.CreateDirectory(dir);
    public void Dispose() { server.Dispose(); Directory.Delete(Path.GetDirectoryName(dir)!, true); }

    Patcher Run() { var p = new Patcher(new RecordingUi(), dir); p.Run(); return p; }
    /// <summary>
    /// Returns the PatchError message, which tests compare with entries of Texts.L.
    /// </summary>
    string Fail() => Assert.Throws<PatchError>(() => Run()).Message;
    // A part left by an earlier run: big.bin's first n bytes, named after its hash.
    void WritePart(int n) => File.WriteAllBytes(Path.Combine(dir, "big.bin." + PatchServer.Sha(big).Substring(0, 12) + ".part"), big.Take(n).ToArray());
    /// <summary>
    /// Reading the count also clears the log, so each call counts only requests since the last one.
    /// </summary>
    int FileRequests() { lock (server.Requests) { int n = server.Requests.Count; server.Requests.Clear(); return n; } }

    [Fact]
    public void BringsAFreshFolderUpToDateAndThenLoadsNothing()
    {
        // Covers a nested path and a name with a space, which the server unescapes from the URL.
        server.Serve(", \"launch\": \"Game.exe\"", ("data/big.bin", big), ("a b.txt", small));
        Assert.Equal("Game.exe", Run().Launch);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "data", "big.bin")));
        Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "a b.txt")));
        Assert.Equal("12", File.ReadAllText(Path.Combine(dir, "UserData", "taltevel_version.txt")));
        Assert.Equal(2, FileRequests());

        Run();
        // The second run finds both files matching and fetches nothing.
        Assert.Equal(0, FileRequests());
    }

    [Fact]
    public void FetchesAChangedFileAgain()
    {
        server.Serve("", ("data/big.bin", big));
        Run();
        string full = Path.Combine(dir, "data", "big.bin");
        var changed = (byte[])big.Clone();
        changed[1000] ^= 1;
        File.WriteAllBytes(full, changed);
        // Same size, one bit changed and a different write time; the run must still notice the
        // change and fetch it once.
        File.SetLastWriteTimeUtc(full, new DateTime(2020, 1, 1));
        FileRequests();
        Run();
        Assert.Equal(1, FileRequests());
        Assert.Equal(big, File.ReadAllBytes(full));
    }

    [Fact]
    public void ResumesAPartWithARangeRequest()
    {
        server.Serve("", ("big.bin", big));
        WritePart(100_000);
        Run();
        // Exactly one request, resuming at the part's length.
        Assert.Equal(["/patch/files/big.bin bytes=100000-"], server.Requests);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
    }

    [Fact]
    public void StartsOverWhenTheServerIgnoresTheRange()
    {
        server.IgnoreRange = true;
        server.Serve("", ("big.bin", big));
        WritePart(100_000);
        // The server answers with the whole file, and the result must still be exact, not the part
        // followed by the full body.
        Run();
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(dir, "big.bin")));
    }

    [Fact]
    public void KeepsAnExistingKEntryOnlyWhileKIsSet()
    {
        File.WriteAllText(Path.Combine(dir, "user.cfg"), "mine");
        File.WriteAllText(Path.Combine(dir, "other.cfg"), "mine");
        server.Files["/patch/files/user.cfg"] = server.Files["/patch/files/other.cfg"] = small;
        server.List("", ("user.cfg", small.Length, PatchServer.Sha(small), ", \"k\": 1"),
            ("other.cfg", small.Length, PatchServer.Sha(small), ", \"k\": 0"));
        Run();
        // Only other.cfg is fetched; user.cfg, marked k 1 and already present, is left as the user
        // wrote it.
        Assert.Equal(1, FileRequests());
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "user.cfg")));
        Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "other.cfg")));
    }

    [Fact]
    public void NeverSwapsInAFileWithTheWrongChecksum()
    {
        server.Serve("", ("a.txt", small));
        // Same length as the listed data but a different hash.
        server.Files["/patch/files/a.txt"] = "jello"u8.ToArray();
        Assert.Equal(Texts.L[9], Fail());
        Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
    }

    [Fact]
    public void RefusesABadSignature()
    {
        server.BadSignature = true;
        server.Serve("", ("a.txt", small));
        Assert.Equal(Texts.L[7], Fail());
        Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
    }

    [Fact]
    public void RefusesAPathThatLeavesTheFolder()
    {
        server.Serve("", ("a.txt", small), ("../x", small));
        Assert.Equal(Texts.L[7], Fail());
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(dir)!).Where(e => e != dir));
        // A refused manifest must leave both the parent and the game folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void ReportsAnUnreachableServer()
    {
        server.Dispose();
        Assert.Equal(Texts.L[6], Fail());
    }

    [Fact]
    public void GivesUpAfterTheRoundsWhenAFileIsMissing()
    {
        // Listed but never served, so each request gets a 404; three requests show three rounds
        // before giving up.
        server.List("", ("gone.bin", 5, PatchServer.Sha(small), ""));
        Assert.Equal(Texts.L[9], Fail());
        Assert.Equal(3, FileRequests());
    }
}
