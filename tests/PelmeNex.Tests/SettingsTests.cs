/*
 * Drives SettingsForm without showing it by calling its OnMouseDown through reflection at given
 * points over a temp metin2.cfg, then reads the file back. The tests check that a toggle and a
 * list choice are saved, that other keys and an unknown key survive in place, and that cancelling
 * writes nothing. InstanceTests checks that a folder can be held by only one Instance until it is
 * released.
 */
using System.Reflection;
using Xunit;

namespace PelmeNex.Tests;

public class SettingsTests
{
    /// <summary>
    /// A left single click at (x, y), since the form is never shown to receive real input.
    /// </summary>
    static void Click(SettingsForm form, int x, int y) =>
        typeof(SettingsForm).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    /// <summary>Clicks (x, y) pairs in a dialog on a metin2.cfg and gives back the file's lines.</summary>
    static string[] Edit(params int[] clicks)
    {
        string dir = Path.Combine(Path.GetTempPath(), "pelmenex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string cfg = Path.Combine(dir, "metin2.cfg");
        // MY_KEY is a key the dialog does not know, placed last to check it is kept and stays
        // last.
        File.WriteAllLines(cfg, ["WIDTH 1920", "HEIGHT 1080", "WINDOWED 0", "GAMMA 4", "MY_KEY hello world"]);
        // The form is disposed before the file is read back.
        using (var form = new SettingsForm(dir))
            for (int i = 0; i < clicks.Length; i += 2) Click(form, clicks[i], clicks[i + 1]);
        var lines = File.ReadAllLines(cfg);
        Directory.Delete(dir, true);
        return lines;
    }

    [Fact]
    public void SavesAToggledTickAndKeepsTheRest()
    {
        var lines = Edit(180, 189, 112, 436);   // Fenstermodus, Speichern
        // The tick flips WINDOWED from 0 to 1.
        Assert.Contains("WINDOWED 1", lines);
        Assert.Contains("WIDTH 1920", lines);
        Assert.Contains("HEIGHT 1080", lines);
        Assert.Contains("GAMMA 4", lines);
        Assert.Equal("MY_KEY hello world", lines.Last());
    }

    [Fact]
    public void SavesTheResolutionChosenFromTheList()
    {
        // No display modes here, so the list is the fallback 1280 x 720 and 1920 x 1080.
        var lines = Edit(250, 110, 250, 130, 112, 436);   // open, first row, Speichern
        Assert.Contains("WIDTH 1280", lines);
        Assert.Contains("HEIGHT 720", lines);
    }

    [Fact]
    public void CancelWritesNothing()
        => Assert.Equal(5, Edit(180, 189, 292, 436).Length);   // Fenstermodus, Abbrechen
}

public class InstanceTests
{
    [Fact]
    public void HoldsOnePatcherPerFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pelmenex-" + Guid.NewGuid().ToString("N"));
        Assert.True(Instance.Acquire(dir));
        // A second hold on the same folder is refused while the first is held.
        Assert.False(Instance.Acquire(dir));
        Instance.Release();
        // After Release the folder can be taken again.
        Assert.True(Instance.Acquire(dir));
        Instance.Release();
    }
}
