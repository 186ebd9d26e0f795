using System.Globalization;
using Xunit;

namespace PelmeNex.Tests;

public class TextsTests
{
    [Fact]
    public void FillsStringsAndNumbers()
    {
        // %d truncates toward zero: 3.9 gives 3 and -3.9 gives -3.
        Assert.Equal("Lade a.bin (3/-3)", Texts.Fmt("Lade %s (%d/%d)", "a.bin", 3.9, -3.9));
        Assert.Equal("50 %", Texts.Fmt("%d %%", 50));
    }

    [Fact]
    public void WritesADotWhateverTheCulture()
    {
        var was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // de-DE would write "12,3"; the old culture is restored in finally.
        try { Assert.Equal("12.3 GB", Texts.Fmt("%.1f GB", 12.34)); }
        finally { CultureInfo.CurrentCulture = was; }
    }

    [Fact]
    public void KeepsAnUnknownSpecifierAndItsArgument()
        => Assert.Equal("%x 7", Texts.Fmt("%x %s", 7));
}
