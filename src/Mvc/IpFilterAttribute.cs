/*
 * An action filter attribute that lets a request run only when the client IP lies in a network
 * allowed for one of the enum flags passed to the attribute. Otherwise it sets a 403 result whose
 * message names the IP. The networks are read from IpFilterOptions.AllowedIps on each request.
 */
using FENVOZO.Mvc;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace FENVOZO.Mvc;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class IpFilterAttribute<T> : Attribute, IAsyncActionFilter where T : Enum
{
    private readonly T _type;

    public IpFilterAttribute(T type)
    {
        _type = type;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var list = GetIps(context);
        var userIp = context.HttpContext.ClientIpAddress();
        // If no network is found (no options, no matching keys or nothing parsable), every request
        // passes. Otherwise a request whose client IP is null is refused.
        if (list.Count == 0 || (userIp != null && list.Any(x => x.Contains(userIp))))
        {
            await next();
            return;
        }

        context.Result = new ObjectResult($"{userIp} is not in an allowed IP's list") { StatusCode = StatusCodes.Status403Forbidden };
    }

    private List<IPNetwork> GetIps(ActionExecutingContext context)
    {
        var ipFilter = context.HttpContext.RequestServices.GetService<IOptions<IpFilterOptions>>()?.Value;
        List<IPNetwork> list = [];

        // Each enum member whose bits are all set in _type is looked up by its name. A zero-valued
        // member always passes HasFlag.
        foreach (var flag in Enum.GetValues(_type.GetType()).OfType<T>().Where(x => _type.HasFlag(x)))
        {
            if (ipFilter?.AllowedIps?.TryGetValue(flag.ToString(), out var ips) == true)
            {
                // Entries that IPNetwork.TryParse rejects are dropped without an error.
                list.AddRange(ips.Select(x => (parsed: IPNetwork.TryParse(x, out var ipNetwork), ipNetwork)).Where(x => x.parsed).Select(x => x.ipNetwork));
            }
        }

        return list;
    }
}
