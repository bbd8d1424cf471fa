/*
 * ASP.NET Core middleware that logs incoming requests the log service accepts. It reads the
 * buffered request body and swaps the response body for a memory stream so the downstream output
 * can be read. It then copies that output back to the real stream and appends headers if enabled
 * before saving. AddLog registers a transient ILogService, and UseLog puts the middleware into the
 * pipeline, where Invoke receives its services per request.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Logging middleware
/// </summary>
public class LogMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// Create new instance
    /// </summary>
    public LogMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Write log
    /// </summary>
    public async Task Invoke(HttpContext context, ILogService log, TimeProvider timeProvider, IOptions<ApiLogOptions> config)
    {
        // Check sees only the path, without host or query string, while the saved Url is the full
        // display URL.
        if (!log.Check(context.Request.Path.ToString()))
        {
            await _next(context);
            return;
        }

        var message = new LogMessage
        {
            Url = context.Request.GetDisplayUrl(),
            Start = timeProvider.GetUtcNow(),
            Request = await FormatRequest(context.Request)
        };

        using (var responseBodyStream = new MemoryStream())
        {
            var originalResponseBodyReference = context.Response.Body;
            context.Response.Body = responseBodyStream;

            // An exception from the pipeline still restores the original body stream, so error
            // handlers can write to it; nothing is saved for that request.
            try
            {
                await _next(context);

                message.End = timeProvider.GetUtcNow();
                message.Response = await FormatResponse(context.Response);
                message.StatusCode = context.Response.StatusCode;

                // FormatResponse leaves the memory stream at position 0, so the whole captured
                // body reaches the client. Without that rewind, nothing would be copied.
                await responseBodyStream.CopyToAsync(originalResponseBodyReference);
            }
            finally
            {
                context.Response.Body = originalResponseBodyReference;
            }
        }

        // Headers are appended after the pipeline has run. Each header goes on its own line, with
        // multiple values joined by commas through StringValues formatting.
        if (config.Value.ApiLogHeaders)
        {
            message.Request += Environment.NewLine + string.Join(Environment.NewLine, context.Request.Headers.Select(x
                => $"\"{x.Key}\": {x.Value}"));

            message.Response += Environment.NewLine + string.Join(Environment.NewLine, context.Response.Headers.Select(x
                => $"\"{x.Key}\": {x.Value}"));
        }

        await log.Save(message);
    }

    private static async Task<string> FormatRequest(HttpRequest request)
    {
        // Buffering lets the body be read here and read again by later middleware once the
        // position is reset to 0.
        request.EnableBuffering();

        string requestBody = await new StreamReader(request.Body).ReadToEndAsync();
        request.Body.Position = 0;

        return requestBody;
    }

    private static async Task<string> FormatResponse(HttpResponse response)
    {
        // After the pipeline writes, the memory stream sits at its end, so it is rewound before
        // reading.
        response.Body.Position = 0;

        string responseBody = await new StreamReader(response.Body).ReadToEndAsync();
        response.Body.Position = 0;

        return responseBody;
    }
}

/// <summary>
/// Extension methods
/// </summary>
public static class LogMiddlewareExtensions
{
    /// <summary>
    /// Use new logger
    /// </summary>
    public static IServiceCollection AddLog<T>(this IServiceCollection services) where T : class, ILogService {
        return services.AddTransient<ILogService, T>();
    }

    /// <summary>
    /// Add logger
    /// </summary>
    public static IApplicationBuilder UseLog(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<LogMiddleware>();
    }
}
