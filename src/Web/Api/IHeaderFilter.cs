namespace FENVOZO.Web.Api;

/// <summary>
/// Add headers to swagger document
/// </summary>
public interface IHeaderFilter
{
    /// <summary>
    /// List of headers
    /// </summary>
    List<string> Headers { get; }
}
