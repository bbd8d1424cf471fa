/*
 * Holds the login and password that the Basic check compares against; OptionsValidator has the
 * validator generated from the Required attributes, which reject empty strings such as these
 * defaults.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace FENVOZO.Swagger;

public class SwaggerAuthOptions
{
    [Required]
    public required string SwaggerLogin { get; set; } = string.Empty;
    [Required]
    public required string SwaggerPassword { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class SwaggerAuthOptionsValidator : IValidateOptions<SwaggerAuthOptions>;
