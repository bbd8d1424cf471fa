/*
 * Admits a request only when a header, X-Api-Key by default, equals the configuration value named
 * by keyName. Otherwise the action is skipped with a 401 need-to-login body. Configuration is read
 * on every request.
 */
using FENVOZO.Interfaces;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace FENVOZO.Web.Api
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TokenFilterAttribute : Attribute, IAsyncActionFilter, IHeaderFilter
    {
        private string _headerName;
        private readonly string _keyName;

        public TokenFilterAttribute(string keyName, string headerName = "X-Api-Key")
        {
            _headerName = headerName;
            _keyName = keyName;
            Headers = new() { _headerName };
        }

        public List<string> Headers { get; }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var config = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            // Ordinal, case-sensitive comparison. A missing header reads as an empty string, which
            // does not equal an absent (null) configuration value, so that case is rejected too.
            // Multiple header values are joined with commas and do not match.
            if (context.HttpContext.Request.Headers[_headerName].ToString() != config[_keyName])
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
