using Mirelin.Maui.Services.Barcode;
using PuppeteerSharp.Input;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The Print Barcode page builds its label sheet itself, so it is looked at in the browser.
/// </summary>
public sealed class PrintBarcodeTests
{
    [Fact]
    public async Task PreviewHasOneCode128LabelPerCopyOfEachProduct()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using var app = await AppProcess.StartAsync(data, server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            await SignIn.AsAdminThenSyncAsync(page, data, server.Url);

            await page.EvaluateExpressionAsync("Blazor.navigateTo('/print-barcode')");
            await page.WaitForSelectorAsync("#productSearch");
            // Each product is added by its code with Enter, then its copies typed over the default.
            foreach (var (code, copies, row) in new[] { ("BEV-002", "3", 1), ("SNK-001", "2", 2) })
            {
                await page.TypeAsync("#productSearch", code);
                await page.WaitForSelectorAsync("#suggestionBox");
                await page.Keyboard.PressAsync(Key.Enter);
                var quantity = $"#productTable tbody tr:nth-child({row}) .barcode-qty";
                await page.WaitForSelectorAsync(quantity);
                await page.EvaluateFunctionAsync("s => document.querySelector(s).value = ''", quantity);
                await page.TypeAsync(quantity, copies);
            }
            await page.SelectAsync("#paperSize", "A4");
            await page.ClickButtonAsync("Preview");
            await page.WaitForSelectorAsync("#barcodePreview .barcode-label");

            // Each label's symbol, node for node, against the encoder's for the product's code.
            var labels = await page.EvaluateFunctionAsync<string[]>(
                "codes => [...document.querySelectorAll('#barcodePreview .barcode-label svg')].map(svg => " +
                "Object.keys(codes).find(c => svg.isEqualNode(new DOMParser().parseFromString(codes[c], 'text/html').body.firstChild)) ?? '')",
                new[] { "BEV-002", "SNK-001" }.ToDictionary(x => x, x => Code128Barcode.BuildSvg(x, true)));
            Assert.Equal(["BEV-002", "BEV-002", "BEV-002", "SNK-001", "SNK-001"], labels);
        }
    }
}
