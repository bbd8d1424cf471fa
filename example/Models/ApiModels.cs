/*
 * Request and answer shapes of ApiController, plus the flags that name the IP filter's networks.
 * LoginForm is bound from a form and PushRequest from the JSON body, and the answers are written
 * as JSON by Newtonsoft.
 */
using FENVOZO.Models;
using FENVOZO.Swagger;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Example.Models;

/// <summary>
/// The named networks of IpFilterOptions.AllowedIps.
/// </summary>
[Flags]
public enum Networks
{
    /// <summary>
    /// Powers of two let networks combine: Office | Vpn is 3.
    /// </summary>
    Office = 1,
    Vpn = 2,
}

public class LoginForm
{
    /// <summary>
    /// A form without id fails model binding, which ApiFilter answers with 400 "Bad request."
    /// </summary>
    [BindRequired]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;
}

public class DeviceAnswer
{
    public Guid? DeviceId { get; set; }

    public DeviceInfo? Info { get; set; }

    public string? UserAgent { get; set; }

    /// <summary>
    /// Written as Unix epoch seconds, which is what the device test compares.
    /// </summary>
    [JsonConverter(typeof(EpochDateTimeOffsetConverter))]
    public DateTimeOffset? IfModifiedSince { get; set; }
}

public class GeocodeAnswer
{
    public string? Status { get; set; }

    public string? Address { get; set; }

    public string? Locality { get; set; }
}

public class PushRequest
{
    public string? Token { get; set; }

    public string? Topic { get; set; }

    public string? Condition { get; set; }

    public string? Title { get; set; }

    public string? Body { get; set; }
}
