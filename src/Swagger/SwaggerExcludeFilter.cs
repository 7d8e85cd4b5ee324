/*
 * Removes from each generated model schema the properties whose CLR property carries
 * SwaggerExcludeAttribute, matching the names without regard to case.
 */
using System.Linq;
using System.Reflection;
using Microsoft.OpenApi.Models;
using NorleZo.Fiscalisation.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace NorleZo.FiscalService.Base.Swagger
{
    public class SwaggerExcludeFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Schemas without properties, such as those of primitives or enums, are left as they
            // are.
            if (schema?.Properties == null || context == null || context.Type == null) { return; }

            //loop through swagger exclude decorated property names
            var excludedPropertyNames = context.Type.GetProperties().Where(t => t.GetCustomAttribute<SwaggerExcludeAttribute>() != null);
            // SingleOrDefault throws if two schema keys differ only in case.
            foreach (var excludedPropertyName in excludedPropertyNames)
            {
                //find the swagger property name (which is case insensitive)
                var propertyToRemove = schema.Properties.Keys.SingleOrDefault(sd => sd.ToLower() == excludedPropertyName.Name.ToLower());
                // Null when no schema key matches, for example when the property is serialized
                // under a different name.
                if (propertyToRemove != null)
                {
                    schema.Properties.Remove(propertyToRemove);
                }
            }
        }
    }
}
