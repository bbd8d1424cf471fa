/*
 * Builds and runs the example host. It sets up MVC with the library's model binders, metadata and
 * validation messages and Newtonsoft JSON, then registers the library services and binds options
 * from configuration, some with validators. Next come the default authentication scheme, the
 * in-memory item repository, the websocket manager and Swagger, before the middleware pipeline is
 * laid out. The tests host this Program in memory.
 */
using FENVOZO.Api;
using FENVOZO.Example.Models;
using FENVOZO.Example.Services;
using FENVOZO.Interfaces;
using FENVOZO.Mvc;
using FENVOZO.Services;
using FENVOZO.Stubs;
using FENVOZO.Swagger;
using FENVOZO.WebSockets;
using FirebaseAdmin;
using Microsoft.AspNetCore.Mvc.DataAnnotations;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var config = builder.Configuration;

services.AddControllersWithViews(options =>
{
    // Inserted at index 0 so MVC asks this provider before the built-in ones; the first provider
    // that returns a binder wins.
    options.ModelBinderProviders.Insert(0, new ModelBinderProvider());
    options.ModelMetadataDetailsProviders.Add(new AdditionalMetadataProvider());
    ValidationAdapterProvider.Configure(options.ModelBindingMessageProvider);
}).AddNewtonsoftJson();
// Replaces the default adapter provider, so client-side validation attributes come from the
// library's adapters.
services.AddSingleton<IValidationAttributeAdapterProvider>(new ValidationAdapterProvider());
services.AddDistributedMemoryCache();
services.AddSession();
services.AddHttpContextAccessor();
services.AddSingleton(TimeProvider.System);

services.AddSingleton<ISerializer, NewtonsoftSerializer>();
services.AddSingleton<ILockService, LockService>();
services.AddTransient<LogMessageHandler>();
// The typed client's primary handler is the geocoding stub, so geocoding requests never leave the
// process, and LogMessageHandler wraps it. IHttpClientFactory needs such delegating handlers
// registered as transient.
services.AddHttpClient<IRequestService, RequestService>()
    .ConfigurePrimaryHttpMessageHandler(() => new GeocodingApiHandler())
    .AddHttpMessageHandler<LogMessageHandler>();
services.AddScoped<IContextService, ContextService>();
services.AddSingleton<FcmService>();
services.AddSingleton<DataProtectionKeyService>();

services.Configure<ApiLogOptions, ApiLogOptionsValidator>(config);
// The validator runs at startup: the tests expect an empty SwaggerPassword to make the host fail
// with OptionsValidationException.
services.Configure<SwaggerAuthOptions, SwaggerAuthOptionsValidator>(config);
services.Configure<ApiFilterOptions>(config.GetSection("ApiFilter"));
services.Configure<IpFilterOptions>(config.GetSection("IpFilter"));

services.AddAuthentication(UserIdentity.SchemeDefault).AddUserIdentity(UserIdentity.SchemeDefault, "/");
services.AddLog<ExampleLogService>();
services.AddSingleton<LogMessages>();
services.AddSingleton<IApiResultProvider, ApiResultProvider>();
services.AddSingleton<IDeviceFilter, ConfigDeviceFilter>();
// One instance is registered both as its own type, for HomeController, and as IRepository, so both
// see the same list.
var items = new InMemoryRepository<Item, int>(Item.Seed());
services.AddSingleton(items);
services.AddSingleton<IRepository<Item, int>>(items);
services.AddWebSocketManager<FENVOZO.WebSockets.WebSocketManager>(typeof(ChatHandler));

services.AddSwaggerGen(options =>
{
    options.CustomParams(SwaggerCustomParams.Create("Accept-Language"));
    options.SchemaFilter<SwaggerEnums>();
    options.SchemaFilter<SwaggerEpochDate>();
    options.OperationFilter<SwaggerForms>();
});

var app = builder.Build();

// FirebaseApp.Create throws when a default app already exists, and the tests build this host more
// than once in one process.
if (FirebaseApp.DefaultInstance == null)
{
    FirebaseApp.Create(FcmServer.AppOptions("fenvozo-example"));
}
app.Services.GetRequiredService<FcmService>().Register(config["FirebaseConfig"]!);

// Comes first so the log sees every request and its answer; the tests expect only /api requests to
// be saved.
app.UseLog();
// Guards only /swagger paths and runs before UseSwagger, so both the JSON and the UI need
// credentials.
app.UseWhen(context => context.Request.Path.StartsWithSegments("/swagger"), swagger => swagger.UseSwaggerAuth());
app.UseSwagger();
app.UseSwaggerUI();
// Must come before the websocket endpoint, which can only accept upgraded requests.
app.UseWebSockets();
app.MapWebSocketManager<ChatHandler>("/ws");
app.UseSession();
// Authentication has to run before authorization so that [Authorize] sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapDefaultControllerRoute();

app.Run();

public partial class Program;
