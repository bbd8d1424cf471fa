/*
 * Outgoing HttpClient handler that logs each request the log service accepts, checked against the
 * full request URI. It captures the request body, and the headers when enabled, then forwards the
 * call. It fills in the end time, response body, headers and status, then saves. A failing send is
 * saved with the exception text as its response and rethrown.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Logging http message handler
/// </summary>
public class LogMessageHandler : DelegatingHandler
{
    private readonly IServiceScopeFactory _services;
    private readonly TimeProvider _timeProvider;
    private readonly ApiLogOptions _config;

    /// <summary>
    /// Create new instance
    /// </summary>
    public LogMessageHandler(IServiceScopeFactory services, TimeProvider timeProvider, IOptions<ApiLogOptions> config)
    {
        _services = services;
        _timeProvider = timeProvider;
        _config = config.Value;
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Each send gets a new scope, so every call has its own ILogService instance, which is
        // disposed when SendAsync returns, after the save.
        using var scope = _services.CreateScope();
        var log = scope.ServiceProvider.GetRequiredService<ILogService>();

        if (!log.Check(request.RequestUri?.ToString() ?? string.Empty))
            return await base.SendAsync(request, cancellationToken);

        var logMessage = new LogMessage
        {
            Url = request.RequestUri?.ToString() ?? string.Empty,
            Start = _timeProvider.GetUtcNow(),
            Request = request.Content is not null ? await request.Content.ReadAsStringAsync(cancellationToken) : string.Empty
        };

        if (_config.ApiLogHeaders)
        {
            // Each header is written on its own line with only its first value, for example
            // "Accept": application/json.
            logMessage.Request += Environment.NewLine + string.Join(Environment.NewLine, request.Headers.Select(x
                => $"\"{x.Key}\": {x.Value.FirstOrDefault()}"));
        }

        try
        {
            var response = await base.SendAsync(request, cancellationToken);

            logMessage.End = _timeProvider.GetUtcNow();
            logMessage.Response = response.Content is not null ? await response.Content.ReadAsStringAsync(cancellationToken) : string.Empty;

            if (_config.ApiLogHeaders)
            {
                logMessage.Response += Environment.NewLine + string.Join(Environment.NewLine, response.Headers.Select(x
                    => $"\"{x.Key}\": {x.Value.FirstOrDefault()}"));
            }

            logMessage.StatusCode = (int)response.StatusCode;
            await log.Save(logMessage);

            return response;
        }
        catch (Exception exception)
        {
            // StatusCode keeps its default of 0 here because no response exists.
            logMessage.End = _timeProvider.GetUtcNow();
            logMessage.Response = exception.ToString();

            await log.Save(logMessage);
            throw;
        }
    }
}
