/*
 * Tests the Danish SAF-T routes: building the raw data to sign, checking one transaction's
 * signature, and checking a zipped audit file. Each signature is a detached CMS made here with a
 * self-signed ECDSA certificate, over raw data rebuilt locally in the same format the service
 * produces. Signatures chain, because each raw-data string begins with the previous transaction's
 * signature. Each test starts its own Service on new temp folders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class DenmarkTests
{
    const string Saft = "/api/v1/management/denmark/saft";
    /// <summary>
    /// The previous signature "0", register id and business number here match the values RawData
    /// writes, so the service's raw data can equal the local one.
    /// </summary>
    const string Query = "?previousSignature=0&uniqueCashRegisterId=1-1&businessIdentificationNumber=12345678";
    /// <summary>
    /// Static, so the key pair is made once for the class and shared by both tests; the certificate
    /// is valid for one day from now.
    /// </summary>
    static readonly X509Certificate2 Certificate = new CertificateRequest("CN=Till", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

    static string Sign(string rawData)
    {
        // The detached flag leaves the content out of the CMS, so a verifier must rebuild the raw
        // data itself to check the signature.
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(rawData)), true);
        // EndCertOnly embeds only the signing certificate, so the CMS carries the key needed to
        // verify it.
        cms.ComputeSignature(new CmsSigner(Certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
        return Convert.ToBase64String(cms.Encode());
    }

    /// <summary>A cash transaction at 10:00 UTC, 12:00 in Central European summer time.</summary>
    static string Transaction(int nr, decimal amount, string signature, bool root = true) =>
        $"<cashtransaction{(root ? " xmlns=\"urn:StandardAuditFile-Taxation-CashRegister:DK\"" : "")}><nr>{nr}</nr><transDate>2024-05-01</transDate><transTime>10:00:00</transTime>"
        + $"<transAmntIn>{amount}</transAmntIn><transAmntEx>{amount - 25}</transAmntEx><signature>{signature}</signature></cashtransaction>";

    /// <summary>
    /// The raw data gives 12:00 while Transaction gives 10:00, so the service must convert to
    /// Danish summer time. Example: RawData("0", 1, 125) is
    /// "0;12345678;1-1;2024-05-01T12:00:00;1;125.00;100.00".
    /// </summary>
    static string RawData(string previousSignature, int nr, decimal amount) => $"{previousSignature};12345678;1-1;2024-05-01T12:00:00;{nr};{amount}.00;{amount - 25}.00";

    /// <summary>
    /// The route takes the XML as a JSON string, so it is serialised with its quotes and escapes.
    /// </summary>
    static StringContent Body(string xml) => Json(JsonSerializer.Serialize(xml));

    [Fact]
    public async Task RawDataAndVerificationFollowTheSignedTransaction()
    {
        using var service = new Service();
        var http = service.Http();
        // The transaction is posted with an empty signature; the service must build the raw data
        // from it and the query alone.
        Assert.Equal(RawData("0", 1, 125), await (await http.PostAsync($"{Saft}/signatures/rawdata{Query}", Body(Transaction(1, 125, "")))).Content.ReadAsStringAsync());

        var signature = Sign(RawData("0", 1, 125));
        async Task<string> Verify(string xml, string query = Query) => await (await http.PostAsync($"{Saft}/signatures/verify{query}", Body(xml))).Content.ReadAsStringAsync();
        Assert.Equal("true", await Verify(Transaction(1, 125, signature)));
        // Amount 126 changes the raw data, so the signature over 125 no longer matches.
        Assert.Equal("false", await Verify(Transaction(1, 126, signature)));
        // Only "previousSignature=0" contains "=0", so this changes just the chained prefix of the
        // raw data.
        Assert.Equal("false", await Verify(Transaction(1, 125, signature), Query.Replace("=0", "=AAAA")));
        // An unreadable signature yields "false" rather than an error status.
        Assert.Equal("false", await Verify(Transaction(1, 125, "garbage")));
    }

    /// <summary>
    /// SignedAmount goes into the signed raw data and Amount into the XML, so making them differ
    /// imitates a transaction altered after signing.
    /// </summary>
    static async Task<string> Validate(HttpClient http, params (int Nr, decimal SignedAmount, decimal Amount)[] transactions)
    {
        var xml = new StringBuilder("<auditfile xmlns=\"urn:StandardAuditFile-Taxation-CashRegister:DK\"><company><companyIdent>12345678</companyIdent><location><cashregister><registerID>1-1</registerID>");
        var previous = "0";
        foreach (var (nr, signedAmount, amount) in transactions)
        {
            // Each signature covers raw data that starts with the previous one, which builds the
            // chain the validator follows.
            previous = Sign(RawData(previous, nr, signedAmount));
            xml.Append(Transaction(nr, amount, previous, false));
        }
        xml.Append("</cashregister></location></company></auditfile>");
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable. The writer is disposed first, then the archive,
        // which writes the zip's central directory before ToArray reads it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("saft.xml").Open()))
            writer.Write(xml);
        var form = new MultipartFormDataContent { { new ByteArrayContent(zip.ToArray()), "zipFile", "saft.zip" } };
        return await (await http.PostAsync($"{Saft}/validate", form)).Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task AuditFileValidationFindsBadSignaturesAndGaps()
    {
        using var service = new Service();
        var http = service.Http();
        Assert.Equal("[]", await Validate(http, (1, 100, 100), (2, 50, 50), (3, 75, 75)));
        // Transaction 3 is chained to the signature stored for 2, which is unchanged, so only
        // transaction 2 is reported.
        var altered = await Validate(http, (1, 100, 100), (2, 50, 51), (3, 75, 75));
        Assert.Single(JsonDocument.Parse(altered).RootElement.EnumerateArray());
        Assert.Contains("transaction 2 ", altered);
        // Numbers 2 then 4 leave out 3, which is reported as a gap.
        Assert.Contains("gap in nr between 2 and 4", await Validate(http, (1, 100, 100), (2, 50, 50), (4, 75, 75)));
        // A form without a "zipFile" part gives 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PostAsync($"{Saft}/validate", new MultipartFormDataContent { { new StringContent("x"), "other" } })).StatusCode);
    }
}
