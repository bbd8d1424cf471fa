/*
 * Serves the JSON endpoints under /api. Each one shows one library filter or service at work
 * through the injected IContextService and per-action services. ApiFilter on the class covers
 * every action, so the tests see its answers here: 400 for invalid model state, 426 for an
 * outdated app User-Agent and 500 for an exception. Login and logout sign a UserIdentity in and
 * out of the default scheme, which the tests' client then carries on its later requests.
 */
using FENVOZO.Api;
using FENVOZO.Example.Models;
using FENVOZO.Interfaces;
using FENVOZO.Mvc;
using FENVOZO.Services;
using FENVOZO.Web.Api;
using FirebaseAdmin.Messaging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace FENVOZO.Example.Controllers;

[ApiFilter]
[Route("api")]
public class ApiController(IContextService context) : Controller
{
    [HttpPost("login")]
    public async Task<UserIdentity?> Login([FromForm] LoginForm form)
    {
        // Role stays empty when the form has none. The bool that Login gives back is not used, and
        // the answer is whatever CurrentUser reports afterwards.
        await context.Login(new UserIdentity(form.Id, form.Name, form.Role), UserIdentity.SchemeDefault);
        return context.CurrentUser();
    }

    /// <summary>
    /// Without a signed-in user the tests expect 401 with the JSON body {"error": "Please log in."}
    /// from ApiResultProvider.ErrorNeedToLogin.
    /// </summary>
    [Authorize]
    [HttpGet("me")]
    public UserIdentity? Me() => context.CurrentUser();

    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        // Answers 200 whatever Logout returns.
        await context.Logout(UserIdentity.SchemeDefault);
        return Ok();
    }

    /// <summary>
    /// Only requests whose X-DeviceId names a device known to the registered IDeviceFilter get
    /// here; the tests expect 401 for a missing or unknown id.
    /// </summary>
    [DeviceFilter]
    [HttpGet("device")]
    public DeviceAnswer Device() => new()
    {
        DeviceId = context.DeviceId(),
        Info = context.DeviceInfo(),
        UserAgent = FENVOZO.Api.Extensions.UserAgent(Request.Headers),
        IfModifiedSince = FENVOZO.Api.Extensions.IfModifiedSince(Request.Headers),
    };

    /// <summary>
    /// The tests expect 401 without an X-Api-Key header and 200 with the configured key.
    /// </summary>
    [TokenFilter("ApiKey")]
    [HttpGet("secret")]
    public object Secret() => new { secret = "The key was right." };

    [ApiLock]
    [HttpPost("import")]
    public async Task<object> Import()
    {
        // The two-second wait keeps the lock held, so the test's second call, made half a second
        // later, is refused with 400 "Action is already running."
        await Task.Delay(TimeSpan.FromSeconds(2));
        return new { imported = true };
    }

    /// <summary>
    /// In the tests, an address from the Office list passes and another gets 403.
    /// </summary>
    [IpFilter<Networks>(Networks.Office)]
    [HttpGet("office")]
    public object Office() => new { network = nameof(Networks.Office) };

    [HttpGet("geocode")]
    public async Task<GeocodeAnswer> Geocode([FromServices] IRequestService requestService, [FromServices] IConfiguration config,
        string? address, double? lat, double? lng)
    {
        var key = config["GeocodingKey"];
        // A reverse lookup needs both lat and lng. With either one missing, the address is sent
        // instead, as an empty string when absent. The key is null when GeocodingKey is not
        // configured.
        var parameters = lat.HasValue && lng.HasValue ? new GeocodingParams(lat.Value, lng.Value, key) : new GeocodingParams(address ?? string.Empty, key);
        var geocoding = await Geocoding.Query(requestService, parameters);
        return new GeocodeAnswer
        {
            Status = geocoding.Status,
            Address = geocoding.Results.FirstOrDefault()?.FormattedAddress,
            Locality = geocoding.FindName("locality"),
        };
    }

    [HttpPost("push")]
    public async Task<object> Push([FromServices] FcmService fcm, [FromBody] PushRequest push)
    {
        // Token, Topic and Condition are passed as posted, and a FirebaseAdmin Message takes
        // exactly one of them. A null Title or Body stays null in the notification but becomes an
        // empty string in the APNs part.
        var name = await fcm.Send(new Message
        {
            Token = push.Token,
            Topic = push.Topic,
            Condition = push.Condition,
            Notification = new Notification { Title = push.Title, Body = push.Body },
            Apns = fcm.ApnsConfig(push.Title ?? string.Empty, string.Empty, push.Body ?? string.Empty, "push"),
            Android = fcm.AndroidConfig("push"),
        });
        return new { name };
    }
}
