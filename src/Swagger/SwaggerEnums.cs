using System;
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FENVOZO.Swagger;

/// <summary>
/// Writes enum values into descriptions and wraps nullable enum properties in a oneOf schema with null.
/// </summary>
public class SwaggerEnums : ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        if (context.Type.IsEnum)
        {
            // Example: enum { A = 1, B = 2 } gives "1 = A, 2 = B"; values outside Int32 range make
            // Convert.ToInt32 throw.
            schema.Description = DescribeEnum(context.Type);
        }

        if (schema is not OpenApiSchema openApiSchema ||
            openApiSchema.Properties is null or { Count: 0 })
        {
            return;
        }

        foreach (var schemaProperty in openApiSchema.Properties)
        {
            // Schema keys may be camel-cased, so member lookup ignores case.
            var memberInfo = context.Type.GetMember(schemaProperty.Key,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.IgnoreCase).FirstOrDefault();
            if (memberInfo == null)
            {
                // An unmatched property is skipped; later properties are still processed.
                continue;
            }

            var memberType = memberInfo.GetMemberType();
            if (memberType != null)
            {
                var underlyingType = Nullable.GetUnderlyingType(memberType);
                if (underlyingType is { IsEnum: true })
                {
                    // Wrapping in OneOf keeps the enum reference beside a null schema, so a value
                    // is either null or one of the enum's.
                    var referenceSchema = new OpenApiSchema
                    {
                        OneOf = [new OpenApiSchema { Type = JsonSchemaType.Null }, schemaProperty.Value]
                    };

                    // Replacing the value of an existing key while enumerating the same dictionary
                    // may throw on some implementations.
                    openApiSchema.Properties[schemaProperty.Key] = referenceSchema;
                }
            }
        }
    }

    private static string DescribeEnum(Type type)
        => string.Join(", ", Enum.GetValues(type).OfType<Enum>().Select(x => $"{Convert.ToInt32(x)} = {Enum.GetName(x.GetType(), x)}"));
}

public static class MemberInfoExtensions
{
    /// <summary>
    /// Any member that is not a property is cast to FieldInfo; other member kinds throw.
    /// </summary>
    public static Type? GetMemberType(this System.Reflection.MemberInfo memberInfo)
        => (memberInfo as System.Reflection.PropertyInfo)?.PropertyType ?? ((System.Reflection.FieldInfo)memberInfo).FieldType;
}
