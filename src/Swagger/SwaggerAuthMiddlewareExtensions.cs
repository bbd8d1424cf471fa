/*
 * Adds SwaggerAuthMiddleware to the pipeline, so it guards only requests that reach it after this
 * call.
 */
using Microsoft.AspNetCore.Builder;

namespace FENVOZO.Swagger;

public static class SwaggerAuthMiddlewareExtensions
{
    public static IApplicationBuilder UseSwaggerAuth(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<SwaggerAuthMiddleware>();
    }
}
