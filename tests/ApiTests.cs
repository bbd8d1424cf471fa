/*
 * Tests the example app through ExampleFactory, which hosts Program in memory. Most tests send
 * real HTTP requests with the factory's client and check status codes and JSON bodies. Others call
 * a filter, middleware or handler directly with contexts that the factory builds. All tests of the
 * class share one factory, and with it one set of singletons such as the log list, the lock
 * service and the websocket manager. Several tests rely on the test configuration: the known
 * device, the API key, the network lists, the minimum app version and the Swagger credentials.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using FENVOZO.Api;
using FENVOZO.Example.Models;
using FENVOZO.Example.Services;
using FENVOZO.Interfaces;
using FENVOZO.Mvc;
using FENVOZO.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;
using Newtonsoft.Json.Linq;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace FENVOZO.Tests;

/// <summary>
/// A class with a nullable enum property, used only to generate a schema in the Swagger test.
/// </summary>
public class KindChoice
{
    public Kinds? Kind { get; set; }
}

public class ApiTests(ExampleFactory factory) : IClassFixture<ExampleFactory>
{
    /// <summary>
    /// A device id that the registered IDeviceFilter accepts under the test configuration; a fresh
    /// Guid is refused.
    /// </summary>
    private const string KnownDevice = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    private static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

    private static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

    [Fact]
    public async Task Login_CurrentUser_Logout()
    {
        // The factory's client keeps cookies between its requests, so the sign-in reaches /api/me.
        var client = factory.CreateClient();
        var login = await client.PostAsync("/api/login", Form(("id", "7"), ("name", "Ann"), ("role", "admin")));
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);

        var me = await Json(await client.GetAsync("/api/me"));
        Assert.Equal((7, "Ann", "admin"), ((int)me["id"]!, (string?)me["name"], (string?)me["role"]));

        await client.PostAsync("/api/logout", null);
        var after = await client.GetAsync("/api/me");
        // After logout the same client is refused, and the answer is JSON built by
        // ApiResultProvider.
        Assert.Equal(HttpStatusCode.Unauthorized, after.StatusCode);
        Assert.Equal("Please log in.", (string?)(await Json(after))["error"]);
        Assert.Equal("application/json", after.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task ApiFilter_AnswersBadRequestAndUpgradeRequired()
    {
        var client = factory.CreateClient();
        // Without id, the BindRequired property fails binding.
        var missing = await client.PostAsync("/api/login", Form(("name", "Ann")));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Equal("Bad request.", (string?)(await Json(missing))["error"]);

        var old = new HttpRequestMessage(HttpMethod.Post, "/api/login") { Content = Form(("id", "1"), ("name", "Ann")) };
        old.Headers.TryAddWithoutValidation("User-Agent", "App/1.0 (iOS 17)");
        // An app version of 1.0 gets 426 and 1.2 gets 200, so the configured minimum lies above
        // 1.0 and at most at 1.2.
        Assert.Equal(HttpStatusCode.UpgradeRequired, (await client.SendAsync(old)).StatusCode);

        var current = new HttpRequestMessage(HttpMethod.Post, "/api/login") { Content = Form(("id", "1"), ("name", "Ann")) };
        current.Headers.TryAddWithoutValidation("User-Agent", "App/1.2 (iOS 17)");
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(current)).StatusCode);
    }

    [Fact]
    public void ApiFilter_TurnsAnExceptionInto500()
    {
        // The factory gives an executing context; its filters are reused to build the exception
        // context.
        var executing = factory.ActionContext(_ => { });
        var context = new ExceptionContext(executing, executing.Filters) { Exception = new InvalidOperationException("broken") };
        new ApiFilterAttribute().OnException(context);

        var result = Assert.IsType<ObjectResult>(context.Result);
        Assert.Equal(StatusCodes.Status500InternalServerError, result.StatusCode);
        // Marking the exception handled keeps MVC from rethrowing it after the filter has set the
        // 500 answer.
        Assert.True(context.ExceptionHandled);
        Assert.Equal("Unexpected Error. Please try again later.", JObject.FromObject(result.Value!)["error"]);
    }

    [Fact]
    public async Task DeviceFilter_LetsOnlyKnownDevices_AndReadsTheHeaders()
    {
        var client = factory.CreateClient();
        // Both a request without X-DeviceId and one with an unknown id are refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/device")).StatusCode);

        var unknown = new HttpRequestMessage(HttpMethod.Get, "/api/device");
        unknown.Headers.Add("X-DeviceId", Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(unknown)).StatusCode);

        var known = new HttpRequestMessage(HttpMethod.Get, "/api/device");
        known.Headers.Add("X-DeviceId", KnownDevice);
        known.Headers.TryAddWithoutValidation("User-Agent", "App/2.5 (Android 14)");
        known.Headers.TryAddWithoutValidation("If-Modified-Since", "Tue, 01 Dec 2026 10:00:00 GMT");
        var answer = await client.SendAsync(known);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);

        var json = await Json(answer);
        Assert.Equal(KnownDevice, (string?)json["deviceId"]);
        Assert.Equal("App/2.5 (Android 14)", (string?)json["userAgent"]);
        // The platform and app version are parsed from the User-Agent "App/2.5 (Android 14)".
        Assert.Equal((int)FENVOZO.Models.PlatformTypes.Android, (int)json["info"]!["platform"]!);
        Assert.Equal("2.5", (string?)json["info"]!["parsedAppVersion"]);
        // The header date comes back as Unix seconds.
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), (long)json["ifModifiedSince"]!);
    }

    [Fact]
    public async Task TokenFilter_ComparesTheHeaderWithTheSetting()
    {
        var client = factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/secret")).StatusCode);

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/secret");
        request.Headers.Add("X-Api-Key", "example-api-key");
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task ApiLock_RefusesASecondRunWhileTheFirstGoesOn()
    {
        var client = factory.CreateClient();
        // Not awaited, so the first call is still inside its two-second wait when the second
        // arrives half a second later. The last call succeeds only because the first one released
        // the lock.
        var first = client.PostAsync("/api/import", null);
        await Task.Delay(500);
        var second = await client.PostAsync("/api/import", null);

        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        Assert.Equal("Action is already running.", (string?)(await Json(second))["error"]);
        Assert.Equal(HttpStatusCode.OK, (await first).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/import", null)).StatusCode);
    }

    [Fact]
    public async Task IpFilterOfT_AllowsTheNamedNetworkOnly()
    {
        var client = factory.CreateClient();
        async Task<HttpStatusCode> Office(string ip)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/office");
            // The filters read the client address from X-Forwarded-For, as these tests show.
            request.Headers.Add("X-Forwarded-For", ip);
            return (await client.SendAsync(request)).StatusCode;
        }

        // Only the first address is in the Office list.
        Assert.Equal(HttpStatusCode.OK, await Office("192.0.2.15"));
        Assert.Equal(HttpStatusCode.Forbidden, await Office("198.51.100.15"));
    }

    [Fact]
    public void IpFilter_AllowsAnAddressOfAnyNamedList()
    {
        IActionResult? Filter(string ip)
        {
            // The non-generic filter searches all named lists, so it accepts an address from any
            // list.
            var context = factory.ActionContext(http => http.Request.Headers["X-Forwarded-For"] = ip);
            new IpFilterAttribute().OnActionExecuting(context);
            return context.Result;
        }

        Assert.Null(Filter("198.51.100.7"));
        Assert.Equal(StatusCodes.Status403Forbidden, Assert.IsType<ObjectResult>(Filter("198.51.100.8")).StatusCode);
    }

    [Fact]
    public async Task UseLog_SavesApiRequestsOnly()
    {
        var client = factory.CreateClient();
        var messages = factory.Service<LogMessages>();
        // The list is a shared singleton, so earlier tests' entries are cleared first.
        messages.Clear();

        await client.GetAsync("/api/secret?check=1");
        await client.GetAsync("/");

        // Only the /api request is saved, with its query string, its 401 status and its error
        // body; the page request to / leaves no entry.
        var message = Assert.Single(messages);
        Assert.EndsWith("/api/secret?check=1", message.Url);
        Assert.Equal(401, message.StatusCode);
        Assert.Contains("Please log in.", message.Response);
    }

    [Fact]
    public async Task UseLog_GivesTheBodyBackWhenTheRequestFails()
    {
        var http = factory.ActionContext(x => x.Request.Path = "/api/fails").HttpContext;
        var body = http.Response.Body;
        // The next step always throws, which imitates a failing request.
        var log = new LogMiddleware(_ => throw new InvalidOperationException());

        await Assert.ThrowsAsync<InvalidOperationException>(() => log.Invoke(http, factory.Service<ILogService>(),
            TimeProvider.System, factory.Service<IOptions<ApiLogOptions>>()));
        // The middleware has to put back the original response stream even when the request fails.
        Assert.Same(body, http.Response.Body);
    }

    [Fact]
    public async Task Swagger_NeedsCredentials_AndDescribesHeadersAndEnums()
    {
        var client = factory.CreateClient();
        // Without credentials the Swagger path is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/swagger/v1/swagger.json")).StatusCode);

        client.DefaultRequestHeaders.Authorization = ExampleFactory.SwaggerCredentials;
        var document = JObject.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"));
        var headers = document["paths"]!["/api/device"]!["get"]!["parameters"]!.Select(x => (string?)x["name"]).ToList();
        // The Accept-Language header from CustomParams comes first, followed by the headers the
        // device action reads.
        Assert.Equal(["Accept-Language", "User-Agent", "X-DeviceId"], headers);

        var schemas = document["components"]!["schemas"]!;
        // SwaggerEnums writes each value with its name.
        Assert.Equal("0 = Unknown, 1 = Android, 2 = iOS", (string?)schemas["PlatformTypes"]!["description"]);
        // SwaggerEpochDate makes the epoch property an integer.
        Assert.Equal("integer", (string?)schemas["DeviceAnswer"]!["properties"]!["ifModifiedSince"]!["type"]);
        // SwaggerForms describes the [FromForm] login body as multipart/form-data.
        Assert.NotNull(document["paths"]!["/api/login"]!["post"]!["requestBody"]!["content"]!["multipart/form-data"]);

        var repository = new SchemaRepository();
        factory.Service<ISchemaGenerator>().GenerateSchema(typeof(KindChoice), repository);
        // The schema is serialized as OpenAPI 3.1, so the nullable enum reference becomes a oneOf
        // of null and the $ref, with no type on the property itself.
        var openApi31 = new OpenApiDocument { Components = new() { Schemas = repository.Schemas } };
        var kind = JObject.Parse(await openApi31.SerializeAsJsonAsync(OpenApiSpecVersion.OpenApi3_1))["components"]!["schemas"]!["KindChoice"]!["properties"]!["kind"]!;
        Assert.Null(kind["type"]);
        Assert.Equal(["null", "#/components/schemas/Kinds"], kind["oneOf"]!.Select(x => (string?)x["type"] ?? (string?)x["$ref"]));
    }

    [Fact]
    public async Task WebSockets_SendEachTextToEveryClient()
    {
        var server = factory.Server;
        using var first = await server.CreateWebSocketClient().ConnectAsync(new Uri(server.BaseAddress, "ws"), default);
        using var second = await server.CreateWebSocketClient().ConnectAsync(new Uri(server.BaseAddress, "ws"), default);
        // Gives the server time to register both sockets before the message is sent.
        await Task.Delay(100);

        await first.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, default);

        // The sender gets its own text back as well. The timeout makes a missing message fail the
        // test instead of hanging it.
        foreach (var socket in new[] { first, second })
        {
            var buffer = new byte[64];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            Assert.Equal("hello", Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
    }

    [Fact]
    public async Task WebSockets_CloseOnceWithTheErrorThatEndedTheConnection()
    {
        // A real loopback TCP pair gives a server-side socket that the handler can close and a
        // client that reads the close frame.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var accepted = await listener.AcceptTcpClientAsync();
        var socket = WebSocket.CreateFromStream(accepted.GetStream(), new WebSocketCreationOptions { IsServer = true });
        using var client = WebSocket.CreateFromStream(tcp.GetStream(), new WebSocketCreationOptions());
        var manager = factory.Service<FENVOZO.WebSockets.WebSocketManager>();
        var handler = factory.Service<ChatHandler>();
        await handler.OnConnected(socket);

        // Not awaited yet, because the close handshake finishes only when the client answers with
        // its own close frame. A close reason can carry at most 123 bytes, so the 200-character
        // message cannot go out whole, and the test checks only the start.
        var closing = handler.OnDisconnected(socket, new InvalidOperationException(new string('x', 200)));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var result = await client.ReceiveAsync(new byte[64], timeout.Token);
        Assert.Equal(WebSocketCloseStatus.InternalServerError, result.CloseStatus);
        Assert.StartsWith("Closed by exception: xxx", result.CloseStatusDescription);
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        await closing;

        // A second disconnect of the same socket must not close it again, and the socket is no
        // longer in the manager.
        await handler.OnDisconnected(socket);
        Assert.DoesNotContain(socket, manager.Sockets.Values);
    }

    [Fact]
    public void Start_FailsWithoutSwaggerCredentials()
    {
        // Creating the client starts the host, which runs the options validators.
        using var broken = factory.WithWebHostBuilder(builder => builder.UseSetting("SwaggerPassword", ""));
        var error = Assert.Throws<OptionsValidationException>(() => broken.CreateClient());
        Assert.Contains("SwaggerPassword", error.Message);
    }

    [Fact]
    public async Task RunInScope_ResolvesAScopedService()
    {
        var scopes = factory.Service<IServiceScopeFactory>();
        // Outside any request, the scoped context service reports the anonymous user. An exception
        // from the callback reaches the caller unchanged.
        var user = await scopes.RunInScope<IContextService, UserIdentity?>(context => Task.FromResult(context.CurrentUser()));
        Assert.Equal(UserIdentity.AnonymousId, user!.Id);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            scopes.RunInScope<IContextService, int>(_ => throw new InvalidOperationException()));
    }

    [Fact]
    public void ContextService_KeepsAndClearsSessionValues()
    {
        var http = new DefaultHttpContext();
        // A new session key needs no load from the cache, and the callback returning true lets the
        // session be established.
        var session = factory.Service<ISessionStore>().Create("test", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), () => true, true);
        http.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
        // Built by hand with the app's serializer and an accessor that points at the fake context.
        var context = new ContextService(factory.Service<ISerializer>(), new HttpContextAccessor { HttpContext = http });

        Assert.True(context.SetSession("page", 3));
        Assert.Equal(3, context.GetSession<int>("page"));
        // Storing null clears the key, so the untyped read gives null.
        Assert.True(context.SetSession<int?>("page", null));
        Assert.Null(context.GetSession("page"));
    }
}
