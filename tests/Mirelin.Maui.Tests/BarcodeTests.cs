/*
 * Checks the Code 128 SVG builder by reading each bar's x and width back out of the markup and
 * comparing the bar and space widths with the set B patterns. It then checks which strings set B
 * accepts and that shown text is XML-escaped.
 */
using System.Text;
using System.Text.RegularExpressions;
using Mirelin.Maui.Services.Barcode;

namespace Mirelin.Maui.Tests;

public sealed class BarcodeTests
{
    [Fact]
    public void EncodesStartBDataChecksumAndStopBetweenQuietZones()
    {
        var svg = Code128Barcode.BuildSvg("A1");

        // Start B (104) 211214, "A" (33) 111323, "1" (17) 123221,
        // check (104 + 33*1 + 17*2) % 103 = 68 141221, stop 2331112.
        var viewBoxWidth = int.Parse(Regex.Match(svg, "viewBox=\"0 0 (\\d+) ").Groups[1].Value);
        var bars = Regex.Matches(svg, "<rect x=\"(\\d+)\" y=\"0\" width=\"(\\d+)\"")
            .Select(x => (X: int.Parse(x.Groups[1].Value), Width: int.Parse(x.Groups[2].Value)))
            .ToList();
        var widths = new StringBuilder();
        // Each gap between one bar's end and the next bar's start is a space, so appending gap
        // then width rebuilds the alternating pattern. For example, start B gives bar 2, space 1,
        // bar 1, space 2, bar 1, space 4.
        for (var i = 0; i < bars.Count; i++)
        {
            if (i > 0)
                widths.Append(bars[i].X - bars[i - 1].X - bars[i - 1].Width);
            widths.Append(bars[i].Width);
        }

        Assert.Equal("211214" + "111323" + "123221" + "141221" + "2331112", widths.ToString());
        // This line and the next check 10-unit quiet zones on both sides.
        Assert.Equal(10, bars[0].X);
        Assert.Equal(10, viewBoxWidth - bars[^1].X - bars[^1].Width);
        Assert.StartsWith("<svg ", svg);
        Assert.Contains("preserveAspectRatio=\"none\"", svg);
    }

    [Fact]
    public void RefusesWhatSetBCannotEncodeAndEscapesText()
    {
        Assert.True(Code128Barcode.CanEncode("POS-1A2B ~"));
        Assert.False(Code128Barcode.CanEncode(null));
        Assert.False(Code128Barcode.CanEncode(""));
        Assert.False(Code128Barcode.CanEncode("caf\u00e9"));
        Assert.False(Code128Barcode.CanEncode("A\tB"));
        Assert.Throws<ArgumentException>(() => Code128Barcode.BuildSvg("caf\u00e9"));

        var svg = Code128Barcode.BuildSvg("<A&B>", includeText: true);
        Assert.Contains("&lt;A&amp;B&gt;</text>", svg);
        Assert.DoesNotContain("<A&B>", svg);
    }
}
