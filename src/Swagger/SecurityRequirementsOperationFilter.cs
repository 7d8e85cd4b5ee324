/*
 * Marks each Swagger operation that requires authorization with a reference to the security scheme
 * named "Basic" and a documented 401 response, and leaves anonymous operations unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace NorleZo.FiscalService.Base.Swagger
{
    /// <summary>
    /// Swagger security requirements operation filter
    /// </summary>
    /// <seealso cref="IOperationFilter" />
    public class SecurityRequirementsOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Attributes count on either the controller class or the action, and passing true also
            // includes inherited ones, so a base controller's Authorize applies.
            var hasAuthorize = context.MethodInfo.DeclaringType.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any() ||
                               context.MethodInfo.GetCustomAttributes(true).OfType<AuthorizeAttribute>().Any();

            var allowAnonymous = context.MethodInfo.DeclaringType.GetCustomAttributes(true).OfType<AllowAnonymousAttribute>().Any() ||
                                 context.MethodInfo.GetCustomAttributes(true).OfType<AllowAnonymousAttribute>().Any();

            // AllowAnonymous on either level wins, even when Authorize sits on the method and
            // AllowAnonymous on the class.
            if (!hasAuthorize || allowAnonymous)
            {
                return;
            }

            operation.Security = new List<OpenApiSecurityRequirement>
            {
                new OpenApiSecurityRequirement
                {
                    // The reference names a security definition by its id. The scope list is empty
                    // because Basic authentication has no scopes.
                    [new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference
                        {
                            Type = ReferenceType.SecurityScheme,
                            Id = "Basic"
                        }
                    }] = new List<string>()
                }
            };

            // Add throws an ArgumentException if the operation already documents a "401" response.
            operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
        }
    }
}
