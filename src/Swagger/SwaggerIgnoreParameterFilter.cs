/*
 * Strips from each operation the parameters and multipart form fields that correspond to
 * properties marked with JsonIgnoreAttribute or SwaggerExcludeAttribute on the action's parameter
 * types.
 */
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;
using System.Reflection;
using NorleZo.Fiscalisation.Swagger;
using Newtonsoft.Json;

namespace NorleZo.FiscalService.Base.Swagger
{
    public class SwaggerIgnoreParameterFilter : IOperationFilter
    {
        public void Apply(Microsoft.OpenApi.Models.OpenApiOperation operation, OperationFilterContext context)
        {
            // Only direct public properties of each parameter type are inspected, not nested ones,
            // and the lazy query is evaluated again by Any and by foreach.
            var list = context.MethodInfo.GetParameters()
            .SelectMany(p => p.ParameterType.GetProperties()
            .Where(prop => prop
                .GetCustomAttribute<JsonIgnoreAttribute>() != null ||
                prop.GetCustomAttribute<SwaggerExcludeAttribute>() != null));
            
            if (list.Any())
            {
                foreach (var property in list)
                {
                    // The name match is exact and case-sensitive, so a parameter "clientId"
                    // survives when the property is "ClientId".
                    operation.Parameters = operation.Parameters
                    .Where(p => !p.Name
                    .Equals(property.Name, System.StringComparison.InvariantCulture))
                    .ToList();

                    // For multipart bodies the same property name is also dropped from the field
                    // encodings and, below, from the body schema.
                    if (operation.RequestBody?.Content?.ContainsKey("multipart/form-data") == true)
                    {
                        operation.RequestBody.Content["multipart/form-data"].Encoding.Remove(property.Name);
                    }
                    if (operation.RequestBody?.Content?.ContainsKey("multipart/form-data") == true)
                    {
                        operation.RequestBody.Content["multipart/form-data"].Schema.Properties.Remove(property.Name);
                    }
                }
            }
        }
    }
}
