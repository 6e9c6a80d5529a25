using System.Globalization;
using System.Net;
using System.Text;

namespace Mirelin.Maui.Services.Barcode;

/// <summary>
/// Draws Code 128 barcodes in code set B (printable ASCII 32-126) as SVG markup for labels and
/// receipts. One SVG unit is one module, the narrowest bar or space.
/// </summary>
public static class Code128Barcode
{
    private const int StartB = 104;
    private const int Stop = 106;
    private const int QuietZone = 10;
    private const int BarHeight = 50;
    private const int TextHeight = 12;

    /// <summary>
    /// Bar and space widths in modules for symbol values 0-106, starting with a bar. Every symbol
    /// is 11 modules wide; the stop (106) is 13, including its final bar.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
    ];

    public static bool CanEncode(string? value) =>
        !string.IsNullOrEmpty(value) && value.All(x => x >= ' ' && x <= '~');

    /// <summary>
    /// Returns a bare &lt;svg&gt; scaled to its container. The check symbol is the start value plus
    /// each character's value times its position, modulo 103. Throws for a value CanEncode refuses.
    /// </summary>
    public static string BuildSvg(string value, bool includeText = false)
    {
        if (!CanEncode(value))
            throw new ArgumentException("Code 128 set B encodes only printable ASCII characters.", nameof(value));

        var symbols = new List<int> { StartB };
        var checksum = StartB;
        for (var i = 0; i < value.Length; i++)
        {
            symbols.Add(value[i] - ' ');
            checksum += (value[i] - ' ') * (i + 1);
        }
        symbols.Add(checksum % 103);
        symbols.Add(Stop);

        var bars = new StringBuilder();
        var x = QuietZone;
        foreach (var symbol in symbols)
        {
            var pattern = Patterns[symbol];
            for (var i = 0; i < pattern.Length; i++)
            {
                var width = pattern[i] - '0';
                // Even positions are bars, odd positions are spaces.
                if (i % 2 == 0)
                    bars.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x}\" y=\"0\" width=\"{width}\" height=\"{BarHeight}\"/>");
                x += width;
            }
        }

        var totalWidth = x + QuietZone;
        var totalHeight = includeText ? BarHeight + TextHeight : BarHeight;
        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {totalWidth} {totalHeight}\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\">");
        svg.Append("<g fill=\"#000\">").Append(bars).Append("</g>");
        if (includeText)
            svg.Append(CultureInfo.InvariantCulture, $"<text x=\"{totalWidth / 2}\" y=\"{totalHeight - 2}\" text-anchor=\"middle\" font-family=\"monospace\" font-size=\"10\">{WebUtility.HtmlEncode(value)}</text>");
        svg.Append("</svg>");
        return svg.ToString();
    }
}
