using System.Collections.Concurrent;
using FENVOZO.Api;
using Microsoft.Extensions.Options;

namespace FENVOZO.Example.Services;

/// <summary>
/// The messages saved so far, kept in memory.
/// </summary>
public class LogMessages : ConcurrentQueue<LogMessage>;

/// <summary>
/// Logs the calls whose URL holds one of ApiLogTypes: one log line each, and the message in memory.
/// </summary>
public class ExampleLogService(IOptions<ApiLogOptions> options, LogMessages messages, ILogger<ExampleLogService> logger) : ILogService
{
    public bool Check(string url) =>
        options.Value.ApiLogTypes.Any(type => url.Contains(type, StringComparison.OrdinalIgnoreCase));

    public Task Save(LogMessage log)
    {
        logger.LogInformation("{Url} answered {StatusCode} in {Duration}", log.Url, log.StatusCode, log.End - log.Start);
        messages.Enqueue(log);
        return Task.CompletedTask;
    }
}
