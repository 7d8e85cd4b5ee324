using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using idunno.Authentication.Basic;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using NorleZo.Common.Utils;
using NorleZo.FiscalService;
using NorleZo.FiscalService.Base.Middleware;
using NorleZo.FiscalService.Base.Swagger;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using FileConfigurationProvider = NorleZo.Fiscalisation.Configuration.FileConfigurationProvider;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.Get<AppSettings>();
var configurationProvider = new FileConfigurationProvider(Path.GetFullPath(settings.ConfigurationDirectory));
var cloudService = new CloudService(Path.GetFullPath(settings.CloudDirectory));

builder.Services.AddSingleton<IAppSettings>(settings);
builder.Services.AddSingleton<ConfigurationProviderBase>(configurationProvider);
builder.Services.AddSingleton(cloudService);
builder.Services.AddSingleton<ITrustedFiscalModuleService>(new TrustedFiscalModuleService(configurationProvider, cloudService, Path.GetFullPath(settings.DataDirectory)));
builder.Services.AddControllers().AddNewtonsoftJson(o => o.SerializerSettings.Converters = JsonHelper.Settings.Converters);
builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme).AddBasic(o =>
{
    // The service listens on plain http on 127.0.0.1.
    o.AllowInsecureProtocol = true;
    o.Events = new BasicAuthenticationEvents
    {
        OnValidateCredentials = context =>
        {
            if (context.Username == settings.UserName && context.Password == settings.Password)
            {
                context.Principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, context.Username)], context.Scheme.Name));
                context.Success();
            }
            return Task.CompletedTask;
        },
    };
});
builder.Services.AddAuthorization();
builder.Services.AddSwaggerGen(c =>
{
    SwaggerGenerator.GenerateSwagger(c, "TrustedFiscalService");
    c.AddSecurityDefinition("Basic", new OpenApiSecurityScheme { Type = SecuritySchemeType.Http, Scheme = "basic" });
    c.OperationFilter<SecurityRequirementsOperationFilter>();
});
builder.Services.AddSwaggerGenNewtonsoftSupport();

var app = builder.Build();
app.ConfigureGlobalExceptionHandler();
app.UseSwagger();
app.UseSwaggerUI();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program
{
}
