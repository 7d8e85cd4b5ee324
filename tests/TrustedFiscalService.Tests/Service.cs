/*
 * Hosts the real application in memory with WebApplicationFactory and points its Configuration,
 * Data and Cloud directories at subfolders of Root. Passing the Root of an earlier instance starts
 * the service again on the same state. The static helpers build JSON bodies, create a client
 * through the cloud route and read JSON, throwing on any error status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TrustedFiscalService.Tests;

/// <summary>The service on its own temp folders; a second instance on the same folders is a restart.</summary>
public sealed class Service(string root = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// Without a root, a new temp folder whose name starts with "tfs" is made.
    /// </summary>
    public string Root { get; } = root ?? Directory.CreateTempSubdirectory("tfs").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var folder in new[] { "Configuration", "Data", "Cloud" })
            builder.UseSetting(folder + "Directory", Path.Combine(Root, folder));
    }

    public HttpClient Http(bool authenticated = true)
    {
        var http = CreateClient();
        if (authenticated)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:fiscal")));
        return http;
    }

    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>Creates a client by cloud and returns its id.</summary>
    public static async Task<Guid> CreateClient(HttpClient http, string vatNumber, string terminal = "1")
    {
        // Store number is always 1; terminal defaults to "1", so a second client for the same VAT
        // number must pass another terminal.
        var response = await http.PutAsync($"/api/v1/management/clients/byCloud?Type=VatNumber&Identification={vatNumber}&storeNumber=1&terminalNumber={terminal}&cloudApiKey=k", Json("\"s\""));
        // The body is the new client's id as a JSON string.
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Guid>();
    }

    public static async Task<JsonNode> Get(HttpClient http, string url) =>
        JsonNode.Parse(await (await http.GetAsync(url)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
}
