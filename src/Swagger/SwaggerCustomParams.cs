/*
 * An operation filter that appends parameters to every Swagger operation: first the list fixed at
 * registration, then an optional string header for each name listed by an IHeaderFilter among the
 * action's filters. CustomParams registers it and hands the list to its constructor.
 */
using System.Collections.Generic;
using System.Linq;
using FENVOZO.Web.Api;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FENVOZO.Swagger;

public class SwaggerCustomParams(List<OpenApiParameter> parameters) : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Parameters can be null on an operation that has none; creating the list lets the adds
        // below run.
        operation.Parameters ??= [];

        foreach (var param in parameters)
        {
            // The same OpenApiParameter objects are added to each operation, not new instances.
            operation.Parameters.Add(param);
        }

        foreach (var header in context.ApiDescription.ActionDescriptor.FilterDescriptors.Select(x => x.Filter).OfType<IHeaderFilter>())
        {
            foreach (var headerName in header.Headers)
            {
                operation.Parameters.Add(Create(headerName));
            }
        }
    }

    /// <summary>
    /// The defaults give an optional string header, the form used for the filter headers above.
    /// </summary>
    public static OpenApiParameter Create(
        string name,
        ParameterLocation @in = ParameterLocation.Header,
        JsonSchemaType type = JsonSchemaType.String,
        bool required = false)
    {
        return new OpenApiParameter
        {
            Name = name,
            In = @in,
            Schema = new OpenApiSchema { Type = type },
            Required = required
        };
    }
}

public static class SwaggerCustomParamsExtensions
{
    public static void CustomParams(this SwaggerGenOptions options, params OpenApiParameter[] parameters)
    {
        options.OperationFilter<SwaggerCustomParams>(parameters.ToList());
    }
}
