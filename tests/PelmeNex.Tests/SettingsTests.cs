using System.Reflection;
using Xunit;

namespace PelmeNex.Tests;

public class SettingsTests
{
    static void Click(SettingsForm form, int x, int y) =>
        typeof(SettingsForm).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    [Fact]
    public void SavesAToggledTickAndKeepsTheRest()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pelmenex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string cfg = Path.Combine(dir, "metin2.cfg");
        File.WriteAllLines(cfg, ["WIDTH 1920", "HEIGHT 1080", "WINDOWED 0", "GAMMA 4", "MY_KEY hello world"]);
        using (var form = new SettingsForm(dir))
        {
            Click(form, 180, 189);   // Fenstermodus
            Click(form, 112, 436);   // Speichern
        }
        var lines = File.ReadAllLines(cfg);
        Directory.Delete(dir, true);
        Assert.Contains("WINDOWED 1", lines);
        Assert.Contains("WIDTH 1920", lines);
        Assert.Contains("HEIGHT 1080", lines);
        Assert.Contains("GAMMA 4", lines);
        Assert.Equal("MY_KEY hello world", lines.Last());
    }
}

public class InstanceTests
{
    [Fact]
    public void HoldsOnePatcherPerFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pelmenex-" + Guid.NewGuid().ToString("N"));
        Assert.True(Instance.Acquire(dir));
        Assert.False(Instance.Acquire(dir));
        Instance.Release();
        Assert.True(Instance.Acquire(dir));
        Instance.Release();
    }
}
