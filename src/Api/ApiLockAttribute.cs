/*
 * Runs an action only while holding a named lock from ILockService around the rest of the
 * pipeline. When no lock is obtained, the action is skipped with a 400 result.
 */
using FENVOZO.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace FENVOZO.Api;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiLockAttribute : Attribute, IAsyncActionFilter
{
    public string Key { get; set; }
    public bool ReturnError { get; set; } = true;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Without an explicit Key, the lock name is built from the route's controller and action
        // values, so all requests to one action share it.
        var key = !string.IsNullOrEmpty(Key) ? Key : context.RouteData.Values["controller"] as string + "." + context.RouteData.Values["action"] as string;
        var locker = context.HttpContext.RequestServices.GetRequiredService<ILockService>();
        // ReturnError true uses TryAcquire and false uses Acquire. Either way, a null lock leads
        // to the 400 branch.
        var @lock = ReturnError ? await locker.TryAcquire(key) : await locker.Acquire(key);
        try
        {
            if (@lock != null)
            {
                await next.Invoke();
            }
            else
            {
                var resultProvider = context.HttpContext.RequestServices.GetService<IApiResultProvider>();
                context.Result = new BadRequestObjectResult(resultProvider?.CreateException("Action is already running."));
            }
        }
        finally
        {
            // Disposing in finally disposes the lock even when the action pipeline throws.
            if (@lock != null)
            {
                await @lock.DisposeAsync();
            }
        }
    }
}
