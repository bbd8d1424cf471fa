/*
 * Lets an action run only when the X-DeviceId header holds a GUID that IDeviceFilter reports as
 * existing. Otherwise it answers 401 with the provider's need-to-login body.
 */
using FENVOZO.Interfaces;
using FENVOZO.Models;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading.Tasks;

namespace FENVOZO.Api
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DeviceFilterAttribute : Attribute, IAsyncActionFilter, Web.Api.IHeaderFilter
    {
        /// <summary>
        /// Names the single header this filter reads.
        /// </summary>
        public List<string> Headers => new() { "X-DeviceId" };
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var deviceId = context.HttpContext.Request.Headers.DeviceId();
            // A missing or unparsable header becomes Guid.Empty, and the short-circuit skips the
            // lookup for it.
            if (deviceId == Guid.Empty ||
                !await context.HttpContext.RequestServices.GetRequiredService<IDeviceFilter>().Exists(deviceId))
            {
                var resultProvider = context.HttpContext.RequestServices.GetService<IApiResultProvider>();
                context.Result = new ObjectResult(resultProvider?.ErrorNeedToLogin())
                {
                    StatusCode = StatusCodes.Status401Unauthorized,
                };
            }
            else
            {
                await next();
            }
        }
    }
}
