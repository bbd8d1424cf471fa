/*
 * AddWebSocketManager registers the manager type as a singleton and each concrete WebSocketHandler
 * subtype among the given types as transient; MapWebSocketManager routes a path to
 * WebSocketMiddleware for handler T, which resolves T for each request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace FENVOZO.WebSockets;

public static class WebSocketMiddlewareExtensions
{
    public static IServiceCollection AddWebSocketManager<T>(this IServiceCollection services, params Type[] handlerTypes) where T : WebSocketManager
    {
        services.AddSingleton<T>();

        var baseType = typeof(WebSocketHandler);
        // Types that are abstract or not WebSocketHandler subtypes are skipped without error.
        foreach (var handlerType in handlerTypes.Where(x => baseType.IsAssignableFrom(x) && !x.IsAbstract))
        {
            services.AddTransient(handlerType);
            
        }

        return services;
    }

    public static IApplicationBuilder MapWebSocketManager<T>(this IApplicationBuilder app, PathString path)
        where T : WebSocketHandler
    {
        return app.Map(path, branch => branch.UseMiddleware<WebSocketMiddleware<T>>());
    }
}
