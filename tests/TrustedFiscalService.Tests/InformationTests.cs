/*
 * Tests routes whose answers depend on a client's country: country properties, VAT definitions and
 * identification, document types and mandatory fields, licences, cloud credentials, global short
 * ids, cash register ids and certificates. Clients are created through the cloud route from a VAT
 * number. A client made from an ATU number gets exactly Austria's properties. Each test runs its
 * own Service, so ids and files start fresh.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class InformationTests
{
    const string Information = "/api/v1/information", Management = "/api/v1/management";

    [Fact]
    public async Task CountryPropertiesComeByCountryOrClient()
    {
        using var service = new Service();
        var http = service.Http();
        // Country properties can be read without credentials.
        var austria = await Get(service.Http(false), $"{Information}/countryProperties?fiscalCountry=Austria");
        Assert.Equal(5, austria["supportedVatDefinitions"].AsArray().Count);
        Assert.Contains("NullReceipt", austria["supportedDocumentTypes"].ToJsonString());
        // France has no properties by country, which gives 204 instead of an error.
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync($"{Information}/countryProperties?fiscalCountry=France")).StatusCode);

        var id = await CreateClient(http, "ATU12345678");
        // The client's properties equal those fetched by country, so the client is treated as
        // Austrian.
        Assert.Equal(austria.ToJsonString(), (await Get(http, $"{Information}/client/{id}/countryProperties")).ToJsonString());
        Assert.Equal("\"1.0\"", await http.GetStringAsync($"{Information}/version/{id}"));
        Assert.Equal(5, (await Get(http, $"{Information}/client/{id}/supportedVatDefinitions")).AsArray().Count);
        // The tax-free VAT definition has id 5, one of the five definitions above.
        Assert.Equal(5, (int)(await Get(http, $"{Information}/client/{id}/getTaxFreeVat"))["id"]);
        Assert.Equal(6, (await Get(http, $"{Information}/client/{id}/supportedDocumentTypes")).AsArray().Count);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{Information}/client/{Guid.NewGuid()}/countryProperties")).StatusCode);

        var france = await CreateClient(http, "FR12345678901");
        // A client made from an FR number is created, but its VAT definitions give 501.
        Assert.Equal(HttpStatusCode.NotImplemented, (await http.GetAsync($"{Information}/client/{france}/supportedVatDefinitions")).StatusCode);

        // Asked twice, so a repeated request must give the same list.
        for (var call = 0; call < 2; call++)
            Assert.Equal("[\"UniqueClientId\",\"DocumentType\"]", await http.GetStringAsync($"{Information}/client/{id}/documentMandatoryFields/NullReceipt"));
        // Invoice has no mandatory fields for this client and gives 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.GetAsync($"{Information}/client/{id}/documentMandatoryFields/Invoice")).StatusCode);
    }

    /// <summary>
    /// A three-character expectation is a status code and is compared with the status; "1" and ""
    /// are compared with the body. Example: DEU at 16 % gives "1" on 2020-08-01 and an empty body
    /// on 2024-05-01.
    /// </summary>
    [Theory]
    [InlineData("client/{austria}", 20, "2024-05-01", "1")]
    [InlineData("client/{austria}", 7, "2024-05-01", "")]
    [InlineData("DEU", 16, "2020-08-01", "1")]
    [InlineData("DEU", 16, "2024-05-01", "")]
    [InlineData("DEU", 19, "2020-12-31", "")]
    [InlineData("XYZ", 16, "2024-05-01", "406")]
    [InlineData("DE", 16, "2024-05-01", "422")]
    public async Task VatIdentificationDependsOnRateAndDate(string of, decimal percent, string date, string expected)
    {
        using var service = new Service();
        var http = service.Http();
        // An Austrian client is created in every case, but it is used only where the path contains
        // {austria}.
        of = of.Replace("{austria}", (await CreateClient(http, "ATU12345678")).ToString());
        var response = await http.GetAsync($"{Information}/{of}/getVatIdentification?vatPercent={percent}&requestDate={date}");
        Assert.Equal(expected, expected.Length == 3 ? ((int)response.StatusCode).ToString() : await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LicencesCloudCredentialsAndGlobalShortIdGoThroughTheModule()
    {
        using var service = new Service();
        var http = service.Http();
        var austria = await CreateClient(http, "ATU12345678");
        // A new client has no access licences, so the list is "[]" and the licences route gives
        // 204.
        Assert.Equal("[]", await http.GetStringAsync($"{Information}/client/{austria}/accessLicenses"));
        Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync($"{Information}/client/{austria}/licenses")).StatusCode);
        // Updating the licence through the cloud fails here with 400 and this message.
        var update = await http.PostAsync($"{Management}/cloud/updateLicense?clientId={austria}&cloudApiKey=k", Json("\"s\""));
        Assert.Equal(HttpStatusCode.BadRequest, update.StatusCode);
        Assert.Contains("Error getting license key from cloud.", await update.Content.ReadAsStringAsync());
        // The Austrian client gets 406 for a global short id; the Croatian one below gets 424
        // until it is updated by cloud.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await http.PostAsync($"{Management}/clients/{austria}/globalShortId", null)).StatusCode);

        var croatia = await CreateClient(http, "HR12345678901");
        // The second Croatian client differs only by terminal 2.
        var second = await CreateClient(http, "HR12345678901", "2");
        Assert.Equal(HttpStatusCode.FailedDependency, (await http.PostAsync($"{Management}/clients/{croatia}/globalShortId", null)).StatusCode);
        (await http.PutAsync($"{Management}/clients/byCloud/{croatia}?cloudApiKey=k2", Json("\"s\""))).EnsureSuccessStatusCode();
        Assert.Equal("k2", (string)(await Get(http, $"{Management}/clients/{croatia}"))["cloudApiKey"]);
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsync($"{Management}/clients/byCloud/{Guid.NewGuid()}?cloudApiKey=k2", Json("\"s\""))).StatusCode);
        async Task<string> ShortId(Guid client) => await (await http.PostAsync($"{Management}/clients/{client}/globalShortId", null)).Content.ReadAsStringAsync();
        Assert.Equal("1", await ShortId(croatia));
        // A second request returns the same id, 1, rather than a new one.
        Assert.Equal("1", await ShortId(croatia));
        (await http.PostAsync($"{Management}/cloud/connect?clientId={second}&cloudApiKey=k", Json("\"s\""))).EnsureSuccessStatusCode();
        // The second client gets 2 only after cloud connect.
        Assert.Equal("2", await ShortId(second));

        var consumer = (string)(await Get(http, $"{Management}/clients/{croatia}"))["licenseConsumerId"];
        (await http.PutAsync($"{Management}/clients/byCloud/{croatia}/move?licenseConsumerId={consumer}&storeNumber=2&terminalNumber=5&cloudApiKey=k", Json("\"s\""))).EnsureSuccessStatusCode();
        // The unique cash register id is the store and terminal number joined by a dash, 2 and 5
        // here.
        Assert.Equal("2-5", await http.GetStringAsync($"{Information}/client/{croatia}/uniqueCashRegisterId"));
    }

    [Fact]
    public async Task CertificatesAreKeptUploadedOrFromTheCloud()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "HR12345678901");
        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=Test", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        async Task<HttpStatusCode> Upload(string password, string query = "")
        {
            // The certificate is always exported with the password "pw"; the header carries the
            // password the service is to use, and null leaves the header out.
            var form = new MultipartFormDataContent { { new ByteArrayContent(certificate.Export(X509ContentType.Pkcs12, "pw")), "pfxFile", "c.pfx" } };
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Management}/clients/{id}/certificate{query}") { Content = form };
            if (password != null)
                request.Headers.Add("pfxPassword", password);
            return (await http.SendAsync(request)).StatusCode;
        }
        Assert.Equal(HttpStatusCode.OK, await Upload("pw"));
        // An upload is stored under the client's data folder as the certificate thumbprint plus
        // ".pfx".
        Assert.True(File.Exists(Path.Combine(service.Root, "Data", id.ToString(), "certificates", certificate.Thumbprint + ".pfx")));
        // The same certificate gives 409 unless overwrite=true; a wrong password gives 500 and no
        // password header 422.
        Assert.Equal(HttpStatusCode.Conflict, await Upload("pw"));
        Assert.Equal(HttpStatusCode.OK, await Upload("pw", "?overwrite=true"));
        Assert.Equal(HttpStatusCode.InternalServerError, await Upload("wrong", "?overwrite=true"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Upload(null));

        Directory.CreateDirectory(Path.Combine(service.Root, "Cloud", "certificates"));
        // A cloud-side certificate is read from Root/Cloud/certificates; this pfx has no password.
        File.WriteAllBytes(Path.Combine(service.Root, "Cloud", "certificates", "shop.pfx"), certificate.Export(X509ContentType.Pkcs12));
        (await http.PostAsync($"{Management}/cloud/connect?clientId={id}&cloudApiKey=k", Json("\"s\""))).EnsureSuccessStatusCode();
        (await http.PutAsync($"{Management}/clients/{id}/certificate?certificateName=shop", null)).EnsureSuccessStatusCode();
        Assert.True(File.Exists(Path.Combine(service.Root, "Data", id.ToString(), "certificates", "shop.pfx")));
        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsync($"{Management}/clients/{id}/certificate?certificateName=other", null)).StatusCode);
    }
}
