/*
 * Drives the Austrian endpoints of a running service over HTTP. The first test requires an AES key
 * before a client may be initialized and books three receipts. It then checks each compact receipt
 * as a JWS: the ECDSA signature over header and payload, the leading payload fields, the
 * certificate serial, the chain value, and a turnover counter decrypted with the AES key. Finally
 * it reads the same receipts back through the DEP exports. The second test walks the FinanzOnline
 * certificate and cash register states and shows that a receipt validates while both are
 * registered and fails when either is not.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class AustriaTests
{
    /// <summary>
    /// Calls EnsureSuccessStatusCode, so a refused booking fails the test here instead of yielding
    /// a null signature.
    /// </summary>
    static async Task<string> Signature(HttpResponseMessage response) =>
        (string)JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())["signature"];

    [Fact]
    public async Task ReceiptsAreChainedSignedRksvCodesWithTheEncryptedTurnoverCounter()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "ATU12345678");
        var austria = $"/api/v1/management/austria/{id}";
        // Before any key has been created, the aes endpoint answers with an empty body.
        Assert.Equal("", await http.GetStringAsync($"{austria}/aes"));
        var initialize = Json($"{{\"uniqueClientId\":\"{id}\",\"documentType\":\"NullReceipt\"}}");
        // Initializing an Austrian client without a key is refused with 400 and a message that
        // points at the /aes endpoint; there is no start receipt yet either.
        var refused = await http.PostAsync("/api/v1/management/clients/initialize", initialize);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("/aes", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{austria}/dep/startReceipt")).StatusCode);

        // Posting to /aes creates a 32-byte key, which is AES-256. Posting again returns the same
        // key rather than replacing it, and GET returns it too, so the key used below is the one
        // in force for every receipt.
        var aesKey = await (await http.PostAsync($"{austria}/aes", null)).Content.ReadAsStringAsync();
        Assert.Equal(32, Convert.FromBase64String(aesKey).Length);
        Assert.Equal(aesKey, await (await http.PostAsync($"{austria}/aes", null)).Content.ReadAsStringAsync());
        Assert.Equal(aesKey, await http.GetStringAsync($"{austria}/aes"));

        // Three receipts in booking order: the null receipt of initialization, the opening stock
        // and a month closing. Their place in this array is the receipt number checked below, 1 to
        // 3.
        string[] receipts =
        [
            await Signature(await http.PostAsync("/api/v1/management/clients/initialize", initialize)),
            await Signature(await http.PostAsync($"/api/v1/closing/{id}/book/openingStock?userId=1&userCaption=Anna", Json("[{\"paymentType\":\"Cash\",\"currencyIsoCode\":\"EUR\",\"amount\":100}]"))),
            await Signature(await http.PostAsync($"/api/v1/closing/{id}/cashpointClose?userId=1&closeMonth=true", null)),
        ];
        // tillDate lies a day ahead so that the receipts booked just now fall inside the range.
        var dep = await Get(http, $"{austria}/dep?fromDate=2024-01-01&tillDate={DateTime.Now.AddDays(1):yyyy-MM-dd}");
        // The first receipt group must list exactly these compact receipts in order, and it
        // carries the signing certificate as base64.
        var group = dep["Belege-Gruppe"][0];
        Assert.Equal(receipts, group["Belege-kompakt"].AsArray().Select(r => (string)r));
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)group["Signaturzertifikat"]));
        using var publicKey = certificate.GetECDsaPublicKey();
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(aesKey);
        for (var number = 1; number <= receipts.Length; number++)
        {
            // Each compact receipt is header.payload.signature in base64url. The ECDSA signature
            // with SHA-256 covers the first two parts joined by the dot.
            var parts = receipts[number - 1].Split('.');
            Assert.True(publicKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256));
            // The decoded payload starts with an underscore, so code[0] is empty. Then come the
            // fixed "R1-AT0", the cash register id "1-1" and the receipt number.
            var code = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Split('_');
            Assert.Equal(["", "R1-AT0", "1-1", number.ToString()], code[..4]);
            Assert.Equal(certificate.SerialNumber, code[11]);
            // Chain value: the first 8 bytes of SHA-256, in base64, over the previous compact
            // receipt, or over the cash register id "1-1" for receipt 1. For example, receipt 2
            // chains to receipts[0].
            var chained = number == 1 ? "1-1" : receipts[number - 2];
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(chained))[..8]), code[12]);
            // AES-ECB of the first 16 bytes of SHA-256 over "1-1" plus the receipt number (for
            // example "1-13" for receipt 3) gives a key stream. That stream is XORed with the
            // stored counter bytes, and the first 8 bytes, read big-endian, must be 0 for each of
            // these receipts.
            var keyStream = aes.EncryptEcb(SHA256.HashData(Encoding.UTF8.GetBytes("1-1" + number))[..16], PaddingMode.None);
            var counter = Convert.FromBase64String(code[10]).Select((b, i) => (byte)(b ^ keyStream[i])).ToArray();
            Assert.Equal(0, BinaryPrimitives.ReadInt64BigEndian(counter));
        }

        // The start receipt is the first one booked, the null receipt of initialization.
        Assert.Equal(receipts[0], await http.GetStringAsync($"{austria}/dep/startReceipt"));
        // Only the closeMonth receipt is listed as a month receipt. A 2024 range finds none, and
        // the DEP for that range has an empty group.
        Assert.Equal($"[\"{receipts[2]}\"]", await http.GetStringAsync($"{austria}/dep/monthReceipts?fromDate={DateTime.Now:yyyy-MM-dd}"));
        Assert.Equal("[]", await http.GetStringAsync($"{austria}/dep/monthReceipts?fromDate=2024-01-01&tillDate=2024-12-31"));
        Assert.Empty((await Get(http, $"{austria}/dep?fromDate=2024-01-01&tillDate=2024-12-31"))["Belege-Gruppe"][0]["Belege-kompakt"].AsArray());
        // The text export writes each compact receipt followed by a line break, here for a range
        // that ends today.
        Assert.Equal(string.Join("", receipts.Select(r => r + Environment.NewLine)), await http.GetStringAsync($"{austria}/dep131?fromDate=2024-01-01&tillDate={DateTime.Now:yyyy-MM-dd}"));
    }

    [Fact]
    public async Task FinanzOnlineRegistrationDecidesWhetherAReceiptValidates()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "ATU12345678");
        var fon = $"/api/v1/management/austria/{id}/fon";
        await http.PostAsync($"/api/v1/management/austria/{id}/aes", null);
        var receipt = await Signature(await http.PostAsync("/api/v1/management/clients/initialize", Json($"{{\"uniqueClientId\":\"{id}\",\"documentType\":\"NullReceipt\"}}")));

        // Asking with registerIfNot=true still reports not activated in its own answer, while the
        // next read shows the certificate activated. A further POST then answers false.
        Assert.False((bool)(await Get(http, $"{fon}/certificate"))[0]["activated"]);
        Assert.False((bool)(await Get(http, $"{fon}/certificate?registerIfNot=true"))[0]["activated"]);
        Assert.True((bool)(await Get(http, $"{fon}/certificate"))[0]["activated"]);
        Assert.Equal("false", await (await http.PostAsync($"{fon}/certificate", null)).Content.ReadAsStringAsync());
        // With the certificate registered but the cash register not, document validation answers
        // false.
        Assert.Equal("false", await http.GetStringAsync($"{fon}/document"));

        // The cashregister query answers true when the registration state matches
        // expectedResponse: false before the POST registers it, true after.
        Assert.Equal("true", await http.GetStringAsync($"{fon}/cashregister?expectedResponse=false"));
        Assert.Equal("true", await (await http.PostAsync($"{fon}/cashregister", null)).Content.ReadAsStringAsync());
        Assert.Equal("true", await http.GetStringAsync($"{fon}/cashregister?expectedResponse=true"));
        Assert.Equal("true", await http.GetStringAsync($"{fon}/document"));
        // A receipt validates once both are registered. Replacing its last four characters, which
        // lie in the signature part, makes it fail.
        Assert.Equal("true", await http.GetStringAsync($"{fon}/document/{receipt}"));
        Assert.Equal("false", await http.GetStringAsync($"{fon}/document/{receipt[..^4]}AAAA"));

        // Deleting the certificate with a reason deactivates it, and document validation turns
        // false again until a PUT recommissions it.
        Assert.Equal("true", await (await http.DeleteAsync($"{fon}/certificate?reason=Lost")).Content.ReadAsStringAsync());
        Assert.False((bool)(await Get(http, $"{fon}/certificate"))[0]["activated"]);
        Assert.Equal("false", await http.GetStringAsync($"{fon}/document"));
        Assert.Equal("true", await (await http.PutAsync($"{fon}/certificate?recommissionDate=2024-05-01", null)).Content.ReadAsStringAsync());
        Assert.True((bool)(await Get(http, $"{fon}/certificate"))[0]["activated"]);

        // The cash register can likewise be taken out and recommissioned, with each step answering
        // true.
        Assert.Equal("true", await (await http.DeleteAsync($"{fon}/cashregister?reason=Closed")).Content.ReadAsStringAsync());
        Assert.Equal("true", await http.GetStringAsync($"{fon}/cashregister?expectedResponse=false"));
        Assert.Equal("true", await (await http.PutAsync($"{fon}/cashregister?recommissionDate=2024-05-01", null)).Content.ReadAsStringAsync());
        Assert.Equal("true", await http.GetStringAsync($"{fon}/cashregister?expectedResponse=true"));

        var german = await CreateClient(http, "DE123456789");
        // A German client gets 400 on the Austrian aes endpoint but 404 on the fon endpoints, the
        // same as an unknown client id.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"/api/v1/management/austria/{german}/aes")).StatusCode);
        foreach (var other in new[] { german, Guid.NewGuid() })
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/v1/management/austria/{other}/fon/document")).StatusCode);
    }
}
