/*
 * A schema filter that marks as integer the schema of each DateTime or DateTime? property using
 * the Newtonsoft EpochDateTimeConverter, and of each DateTimeOffset or DateTimeOffset? property
 * using EpochDateTimeOffsetConverter, matching schema keys to property names without regard to
 * case.
 */
using System;
using System.Linq;
using Microsoft.OpenApi;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FENVOZO.Swagger;

public class SwaggerEpochDate : ISchemaFilter
{
    public void Apply(IOpenApiSchema model, SchemaFilterContext context)
    {
        // && binds tighter than ||, so each date type is paired only with its own converter.
        var members = context.Type.GetProperties()
            .Where(x => (x.PropertyType == typeof(DateTime) || x.PropertyType == typeof(DateTime?)) &&
                        HasConverterAttribute(x, typeof(EpochDateTimeConverter)) ||
                        (x.PropertyType == typeof(DateTimeOffset) || x.PropertyType == typeof(DateTimeOffset?)) &&
                        HasConverterAttribute(x, typeof(EpochDateTimeOffsetConverter)));

        foreach (var property in members)
        {
            // If the schema has no properties or no key matches, key is null and the property is
            // skipped.
            var key = model.Properties?.Keys
                .FirstOrDefault(x => x.Equals(property.Name, StringComparison.InvariantCultureIgnoreCase));
            if (!string.IsNullOrEmpty(key))
            {
                // Only inline OpenApiSchema values are edited; other IOpenApiSchema kinds are left
                // as they are.
                if (model.Properties[key] is not OpenApiSchema schema)
                    continue;

                schema.Type = JsonSchemaType.Integer;
            }
        }
    }

    private static bool HasConverterAttribute(System.Reflection.PropertyInfo property, Type converterType)
    {
        // Only the first JsonConverterAttribute declared on the property itself is read, and its
        // converter type must match exactly.
        var attributes = property.GetCustomAttributes(typeof(JsonConverterAttribute), false).FirstOrDefault() as JsonConverterAttribute;
        return attributes?.ConverterType == converterType;
    }
}
