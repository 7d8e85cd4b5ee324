/*
 * Configures Swashbuckle generation from the options object and an application name. It sets up a
 * single "v1" document, XML comment files for the application and the base library, the exclusion
 * filters from this folder, and oneOf polymorphism with a "type" discriminator for two base types.
 * Subtypes are listed by hand, so only the types named here appear as variants.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace NorleZo.FiscalService.Base.Swagger
{
    public static class SwaggerGenerator
    {
        public static void GenerateSwagger(SwaggerGenOptions c, string applicationName)
        {
            // GetExecutingAssembly is the assembly containing this class, so the version shown
            // comes from the library, not from the calling application.
            c.SwaggerDoc("v1", new OpenApiInfo
            {
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Title = "NorleZo Fiscalisation Service",
                Description = "",
                Contact = new OpenApiContact
                {
                    Name = "NorleZo Fiscalisation Team",
                    Url = new Uri("https://www.fiscal-vendor.example"),
                    Email = "office@fiscal-vendor.example"
                }
            });

            // Expects the XML documentation file next to the binaries, named after the
            // application; for example, applicationName "Foo.Api" reads Foo.Api.xml.
            c.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, applicationName + ".xml"));
            // This file name is fixed rather than derived from applicationName.
            c.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, "TrustedFiscalService.Base.xml"));

            c.SchemaFilter<SwaggerExcludeFilter>();
            c.OperationFilter<SwaggerIgnoreParameterFilter>();
            c.UseOneOfForPolymorphism();
            // Every polymorphic base type uses the same discriminator property name, "type".
            c.SelectDiscriminatorNameUsing(basetype => "type");
            // The discriminator value is the subtype's short class name, so a payload carries
            // "type": "DocumentPositionItem" or "ClientConfigurationAustria".
            c.SelectDiscriminatorValueUsing((subtype => subtype.Name));
            c.SelectSubTypesUsing(baseType =>
            {
                // Six document position kinds are offered as the variants of a position.
                if (baseType == typeof(Fiscalisation.Model.Document.DocumentPositionBase))
                {
                    return new[]
                    {
                        typeof(Fiscalisation.Model.Document.DocumentPositionText),
                        typeof(Fiscalisation.Model.Document.DocumentPositionSubTotal),
                        typeof(Fiscalisation.Model.Document.DocumentPositionItem),
                        typeof(Fiscalisation.Model.Document.DocumentPositionBooking),
                        typeof(Fiscalisation.Model.Document.DocumentPositionTotal),
                        typeof(Fiscalisation.Model.Document.DocumentPositionSubItem),
                    };
                }
                else if (baseType == typeof(Fiscalisation.Configuration.IFiscalImplementationConfiguration))
                {
                    // Seventeen configurations, one per country implementation plus the
                    // no-fiscalisation one. A configuration class missing from this list gets no
                    // oneOf entry in the generated document.
                    return new[]
                    {
                        typeof(Fiscalisation.Implementation.Germany.ClientConfigurationGermany),
                        typeof(Fiscalisation.Implementation.Austria.ClientConfigurationAustria),
                        typeof(Fiscalisation.Implementation.NoFiscalisation.ClientConfigurationNoFiscalisation),
                        typeof(Fiscalisation.Implementation.Bulgaria.ClientConfigurationBulgaria),
                        typeof(Fiscalisation.Implementation.Denmark.ClientConfigurationDenmark),
                        typeof(Fiscalisation.Implementation.France.ClientConfigurationFrance),
                        typeof(Fiscalisation.Implementation.Poland.ClientConfigurationPoland),
                        typeof(Fiscalisation.Implementation.Sweden.ClientConfigurationSweden),
                        typeof(Fiscalisation.Implementation.Romania.ClientConfigurationRomania),
                        typeof(Fiscalisation.Implementation.Spain.ClientConfigurationSpain),
                        typeof(Fiscalisation.Implementation.Italy.ClientConfigurationItaly),
                        typeof(Fiscalisation.Implementation.Serbia.ClientConfigurationSerbia),
                        typeof(Fiscalisation.Implementation.Lithuania.ClientConfigurationLithuania),
                        typeof(Fiscalisation.Implementation.Hungary.ClientConfigurationHungary),
                        typeof(Fiscalisation.Implementation.Croatia.ClientConfigurationCroatia),
                        typeof(Fiscalisation.Implementation.Slovenia.ClientConfigurationSlovenia),
                        typeof(Fiscalisation.Implementation.Canada.ClientConfigurationCanada),
                    };
                }
                // Any other base type gets no subtypes and is documented as a plain schema.
                return Enumerable.Empty<Type>();
            });
        }
    }
}
