using System.ComponentModel.DataAnnotations;

#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Log message
/// </summary>
public class LogMessage
{
    /// <summary>
    /// Url
    /// </summary>
    [Required]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Request start
    /// </summary>
    public DateTimeOffset Start { get; set; }

    /// <summary>
    /// Request end
    /// </summary>
    public DateTimeOffset End { get; set; }

    /// <summary>
    /// Request json
    /// </summary>
    public string? Request { get; set; }

    /// <summary>
    /// Response json
    /// </summary>
    public string? Response { get; set; }

    /// <summary>
    /// Request status code
    /// </summary>
    public int StatusCode { get; set; }
}
