/*
 * Tests startup behaviour. The version route answers without credentials while client routes give
 * 401, and the Swagger document lists every controller's routes and marks which operations need
 * security. Exceptions come back as a JSON error model whose StatusCode equals the HTTP status.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace TrustedFiscalService.Tests;

public class StartTests
{
    [Fact]
    public async Task VersionIsAnonymousOtherRoutesNeedCredentialsAndSwaggerListsAllControllers()
    {
        using var service = new Service();
        var anonymous = service.Http(false);
        // The service version needs no credentials.
        Assert.Equal("\"1.0.0.0\"", await anonymous.GetStringAsync("/api/v1/information/version"));
        // Without credentials this gives 401 even for an unknown client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/information/client/3f2504e0-4f89-11d3-9a0c-0305e82c3301/status")).StatusCode);

        var swagger = await anonymous.GetStringAsync("/swagger/v1/swagger.json");
        foreach (var route in new[] { "/api/v1/closing/", "/api/v1/information/", "/api/v1/management/clients", "/api/v1/management/austria/", "/api/v1/management/germany/", "/api/v1/management/denmark/" })
            Assert.Contains(route, swagger);
        var paths = System.Text.Json.Nodes.JsonNode.Parse(swagger)["paths"];
        // The anonymous version route has no security entry, while a closing route has one.
        Assert.Null(paths["/api/v1/information/version"]["get"]["security"]);
        Assert.NotNull(paths["/api/v1/closing/{clientId}/actualStock"]["get"]["security"]);
    }

    [Theory]
    [InlineData("/api/v1/information/version/00000000-0000-0000-0000-000000000000", HttpStatusCode.UnprocessableEntity)]
    [InlineData("/api/v1/closing/3f2504e0-4f89-11d3-9a0c-0305e82c3301/actualStock", HttpStatusCode.NotFound)]
    [InlineData("/api/v1/information/XYZ/getVatIdentification?vatPercent=1&requestDate=2024-01-01", HttpStatusCode.NotAcceptable)]
    [InlineData("/api/v1/information/client/3f2504e0-4f89-11d3-9a0c-0305e82c3301/getTaxFreeVat", HttpStatusCode.InternalServerError)]
    public async Task ExceptionsComeBackAsErrorModelWithTheirStatusCode(string url, HttpStatusCode statusCode)
    {
        using var service = new Service();
        var response = await service.Http().GetAsync(url);
        Assert.Equal(statusCode, response.StatusCode);
        // The error model keeps PascalCase names, with StatusCode written before Message.
        Assert.Contains($"\"StatusCode\":{(int)statusCode},\"Message\":", await response.Content.ReadAsStringAsync());
    }
}
