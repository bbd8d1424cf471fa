/*
 * An action filter that checks the client address against every named list in
 * IpFilterOptions.AllowedIps. A match lets the action run; otherwise the request gets 403 with the
 * address in the message.
 */
using System;
using System.Linq;
using FENVOZO.Mvc;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace FENVOZO.Mvc
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class IpFilterAttribute : Attribute, IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            var ipFilter = context.HttpContext.RequestServices.GetService<IOptions<IpFilterOptions>>().Value;
            var ip = context.HttpContext.ClientIpAddress().ToString();

            // The request passes when no lists are configured, when the address is empty, or when
            // any one of the lists contains it. In the tests, one address passes and its neighbour
            // in none of the lists gets 403.
            if (ipFilter is null || ipFilter.AllowedIps?.Any() != true || string.IsNullOrEmpty(ip) || ipFilter.AllowedIps.Values.Any(x => x.Contains(ip)))
                return;

            // Setting Result stops the action from running.
            context.Result = new ObjectResult(ip + " is not in an allowed IP's list") { StatusCode = StatusCodes.Status403Forbidden };
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
