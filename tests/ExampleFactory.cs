using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FENVOZO.Tests;

/// <summary>
/// The example back end, started once for each test class that uses it.
/// </summary>
public class ExampleFactory : WebApplicationFactory<Program>
{
    public T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    public static AuthenticationHeaderValue SwaggerCredentials =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("swagger:example")));

    /// <summary>
    /// A filter context for a request to the example's services, for filters that no route uses.
    /// </summary>
    public ActionExecutingContext ActionContext(Action<HttpContext> request)
    {
        var http = new DefaultHttpContext { RequestServices = Services.CreateScope().ServiceProvider };
        request(http);
        var action = new ActionContext(http, new RouteData(), new ActionDescriptor());
        return new ActionExecutingContext(action, [], new Dictionary<string, object?>(), new object());
    }
}
