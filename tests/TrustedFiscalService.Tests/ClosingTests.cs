/*
 * Runs the closing endpoints for a Croatian client over HTTP and follows the cash stock through
 * opening stock, cash difference and both kinds of cash lift, then the end-of-day document and a
 * cash point check. The second test books closings, sees a counted difference refused, and checks
 * that stock and last closing survive a restart of the Service on the same Root. The third test
 * sets the client status by posting null receipts to initialize and decommission it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class ClosingTests
{
    /// <summary>
    /// Formats the amount with the invariant culture so that -2.5 goes into the JSON with a dot,
    /// whatever the current culture.
    /// </summary>
    static StringContent Cash(decimal amount) => Json($"[{{\"paymentType\":\"Cash\",\"currencyIsoCode\":\"EUR\",\"amount\":{amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}]");

    /// <summary>
    /// Reads the first stock entry only; each test books a single payment type and currency, Cash
    /// in EUR.
    /// </summary>
    static async Task<decimal> Stock(HttpClient http, Guid id) => (decimal)(await Get(http, $"/api/v1/closing/{id}/actualStock"))[0]["amount"];

    [Fact]
    public async Task BookingsChangeTheStockPerPaymentAndCashPointCheckShowsTheDifference()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "HR12345678901");
        var closing = $"/api/v1/closing/{id}";
        // The first booking of a new client gets fiscal number 1 and a generated document guid,
        // since none was passed.
        var response = JsonNode.Parse(await (await http.PostAsync($"{closing}/book/openingStock?userId=1&userCaption=Anna", Cash(100))).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        Assert.Equal(1, (int)response["fiscalNumber"]);
        Assert.NotEqual(Guid.Empty, (Guid)response["documentGuid"]);
        Assert.Equal(100m, await Stock(http, id));

        (await http.PutAsync($"{closing}/book/cashDifference?userId=1&userCaption=Anna&reason=counting", Cash(-2.5m))).EnsureSuccessStatusCode();
        // A cash difference of -2.5 takes the stock from 100 to 97.5.
        Assert.Equal(97.5m, await Stock(http, id));
        // A plain lift of 50 removes that amount, 97.5 - 50 = 47.5, and keeps the document number
        // passed in.
        var lift = await (await http.PutAsync($"{closing}/book/cashLift?userId=1&userCaption=Anna&isStockAmount=false&documentNumber=R-7", Cash(50))).Content.ReadAsStringAsync();
        Assert.Equal("R-7", (string)JsonNode.Parse(lift)["documentNumber"]);
        Assert.Equal(47.5m, await Stock(http, id));
        (await http.PutAsync($"{closing}/book/cashLift?userId=1&userCaption=Anna&isStockAmount=true", Cash(40))).EnsureSuccessStatusCode();
        // With isStockAmount the 40 is the new stock, not an amount to remove, so the lift booked
        // is 47.5 - 40 = 7.5.
        Assert.Equal(40m, await Stock(http, id));

        // Positions 0 to 3 are the four bookings in order and position 4 is the total, 100 - 2.5 -
        // 50 - 7.5 = 40, with lifts counted negative. This matches the stock.
        var positions = (await Get(http, $"{closing}/endofdayDocument?userId=1"))["positions"].AsArray();
        Assert.Equal(7.5m, (decimal)positions[3]["payment"]["amount"]);
        Assert.Equal(40m, (decimal)positions[4]["amount"]);

        // Counting 45 against a stock of 40 reports stockBefore 40 and a difference of 45 - 40 =
        // 5.
        var check = JsonNode.Parse(await (await http.PostAsync($"{closing}/cashpointCheck", Cash(45))).Content.ReadAsStringAsync()).AsArray();
        Assert.Equal(40m, (decimal)check[0]["stockBefore"]);
        Assert.Equal(5m, (decimal)check[0]["difference"]);

        // An empty userId gives 422 and an unknown client gives 404.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PostAsync($"{closing}/book/openingStock?userId=&userCaption=Anna", Cash(1))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PostAsync($"/api/v1/closing/{Guid.NewGuid()}/book/openingStock?userId=1&userCaption=Anna", Cash(1))).StatusCode);
    }

    [Fact]
    public async Task ClosingBooksTheEndOfDayRefusesCountedDifferencesAndSurvivesARestart()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "HR12345678901");
        var closing = $"/api/v1/closing/{id}";
        // A fresh client has no closing, so both reads give 204.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(closing + "/lastClosing")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync(closing + "/lastClosingDocument")).StatusCode);
        Assert.Equal("false", await http.GetStringAsync(closing + "/closingNecessary"));
        (await http.PostAsync($"{closing}/book/openingStock?userId=1&userCaption=Anna", Cash(100))).EnsureSuccessStatusCode();
        // A closing becomes necessary as soon as the opening stock is booked.
        Assert.Equal("true", await http.GetStringAsync(closing + "/closingNecessary"));

        // Counting 90 against a stock of 100 with raiseCashDifferenceException is refused with 400
        // and a message holding type, currency and 90 - 100 = -10.
        var refused = await http.PostAsync($"{closing}/cashpointClose?userId=1&userCaption=Anna&raiseCashDifferenceException=true", Cash(90));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Cash EUR -10", await refused.Content.ReadAsStringAsync());
        // Without a count body the same request gives 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PostAsync($"{closing}/cashpointClose?userId=1&userCaption=Anna&raiseCashDifferenceException=true", null)).StatusCode);

        // Counting exactly 100 closes the day. Afterwards no closing is necessary, and the last
        // closing time equals the closing's fiscal date.
        var closed = JsonNode.Parse(await (await http.PostAsync($"{closing}/cashpointClose?userId=1&userCaption=Anna&raiseCashDifferenceException=true", Cash(100))).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        Assert.Equal("false", await http.GetStringAsync(closing + "/closingNecessary"));
        Assert.Equal((DateTimeOffset)closed["fiscalDate"], (DateTimeOffset)JsonNode.Parse(await http.GetStringAsync(closing + "/lastClosing")));
        Assert.Equal("EndOfDay", (string)(await Get(http, closing + "/lastClosingDocument"))["documentType"]);

        // After a restart on the same Root, the stock and the last closing document are still
        // there.
        using var restarted = new Service(service.Root);
        http = restarted.Http();
        Assert.Equal(100m, await Stock(http, id));
        Assert.Equal((Guid)closed["documentGuid"], (Guid)(await Get(http, closing + "/lastClosingDocument"))["documentGuid"]);
        // A month document previewed right after the closing holds only the total position, 0,
        // since nothing has been booked since then.
        var month = await Get(http, closing + "/endofdayDocument?closeMonth=true");
        Assert.Equal("EndOfMonth", (string)month["documentType"]);
        Assert.Equal(0m, (decimal)month["positions"].AsArray().Single()["amount"]);
        // Closing the month with no count and no raiseCashDifferenceException is accepted. It is
        // booking 3, after the opening stock and the day closing.
        var monthClosed = JsonNode.Parse(await (await http.PostAsync($"{closing}/cashpointClose?userId=1&closeMonth=true", null)).Content.ReadAsStringAsync());
        Assert.Equal(3, (int)monthClosed["fiscalNumber"]);
        Assert.Equal("EndOfMonth", (string)(await Get(http, closing + "/lastClosingDocument"))["documentType"]);
    }

    [Fact]
    public async Task InitializeAndDecommissionBookANullReceiptAndSetTheStatus()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "HR12345678901");
        // Posts a status document of the given type for the given client to the initialize or
        // decommission endpoint.
        async Task<HttpResponseMessage> Post(string job, Guid client, string type = "NullReceipt") =>
            await http.PostAsync($"/api/v1/management/clients/{job}", Json($"{{\"uniqueClientId\":\"{client}\",\"documentType\":\"{type}\"}}"));

        // A new client starts NotInitialized; initializing books fiscal number 1 and sets the
        // status to Initialized.
        Assert.Equal("\"NotInitialized\"", await http.GetStringAsync($"/api/v1/information/client/{id}/status"));
        Assert.Equal(1, (int)JsonNode.Parse(await (await Post("initialize", id)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())["fiscalNumber"]);
        Assert.Equal("\"Initialized\"", await http.GetStringAsync($"/api/v1/information/client/{id}/status"));
        // Decommissioning with an EndOfDay document gives 422, while the NullReceipt below
        // succeeds. Initializing an unknown client gives 400 here, not 404 as on the closing
        // endpoints.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Post("decommission", id, "EndOfDay")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("initialize", Guid.NewGuid())).StatusCode);
        (await Post("decommission", id)).EnsureSuccessStatusCode();

        // The Decommissioned status survives a restart, and the unique cash register id is "1-1",
        // the same value the Austrian receipt codes carry.
        using var restarted = new Service(service.Root);
        http = restarted.Http();
        Assert.Equal("\"Decommissioned\"", await http.GetStringAsync($"/api/v1/information/client/{id}/status"));
        Assert.Equal("1-1", await http.GetStringAsync($"/api/v1/information/client/{id}/uniqueCashRegisterId"));
    }
}
