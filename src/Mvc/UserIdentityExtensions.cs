/*
 * Signs users in and out with cookie authentication and reads the current user back as a
 * UserIdentity. AddUserIdentity registers a cookie scheme under a name. Login, Logout and the
 * scheme overload of CurrentUser select that registration by the same name. For API and XHR
 * requests, challenge and forbid become a JSON 401; other requests get a redirect.
 */
using FENVOZO.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace FENVOZO.Mvc
{
    public static class UserIdentityExtensions
    {
        public static async Task Login(this HttpContext context, UserIdentity user, string scheme, bool isPersistent = true)
        {
            var identity = new ClaimsIdentity(user.Claims(), scheme);
            var properties = new AuthenticationProperties { IsPersistent = isPersistent };
            var principal = new ClaimsPrincipal(identity);
            // SignInAsync only issues the cookie. Without assigning context.User, the rest of this
            // request would still see the old principal.
            await context.SignInAsync(scheme, principal, properties);
            // important - refresh UserIdentity
            context.User = principal;
        }
        public static async Task Logout(this HttpContext context, string scheme)
        {
            await context.SignOutAsync(scheme);
        }
        public static UserIdentity CurrentUser(this HttpContext context)
        {  
            // An unauthenticated user, or one with no identity, yields an empty UserIdentity
            // rather than null.
            return (context.User.Identity?.IsAuthenticated ?? false) ? new UserIdentity(context.User) : new UserIdentity();
        }
        public static async Task<UserIdentity> CurrentUser(this HttpContext context, string scheme)
        {
            // Authenticating the named scheme reads that scheme's cookie even when another scheme
            // filled context.User.
            var result = await context.AuthenticateAsync(scheme);
            return result.Succeeded ? new UserIdentity(result.Principal) : new UserIdentity();
        }
        public static bool IsInRole(this IPrincipal principal, params object[] roles)
        {
            // Each role is compared by its ToString, so enum values can be passed. The result is
            // true if any role matches and false for an empty list.
            return roles.Any(x => principal.IsInRole(x.ToString() ?? string.Empty));
        }
        public static AuthenticationBuilder AddUserIdentity(this AuthenticationBuilder builder, string scheme, string? loginPath = null,
            TimeSpan? expireTime = null, Action<CookieAuthenticationOptions>? configureOptions = null)
        {
            return builder.AddCookie(scheme, options =>
            {
                options.LoginPath = loginPath;
                options.AccessDeniedPath = loginPath;
                // Cookies expire after 30 days unless expireTime is given. The login and
                // access-denied paths are both loginPath.
                options.ExpireTimeSpan = expireTime ?? TimeSpan.FromDays(30);
                // One handler serves both events, so a forbidden API request also gets 401 rather
                // than 403.
                options.Events.OnRedirectToLogin = options.Events.OnRedirectToAccessDenied = async context =>
                {
                    if (context.Request.Path.StartsWithSegments("/api") || context.Request.Headers.XRequestedWith == "XMLHttpRequest")
                    {
                        var serializer = context.HttpContext.RequestServices.GetRequiredService<Interfaces.ISerializer>();
                        var resultProvider = context.HttpContext.RequestServices.GetService<Interfaces.IApiResultProvider>();
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(serializer.ToString(resultProvider?.ErrorNeedToLogin()));
                    }
                    else
                    {
                        context.Response.Redirect(context.RedirectUri);
                    }
                };
                // Runs last, so it can override any setting above, including these event handlers.
                configureOptions?.Invoke(options);
            });
        }
    }
}
