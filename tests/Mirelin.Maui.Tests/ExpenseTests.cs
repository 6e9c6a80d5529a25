/*
 * Drives the running app in a browser, against a local server, to add one expense paid partly in
 * cash and partly by bank transfer, then checks the new row in the expense list. The sign-in
 * helper also syncs, so the store, category and bank account picked by option value are already on
 * the device.
 */
namespace Mirelin.Maui.Tests;

/// <summary>
/// The expense form, used in the browser as a user does.
/// </summary>
public sealed class ExpenseTests
{
    [Fact]
    public async Task ExpenseCreatedOnTheFormWithACashAndBankSplitShowsInTheList()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using var app = await AppProcess.StartAsync(data, server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            // Stores, expense categories, payment methods and bank accounts come with the seed.
            await SignIn.AsAdminThenSyncAsync(page, data, server.Url);

            await page.GoToAsync(new Uri(app.UiUrl, "expenses").ToString());
            await page.ClickButtonAsync("Add Expense");
            await page.WaitForSelectorAsync("#expenseTitle");
            await page.TypeAsync("#expenseTitle", "Office chairs");
            await page.SelectAsync("#expenseStore", "1");
            await page.SelectAsync("#expenseCategory", "2");
            await page.TypeAsync("#expenseAmount", "120");

            // Cash is ticked already; ticking Bank Transfer splits the amount.
            await page.EvaluateFunctionAsync("() => [...document.querySelectorAll('.form-check-label')].find(l => l.textContent.includes('Bank Transfer')).click()");
            await page.WaitForSelectorAsync("input[aria-label='Bank Transfer Amount']");
            await page.TypeAsync("input[aria-label='Bank Transfer Amount']", "30");
            await page.SelectAsync("select[aria-label='Bank Transfer Bank Account']", "1");
            await page.ClickAsync("button[type=submit]");

            // Waits for the return to the list route and for the new title in the table. The
            // expected total of 150.00 is the 120 typed under Amount plus the 30 on Bank Transfer.
            await page.WaitForFunctionAsync("() => location.pathname === '/expenses' && document.querySelector('tbody')?.innerText.includes('Office chairs')");
            var row = await page.EvaluateFunctionAsync<string>("() => document.querySelector('tbody tr').innerText");
            Assert.Contains("$150.00", row);
            Assert.Contains("Cash, Bank Transfer", row);
            Assert.True(await page.HasTextAsync("Expense saved offline successfully."));
        }
    }
}
