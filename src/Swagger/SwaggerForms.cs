/*
 * Rewrites an operation's documented request body from its single form-bound action parameter.
 * Apply finds the form-bound parameters, and GenerateRequestBodyFromBodyParameter builds one
 * media-type entry per content type. InferRequestContentTypes chooses those types from Consumes
 * attributes first, then from API explorer formats, and the caller falls back to
 * multipart/form-data.
 */
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FENVOZO.Swagger
{
    public class SwaggerForms : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var bodyParameters = context.ApiDescription.ActionDescriptor.Parameters.Where(x => x.BindingInfo?.BindingSource == Microsoft.AspNetCore.Mvc.ModelBinding.BindingSource.Form).ToList();
            // With zero or several form-bound parameters, such as two [FromForm] arguments, the
            // operation keeps whatever request body was already generated.
            if (bodyParameters.Count != 1)
            {
                return;
            }

            // Replaces any request body produced earlier for this operation.
            operation.RequestBody = GenerateRequestBodyFromBodyParameter(context.ApiDescription, context.SchemaRepository, bodyParameters[0], context);
        }

        private OpenApiRequestBody GenerateRequestBodyFromBodyParameter(
            ApiDescription apiDescription,
            SchemaRepository schemaRepository,
            ParameterDescriptor bodyParameter,
            OperationFilterContext context)
        {
            var requestContentTypes = InferRequestContentTypes(apiDescription);
            if (!requestContentTypes.Any())
            {
                // Reached when neither Consumes attributes nor API explorer formats supply a
                // content type.
                requestContentTypes = new[] { "multipart/form-data" };
            }

            // Every content type gets a schema for the parameter's whole type, generated through
            // the shared schema repository.
            return new OpenApiRequestBody
            {
                Content = requestContentTypes.ToDictionary(
                    contentType => contentType,
                    contentType => new OpenApiMediaType
                    {
                        Schema = context.SchemaGenerator.GenerateSchema(bodyParameter.ParameterType, schemaRepository, null, null)
                    })
            };
        }

        private IEnumerable<string> InferRequestContentTypes(ApiDescription apiDescription)
        {
            // Distinct matters because ToDictionary throws on a content type repeated across
            // attributes.
            var consumesContentTypes = apiDescription.CustomAttributes()
                .OfType<ConsumesAttribute>()
                .SelectMany(attr => attr.ContentTypes)
                .Distinct();

            if (consumesContentTypes.Any())
            {
                return consumesContentTypes;
            }

            var apiExplorerContentTypes = apiDescription.SupportedRequestFormats
                .Select(format => format.MediaType)
                .Distinct();

            if (apiExplorerContentTypes.Any())
            {
                return apiExplorerContentTypes;
            }

            // An empty result, not null, lets the caller's Any check trigger the default.
            return Enumerable.Empty<string>();
        }
    }
}
