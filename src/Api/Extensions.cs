/*
 * Helpers for reading request headers and for running work in a fresh DI scope. DeviceInfo splits
 * the User-Agent into product tokens for DeviceInfo.Create. RunInScope resolves a service in its
 * own scope on the thread pool, independent of any request scope. Configure binds options and
 * validates them at startup.
 */
using FENVOZO.Models;
using FENVOZO.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using System.Net.Http.Headers;

namespace FENVOZO.Api;

public static class DeviceInfoExtensions
{
    public static DeviceInfo DeviceInfo(this IHeaderDictionary headers)
    {
        var products = new List<ProductInfoHeaderValue>();

        var ua = headers.UserAgent();
        // Example: "App/1.2.3 (iOS 16)" splits into "App/1.2.3" and "(iOS 16)". With no " (",
        // IndexOf gives -1; an empty header gives 0. In both cases nothing is parsed.
        int commentStart = !string.IsNullOrEmpty(ua) ? ua.IndexOf(" (") : 0;
        if (commentStart > 0)
        {
            ProductInfoHeaderValue product;
            // Each half is parsed on its own, and a half that fails is dropped. Create therefore
            // receives zero, one or two entries.
            if (ProductInfoHeaderValue.TryParse(ua[0..commentStart], out product)) products.Add(product);
            if (ProductInfoHeaderValue.TryParse(ua[(commentStart + 1)..], out product)) products.Add(product);
        }

        return Models.DeviceInfo.Create(products);
    }

    public static Guid DeviceId(this IHeaderDictionary headers)
    {
        if (!Guid.TryParse(headers["X-DeviceId"].ToString(), out var id))
        {
            return Guid.Empty;
        }
        return id;
    }
}

public static class Extensions
{
    public static string UserAgent(this IHeaderDictionary headers)
    {
        // Multiple User-Agent values are joined with spaces into one string.
        return headers != null ? string.Join(" ", headers[HeaderNames.UserAgent].ToArray()) : string.Empty;
    }
    public static DateTimeOffset? IfModifiedSince(this IHeaderDictionary headers)
    {
        // Parsed with the current culture. A missing or unparsable header gives null.
        return headers != null && DateTimeOffset.TryParse(Convert.ToString(headers[HeaderNames.IfModifiedSince]), out var date) ? date : null;
    }

    /// <summary>
    /// Failures are logged through ILogger&lt;T&gt; and swallowed, including a failed resolution of
    /// T, so the returned task completes normally. The scope is disposed once the action's task
    /// finishes.
    /// </summary>
    public static Task RunInScope<T>(this IServiceScopeFactory services, Func<T, Task> action)
    {
        return Task.Run(async () =>
        {
            using var scope = services.CreateScope();
            try
            {
                var service = scope.ServiceProvider.GetRequiredService<T>();
                await action(service);
            }
            catch (Exception ex)
            {
                scope.ServiceProvider.GetRequiredService<ILogger<T>>().LogError(ex, "RunInScope exception");
            }
        });
    }

    /// <summary>
    /// Unlike the overload above, this one rethrows after logging, so the caller's task faults.
    /// </summary>
    public static Task<U> RunInScope<T, U>(this IServiceScopeFactory services, Func<T, Task<U>> action)
    {
        return Task.Run(async () =>
        {
            using var scope = services.CreateScope();
            try
            {
                var service = scope.ServiceProvider.GetRequiredService<T>();
                return await action(service);
            }
            catch (Exception ex)
            {
                scope.ServiceProvider.GetRequiredService<ILogger<T>>().LogError(ex, "RunInScope exception");
                throw;
            }
        });
    }

    public static IServiceCollection Configure<TOptions, TValidateOptions>(this IServiceCollection services, IConfiguration config)
            where TOptions : class
            where TValidateOptions : class, IValidateOptions<TOptions>
    {
        // Registers TValidateOptions as the validator and runs validation at host startup, so
        // invalid configuration fails early.
        services.AddOptionsWithValidateOnStart<TOptions, TValidateOptions>().Bind(config);
        return services;
    }
}
