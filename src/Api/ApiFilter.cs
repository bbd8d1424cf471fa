/*
 * Guards MVC actions. Before an action runs, it rejects null arguments or invalid model state with
 * 400. It then rejects a client whose app version is below the minimum for its platform with 426.
 * When an action throws, it logs and replaces the response with a 500. Response bodies come from
 * an IApiResultProvider resolved per request; if none is registered, the body is null.
 * ApiFilterOptions supplies the minimum versions per platform.
 */
using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace FENVOZO.Api;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiFilterAttribute : Attribute, IActionFilter, IExceptionFilter, Web.Api.IHeaderFilter
{
    /// <summary>
    /// Names User-Agent, the header the version check reads through DeviceInfo. A new list is built
    /// on each access.
    /// </summary>
    public List<string> Headers => new() { HeaderNames.UserAgent };

    public void OnActionExecuting(ActionExecutingContext context)
    {
        var resultProvider = context.HttpContext.RequestServices.GetService<IApiResultProvider>();
        // A null action argument or invalid model state stops the action with 400, and the version
        // check is then skipped.
        if (context.ActionArguments.Values.Any(x => x == null) ||
            !context.ModelState.IsValid)
        {
            context.Result = new BadRequestObjectResult(resultProvider?.ErrorBadRequest());
        }
        else
        {
            var options = context.HttpContext.RequestServices.GetService<IOptions<ApiFilterOptions>>()?.Value;
            var info = context.HttpContext.Request.Headers.DeviceInfo();
            var version = info?.ParsedAppVersion;
            string? minVersion;
            // The check is skipped when any piece is missing: no options, no entry for the
            // platform, or a minimum that fails to parse. Example: with minimum "2.1" and app
            // version 2.0.5, the majors are equal and minor 0 < 1, so the result is 426.
            if (info != null && version != null && options != null &&
                (options.MinClientVersions?.TryGetValue(info.Platform, out minVersion) ?? false) &&
                Version.TryParse(minVersion, out var minVersionParsed) && version < minVersionParsed)
            {
                context.Result = new ObjectResult(resultProvider?.UpgradeRequired())
                {
                    StatusCode = StatusCodes.Status426UpgradeRequired,
                };
            }
        }
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }

    public void OnException(ExceptionContext context)
    {
        // Connection resets are not logged, but they still get the 500 result below.
        if (context.Exception != null && context.Exception is not ConnectionResetException)
        {
            var logger = context.HttpContext.RequestServices.GetService<ILogger<ApiFilterAttribute>>();
            logger?.LogError(context.Exception, "Unexpected error occurred. Method: {method}",
                context.RouteData.Values["controller"]?.ToString() + "/" + context.RouteData.Values["action"]);
        }

        var resultProvider = context.HttpContext.RequestServices.GetService<IApiResultProvider>();
        context.Result = new ObjectResult(resultProvider?.CreateException("Unexpected Error. Please try again later."))
        {
            StatusCode = StatusCodes.Status500InternalServerError,
        };
        // Marking the exception handled stops it from propagating past this filter.
        context.ExceptionHandled = true;
    }
}

public class ApiFilterOptions
{
    public Dictionary<PlatformTypes, string>? MinClientVersions { get; set; }
}
