using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Api logging options
/// </summary>
public class ApiLogOptions
{
    /// <summary>
    /// Enable logging http headers, request and response only
    /// </summary>
    public bool ApiLogHeaders { get; set; }

    /// <summary>
    /// List of request types to log
    /// </summary>
    [Required]
    public string[] ApiLogTypes { get; set; } = [];
}

/// <summary>
/// Options validator
/// </summary>
[OptionsValidator]
public partial class ApiLogOptionsValidator : IValidateOptions<ApiLogOptions>;
