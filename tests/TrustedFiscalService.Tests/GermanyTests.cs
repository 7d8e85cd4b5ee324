/*
 * Tests the German TSE handling. Opening-stock bookings are signed on a file-based TSE kept in a
 * directory of the client, and renaming that directory makes the service treat the TSE as
 * unplugged. SignedBy checks a booking's signature against the TSE's log file and key.pem. The
 * library's Tse class starts transactions straight on that directory, so the service sees them as
 * open transactions it did not start. The routes under test report status, sign offline bookings
 * later, cancel open transactions, replace the TSE and export its logs and the journal.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorleZo.Fiscalisation.Implementation.Germany.Tse;
using Xunit;
using static TrustedFiscalService.Tests.Service;

namespace TrustedFiscalService.Tests;

public class GermanyTests
{
    /// <summary>
    /// Books 10 EUR cash opening stock. EnsureSuccessStatusCode makes any failed booking throw in
    /// the test.
    /// </summary>
    static async Task<JsonNode> Book(HttpClient http, Guid id) => JsonNode.Parse(await (await http.PostAsync(
        $"/api/v1/closing/{id}/book/openingStock?userId=1&userCaption=Anna", Json("[{\"paymentType\":\"Cash\",\"currencyIsoCode\":\"EUR\",\"amount\":10}]"))).EnsureSuccessStatusCode().Content.ReadAsStringAsync());

    /// <summary>
    /// Reads the TSE directory from the client's stored configuration, so a replacement shows up as
    /// a new value.
    /// </summary>
    static async Task<string> TseDirectory(HttpClient http, Guid id) =>
        (string)(await Get(http, $"/api/v1/management/clients/{id}"))["fiscalModulImplementationConfiguration"]["tseDirectory"];

    /// <summary>Whether the response's signature is the one of its log message on the TSE and verifies with the TSE's key.</summary>
    static bool SignedBy(string tseDirectory, JsonNode response)
    {
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(tseDirectory, "logs"), $"{(long)response["signatureCounter"]:D10}_*").Single()).Split('\n');
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(tseDirectory, "key.pem")));
        // Both must hold: the response carries the logged signature, and that signature verifies
        // over the logged data with the TSE key.
        return log[1] == (string)response["signature"] && key.VerifyData(Encoding.UTF8.GetBytes(log[0]), Convert.FromBase64String(log[1]), HashAlgorithmName.SHA256);
    }

    [Fact]
    public async Task BookingsAreSignedOnTheTseAndWaitAsOfflineSignaturesWhileItIsUnplugged()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "DE123456789");
        var tse = $"/api/v1/management/germany/{id}/tse";
        (await http.PutAsync($"{tse}/connectTest", null)).EnsureSuccessStatusCode();
        Assert.Equal("\"Online\"", await http.GetStringAsync($"{tse}/status"));
        Assert.Equal($"[\"{id}\"]", await http.GetStringAsync($"{tse}/listClients"));
        var directory = await TseDirectory(http, id);
        var signed = await Book(http, id);
        // The first booking of a new client gets transaction number 1.
        Assert.Equal(1, (int)signed["transactionNumber"]);
        Assert.True(SignedBy(directory, signed));

        // Renaming the directory makes its files unreachable for the service.
        Directory.Move(directory, directory + "-unplugged");
        Assert.Equal(HttpStatusCode.RequestTimeout, (await http.PutAsync($"{tse}/connectTest", null)).StatusCode);
        Assert.Equal("\"Offline\"", await http.GetStringAsync($"{tse}/status"));
        // Bookings still succeed while the TSE is offline, but carry no signature.
        Assert.Null((await Book(http, id))["signature"]);
        await Book(http, id);
        Assert.Equal("2", await http.GetStringAsync($"{tse}/openOfflineSignatures/count"));
        // The two offline bookings are transactions 2 and 3, after the signed transaction 1.
        Assert.Equal("[2,3]", await http.GetStringAsync($"{tse}/openOfflineSignatures"));
        // Replacement is refused while offline signatures are still open.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsync($"{tse}/replace?tseDriver=Usb", null)).StatusCode);

        Directory.Move(directory + "-unplugged", directory);
        // Counts 0 and -2 are rejected, yet -1 is accepted below and signs every open one; count=1
        // signs the oldest, leaving 3.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PutAsync($"{tse}/openOfflineSignatures?count=0", null)).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.PutAsync($"{tse}/openOfflineSignatures?count=-2", null)).StatusCode);
        (await http.PutAsync($"{tse}/openOfflineSignatures?count=1", null)).EnsureSuccessStatusCode();
        Assert.Equal("[3]", await http.GetStringAsync($"{tse}/openOfflineSignatures"));
        (await http.PutAsync($"{tse}/openOfflineSignatures?count=-1", null)).EnsureSuccessStatusCode();
        Assert.Equal("0", await http.GetStringAsync($"{tse}/openOfflineSignatures/count"));
        // Log names start with the padded counter, so ordering the paths puts the last signature
        // last; it belongs to transaction 3.
        Assert.Contains(";3;", File.ReadAllText(Directory.GetFiles(Path.Combine(directory, "logs")).Order().Last()));

        // For a client id the service does not know, connectTest still succeeds, the status is
        // Offline and the list is empty.
        var unknown = $"/api/v1/management/germany/{Guid.NewGuid()}/tse";
        (await http.PutAsync($"{unknown}/connectTest", null)).EnsureSuccessStatusCode();
        Assert.Equal("\"Offline\"", await http.GetStringAsync($"{unknown}/status"));
        Assert.Equal("[]", await http.GetStringAsync($"{unknown}/listClients"));
    }

    [Fact]
    public async Task StartedTransactionsAreCancelledAndBlockTheReplacementUnlessForced()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "DE123456789");
        var tse = $"/api/v1/management/germany/{id}/tse";
        await Book(http, id);
        var directory = await TseDirectory(http, id);
        // The transaction is started but never finished, so the service lists it as open;
        // StartTransaction returns its number.
        var started = new Tse(directory).StartTransaction(id.ToString(), "Kassenbeleg-V1", "");
        Assert.Equal($"[{started}]", await http.GetStringAsync($"{tse}/listTransactions"));
        // An open transaction blocks the replacement as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsync($"{tse}/replace?tseDriver=Usb", null)).StatusCode);

        // DELETE cancels the open transactions and returns each cancellation signed on the TSE.
        var cancelled = JsonNode.Parse(await (await http.DeleteAsync($"{tse}/listTransactions")).Content.ReadAsStringAsync()).AsArray().Single();
        Assert.Equal(started, (long)cancelled["transactionNumber"]);
        Assert.True(SignedBy(directory, cancelled));
        Assert.Equal("[]", await http.GetStringAsync($"{tse}/listTransactions"));

        // Another open transaction, so only forceReplace=true lets the replacement go ahead.
        new Tse(directory).StartTransaction(id.ToString(), "Kassenbeleg-V1", "");
        (await http.PutAsync($"{tse}/replace?tseDriver=Sd&forceReplace=true", null)).EnsureSuccessStatusCode();
        var replaced = await TseDirectory(http, id);
        // The replacement gets a new directory, and later bookings are signed with its key.
        Assert.NotEqual(directory, replaced);
        Assert.True(SignedBy(replaced, await Book(http, id)));
        (await http.PutAsync($"{tse}/replace?tseDriver=Cloud", null)).EnsureSuccessStatusCode();
        Assert.Equal("Cloud", (string)(await Get(http, $"/api/v1/management/clients/{id}"))["fiscalModulImplementationConfiguration"]["tseDriver"]);
    }

    [Fact]
    public async Task TarAndTaxonomyExportTheLogsAndTheJournal()
    {
        using var service = new Service();
        var http = service.Http();
        var id = await CreateClient(http, "DE123456789");
        var germany = $"/api/v1/management/germany/{id}";
        await Book(http, id);
        var directory = await TseDirectory(http, id);
        // Left open so that deleteData must keep its log.
        var started = new Tse(directory).StartTransaction(id.ToString(), "Kassenbeleg-V1", "");

        var tar = new TarReader(await http.GetStreamAsync($"{germany}/tse/tar"));
        var entries = 0;
        while (tar.GetNextEntry() != null)
            entries++;
        // The export holds as many entries as there are log files, three here.
        Assert.Equal(3, entries);
        Assert.Equal(3, Directory.GetFiles(Path.Combine(directory, "logs")).Length);
        await http.GetStreamAsync($"{germany}/tse/tar?deleteData=true");
        // After the export with deleteData only the open transaction's log is left; [10..] skips
        // its ten-digit counter prefix.
        Assert.Equal($"_{started}_StartTransaction.log", Path.GetFileName(Directory.GetFiles(Path.Combine(directory, "logs")).Single())[10..]);

        using var zip = new ZipArchive(await http.GetStreamAsync($"{germany}/taxonomy?fromDate=2024-01-01&tillDate={DateTime.Now:yyyy-MM-dd}"));
        var documents = new StreamReader(zip.GetEntry("documents.csv").Open()).ReadToEnd().Trim().Split('\n');
        // The header row plus the one booking, whose row starts with 1.
        Assert.Equal(2, documents.Length);
        Assert.StartsWith("1;", documents[1]);
        // This range ends before the booking made now, so only the header is left.
        using var empty = new ZipArchive(await http.GetStreamAsync($"{germany}/taxonomy?fromDate=2024-01-01&tillDate=2024-12-31"));
        Assert.Single(new StreamReader(empty.GetEntry("documents.csv").Open()).ReadToEnd().Trim().Split('\n'));
        // A fromDate of 2015-06-01, and a fromDate two days ahead, are both rejected with 422; an
        // unknown client gives 404.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.GetAsync($"{germany}/taxonomy?fromDate=2015-06-01&tillDate=2024-12-31")).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await http.GetAsync($"{germany}/taxonomy?fromDate={DateTime.Now.AddDays(2):yyyy-MM-dd}&tillDate=2024-12-31")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/api/v1/management/germany/{Guid.NewGuid()}/taxonomy?fromDate=2024-01-01&tillDate=2024-12-31")).StatusCode);
    }
}
