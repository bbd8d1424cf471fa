#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Log interface
/// </summary>
public interface ILogService
{
    /// <summary>
    /// Check if log will save data
    /// </summary>
    bool Check(string url);

    /// <summary>
    /// Save log to database
    /// </summary>
    Task Save(LogMessage log);
}
