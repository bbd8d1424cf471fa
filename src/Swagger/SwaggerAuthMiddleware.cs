/*
 * Gates requests with HTTP Basic authentication: Invoke checks the Authorization header against
 * the SwaggerAuthOptions credentials resolved for the request, then either passes control to the
 * next delegate or ends the request with 401 and a Basic challenge.
 */
using System;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace FENVOZO.Swagger;

public class SwaggerAuthMiddleware(RequestDelegate next)
{
    private const string Scheme = "Basic";

    public async Task Invoke(HttpContext context, IOptions<SwaggerAuthOptions> options)
    {
        var authHeader = context.Request.Headers[HeaderNames.Authorization];
        if (!IsAuthorized(authHeader, options.Value))
        {
            context.Response.Headers[HeaderNames.WWWAuthenticate] = Scheme;
            
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            // Returning without calling next ends the pipeline here, so nothing after this
            // middleware sees the request.
            return;
        }

        await next.Invoke(context);
    }

    private static bool IsAuthorized(string? authHeader, SwaggerAuthOptions options)
    {
        if (string.IsNullOrEmpty(authHeader) ||
            !authHeader.StartsWith(Scheme))
            return false;

        // Malformed Base64, or a header of just "Basic" that is too short for the slice, throws
        // here and is caught as a refusal.
        try
        {
            // Skips "Basic " (scheme plus one space) and decodes "login:password"; only the first
            // ':' splits, so a password may contain ':'.
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader[(Scheme.Length + 1)..])).Split(':', 2);
            // A decoded value without ':' gives one part and fails; both comparisons are ordinal
            // and case-sensitive.
            return credentials.Length == 2 && credentials[0] == options.SwaggerLogin && credentials[1] == options.SwaggerPassword;
        }
        catch
        {
            return false;
        }
    }
}
