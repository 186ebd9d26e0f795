using System.Reflection;
using Xunit;

namespace PelmeNex.Tests;

public class MainFormTests
{
    [Fact]
    public void PaintsTheBarFilledToItsFraction()
    {
        using var form = new MainForm(Path.GetTempPath());
        form.Progress(0.5);
        // The form's timer pumps the queue once it is shown; here the test pumps it.
        typeof(MainForm).GetMethod("Pump", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        using var bmp = new Bitmap(960, 540);
        form.DrawToBitmap(bmp, new Rectangle(0, 0, 960, 540));
        // layout.json puts the panel at 406, so the bar runs from (32, 446) to (928, 458).
        Assert.Equal(ColorTranslator.FromHtml("#f0c08a").ToArgb(), bmp.GetPixel(250, 452).ToArgb());
        Assert.Equal(ColorTranslator.FromHtml("#120d0a").ToArgb(), bmp.GetPixel(700, 452).ToArgb());
    }
}
