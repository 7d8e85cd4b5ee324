/*
 * Exercises client management over HTTP: creating clients from a VAT number through the byCloud
 * endpoints, looking up license consumers and client ids, validation and license checks. Creation
 * takes the fiscal country from the VAT prefix and refuses a duplicate store and terminal, an
 * unknown prefix or an empty terminal. A second Service built on the first one's Root reads back
 * what was stored. That is how persistence, and the removal of a deleted client's configuration
 * file, are checked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class ClientTests
{
    const string Clients = "/api/v1/management/clients";

    [Fact]
    public async Task CreateByCloudTakesTheCountryFromTheVatPrefixAndRefusesDuplicatesAndBadInput()
    {
        using var service = new Service();
        var http = service.Http();
        // The ATU and DE prefixes give Austria and Germany.
        Assert.Equal("Austria", (string)(await Get(http, $"{Clients}/{await CreateClient(http, "ATU12345678")}"))["fiscalCountry"]);
        Assert.Equal("Germany", (string)(await Get(http, $"{Clients}/{await CreateClient(http, "DE123456789")}"))["fiscalCountry"]);

        // Local helper: a PUT to byCloud for a VAT number with store 1, the given terminal and a
        // JSON string as body; it returns only the status code.
        async Task<HttpStatusCode> Create(string vatNumber, string terminal) => (await http.PutAsync(
            $"{Clients}/byCloud?Type=VatNumber&Identification={vatNumber}&storeNumber=1&terminalNumber={terminal}&cloudApiKey=k", Json("\"s\""))).StatusCode;
        // The same VAT number and terminal as the client created above gives 409. An unknown
        // prefix or an empty terminal gives 422.
        Assert.Equal(HttpStatusCode.Conflict, await Create("ATU12345678", "1"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Create("XX12345678", "1"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Create("ATU12345678", ""));
    }

    [Fact]
    public async Task ClientsAreCreatedForAConsumerListedFoundDeletedAndSurviveARestart()
    {
        using var service = new Service();
        var http = service.Http();
        var first = await CreateClient(http, "ATU12345678");
        // The consumer found by identification is the one stored on the created client, returned
        // as a JSON string. A shorter identification is not found.
        var consumer = (string)(await Get(http, $"{Clients}/{first}"))["licenseConsumerId"];
        Assert.Equal($"\"{consumer}\"", await http.GetStringAsync($"{Clients}/licenseConsumerId?type=VatNumber&identification=ATU12345678"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{Clients}/licenseConsumerId?type=VatNumber&identification=ATU1")).StatusCode);

        // A second client for the same consumer on terminal 2. The answer is a quoted id, compared
        // as it is here and trimmed of its quotes further down.
        var second = await (await http.PutAsync($"{Clients}/byCloud/id?licenseConsumerId={consumer}&storeNumber=1&terminalNumber=2&cloudApiKey=k", Json("\"s\""))).Content.ReadAsStringAsync();
        Assert.Equal(second, await http.GetStringAsync($"{Clients}/id?licenseConsumerId={consumer}&storeNumber=1&terminalNumber=2"));
        // Terminal 3 has no client, and an unknown consumer cannot get one; both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{Clients}/id?licenseConsumerId={consumer}&storeNumber=1&terminalNumber=3")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsync($"{Clients}/byCloud/id?licenseConsumerId={Guid.NewGuid()}&storeNumber=1&terminalNumber=2&cloudApiKey=k", Json("\"s\""))).StatusCode);

        // This GET carries the identification as a JSON body; with store 1 and terminal 1 it finds
        // the first client.
        var byIdentification = new HttpRequestMessage(HttpMethod.Get, "/api/v1/information/clientId?storeNumber=1&terminalNumber=1") { Content = Json("{\"type\":\"VatNumber\",\"identification\":\"ATU12345678\"}") };
        Assert.Equal($"\"{first}\"", await (await http.SendAsync(byIdentification)).Content.ReadAsStringAsync());

        // Restart: a new Service over the same Root must still list both clients, and the second
        // one carries the company identification of its consumer.
        using var restarted = new Service(service.Root);
        http = restarted.Http();
        Assert.Equal(2, (await Get(http, Clients)).AsArray().Count);
        Assert.Equal("ATU12345678", (string)(await Get(http, $"/api/v1/management/clients/{second.Trim('"')}"))["companyIdentification"][0]["identification"]);
        (await http.DeleteAsync($"{Clients}/{first}")).EnsureSuccessStatusCode();
        // Deleting the first client leaves one in the list and removes its json file under
        // Configuration.
        Assert.Single((await Get(http, Clients)).AsArray());
        Assert.False(File.Exists(Path.Combine(service.Root, "Configuration", first + ".json")));
    }

    [Fact]
    public async Task ValidateListsOneErrorPerFault()
    {
        using var service = new Service();
        var http = service.Http();
        // Client JSON without its closing brace, so each case appends its configuration and the
        // brace.
        const string client = "{\"uniqueClientId\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\",\"fiscalCountry\":\"Austria\",\"companyIdentification\":[{\"type\":\"VatNumber\",\"identification\":\"ATU12345678\"}],\"storeNumber\":\"1\",\"terminalNumber\":\"1\"";
        // An Austria configuration carrying an aesKey gives an empty error list.
        Assert.Equal("[]", await (await http.PostAsync($"{Clients}/validate", Json(client + ",\"fiscalModulImplementationConfiguration\":{\"type\":\"ClientConfigurationAustria\",\"aesKey\":\"k\"}}"))).Content.ReadAsStringAsync());

        // Two faults, an empty storeNumber and a Germany configuration type on this Austrian
        // client, must give exactly two errors, one per field name.
        var faulty = client.Replace("\"storeNumber\":\"1\"", "\"storeNumber\":\"\"") + ",\"fiscalModulImplementationConfiguration\":{\"type\":\"ClientConfigurationGermany\"}}";
        var errors = await (await http.PostAsync($"{Clients}/validate", Json(faulty))).Content.ReadAsStringAsync();
        Assert.Equal(2, System.Text.Json.Nodes.JsonNode.Parse(errors).AsArray().Count);
        Assert.Contains("\"fieldName\":\"StoreNumber\"", errors);
        Assert.Contains("\"fieldName\":\"FiscalModulImplementationConfiguration\"", errors);
    }

    [Fact]
    public async Task NoLicenceKeyVerifies()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "ATU12345678");
        // Licence ids that are not known answer false. An unknown client gives 404 and an empty
        // licenseId gives 422.
        Assert.Equal("false", await http.GetStringAsync($"{Clients}/{id}/licenses/license?licenseId=X"));
        Assert.Equal("false", await http.GetStringAsync($"{Clients}/{id}/licenses/accessLicense?accessLicenseId=X"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{Clients}/{Guid.NewGuid()}/licenses/license?licenseId=X")).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.GetAsync($"{Clients}/{id}/licenses/license?licenseId=")).StatusCode);
    }
}
