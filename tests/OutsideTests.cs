/*
 * Tests the calls the app makes to outside services. These are geocoding through the API endpoint,
 * push messages and topic subscriptions through FcmService with a Firebase app whose HTTP traffic
 * goes to the FcmServer stub, and logging of outgoing HTTP and SOAP calls into LogMessages. The
 * Firebase default app is process-wide, so tests reach it through the FcmServer property, and the
 * registration test deletes and rebuilds it before it returns.
 */
using System.Security.Cryptography;
using System.ServiceModel;
using FENVOZO.Api;
using FENVOZO.Example.Services;
using FENVOZO.Services;
using FENVOZO.Stubs;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using MessageVersion = System.ServiceModel.Channels.MessageVersion;
using SoapMessage = System.ServiceModel.Channels.Message;

namespace FENVOZO.Tests;

public class OutsideTests(ExampleFactory factory) : IClassFixture<ExampleFactory>
{
    private FcmService Fcm => factory.Service<FcmService>();

    /// <summary>
    /// Creating a client starts the host, which sets up the default Firebase app; its
    /// HttpClientFactory is then the FcmServer, whose Received list holds the JSON bodies it got.
    /// </summary>
    private FcmServer FcmServer
    {
        get
        {
            factory.CreateClient();
            return (FcmServer)FirebaseApp.DefaultInstance.Options.HttpClientFactory;
        }
    }

    private async Task<JObject> Get(string url) => JObject.Parse(await factory.CreateClient().GetStringAsync(url));

    [Fact]
    public async Task Geocode_FindsByAddressAndByLocation()
    {
        // An address search and a reverse lookup by coordinates both return the locality, and an
        // unknown address gives ZERO_RESULTS.
        var byAddress = await Get("/api/geocode?address=Tverskaya%2010%20Moscow");
        Assert.Equal(("OK", "Moscow"), ((string?)byAddress["status"], (string?)byAddress["locality"]));

        var byLocation = await Get("/api/geocode?lat=41.5&lng=12.1");
        Assert.Equal(("Rome, Italy", "Rome"), ((string?)byLocation["address"], (string?)byLocation["locality"]));

        var nothing = await Get("/api/geocode?address=Atlantis");
        Assert.Equal("ZERO_RESULTS", (string?)nothing["status"]);
    }

    [Fact]
    public async Task Geocode_WithoutKeyIsNotSuccess()
    {
        // With an empty GeocodingKey the endpoint still answers, but with REQUEST_DENIED and no
        // locality.
        using var keyless = factory.WithWebHostBuilder(builder => builder.UseSetting("GeocodingKey", ""));
        var answer = JObject.Parse(await keyless.CreateClient().GetStringAsync("/api/geocode?address=Paris"));
        Assert.Equal("REQUEST_DENIED", (string?)answer["status"]);
        Assert.Null((string?)answer["locality"]);
    }

    [Fact]
    public async Task LogMessageHandler_SavesTheOutgoingCall()
    {
        var messages = factory.Service<LogMessages>();
        // LogMessages is shared through the fixture, so it is cleared first, and the geocoding
        // call is picked out by its URL prefix.
        messages.Clear();
        await Get("/api/geocode?address=Madrid");

        var call = Assert.Single(messages, x => x.Url.StartsWith("https://maps.googleapis.com/"));
        Assert.Contains("address=Madrid", call.Url);
        Assert.Equal(200, call.StatusCode);
        Assert.Contains("Madrid, Spain", call.Response);
        Assert.True(call.End >= call.Start);
    }

    [Fact]
    public async Task Push_SendsToTheDevTopic()
    {
        var server = FcmServer;
        // The topic news goes out as dev-news, and the APNs and Android parts of the message are
        // filled from the title and a fixed analytics label.
        var response = await factory.CreateClient().PostAsync("/api/push",
            new StringContent(@"{""topic"":""news"",""title"":""Hi"",""body"":""There""}", System.Text.Encoding.UTF8, "application/json"));
        var name = (string?)JObject.Parse(await response.Content.ReadAsStringAsync())["name"];
        Assert.StartsWith("projects/fenvozo-example/messages/", name);

        var sent = server.Received.Last()["message"]!;
        Assert.Equal("dev-news", (string?)sent["topic"]);
        Assert.Equal("Hi", (string?)sent["apns"]!["payload"]!["aps"]!["alert"]!["title"]);
        Assert.Equal("push", (string?)sent["android"]!["fcm_options"]!["analytics_label"]);

        // Topic names inside a condition get the same prefix.
        await Fcm.Send(new Message { Condition = "'a' in topics && 'b' in topics" });
        Assert.Equal("'dev-a' in topics && 'dev-b' in topics", (string?)server.Received.Last()["message"]!["condition"]);
    }

    [Fact]
    public async Task Send_SplitsLargeBatches()
    {
        // Reading the property only makes sure the Firebase app exists.
        _ = FcmServer;
        var tokens = Enumerable.Range(0, 1_200).Select(i => $"token-{i}").ToList();

        // All 1,200 tokens succeed both as one multicast and as a list of single messages, so
        // every token gets a result however the service divides them.
        var multicast = await Fcm.Send(new MulticastMessage { Tokens = tokens });
        Assert.Equal(1_200, multicast.Count(x => x.IsSuccess));

        var messages = await Fcm.Send(tokens.Select(x => new Message { Token = x }).ToList());
        Assert.Equal(1_200, messages.Count(x => x.IsSuccess));
    }

    [Fact]
    public async Task Subscribe_SplitsLargeBatches()
    {
        _ = FcmServer;
        var tokens = Enumerable.Range(0, 2_500).Select(i => $"token-{i}").ToArray();

        // The 2,500 tokens come back as three responses, so subscribing sends them in three
        // requests whose success counts add up to the total.
        var subscribed = await Fcm.Subscribe("news", tokens);
        Assert.Equal((3, 2_500), (subscribed.Count, subscribed.Sum(x => x.SuccessCount)));

        var unsubscribed = await Fcm.Unsubscribe("news", tokens);
        Assert.Equal(2_500, unsubscribed.Sum(x => x.SuccessCount));
    }

    [Fact]
    public async Task Send_WithoutTargetMakesNoCall()
    {
        var server = FcmServer;
        var before = server.Received.Count;
        // A message with no token, topic or condition returns null and never reaches the server.
        Assert.Null(await Fcm.Send(new Message { Notification = new Notification { Title = "Nobody" } }));
        Assert.Equal(before, server.Received.Count);
    }

    [Fact]
    public void ApnsConfig_WithoutTextsHasNoAlert()
    {
        // With all three texts empty the APNs payload has no alert, while setting only the third
        // text makes it the alert body.
        Assert.Null(Fcm.ApnsConfig("", "", "", "silent", contentAvailable: true).Aps.Alert);
        Assert.Equal("Body", Fcm.ApnsConfig("", "", "Body", "loud").Aps.Alert.Body);
    }

    [Fact]
    public void Register_CreatesTheDefaultAppOnce()
    {
        _ = FcmServer;
        // Two service account files with different project IDs show that the second Register keeps
        // the first app.
        var first = Path.GetTempFileName();
        var second = Path.GetTempFileName();
        File.WriteAllText(first, ServiceAccount("first-project"));
        File.WriteAllText(second, ServiceAccount("second-project"));
        // The existing default app is deleted so Register has to create a new one.
        FirebaseApp.DefaultInstance.Delete();
        try
        {
            Fcm.Register(first);
            var app = FirebaseApp.DefaultInstance;
            Assert.Equal("first-project", ((ServiceAccountCredential)app.Options.Credential.UnderlyingCredential).ProjectId);

            Fcm.Register(second);
            Assert.Same(app, FirebaseApp.DefaultInstance);
        }
        finally
        {
            // The stub-backed app is recreated afterward so later tests in the fixture still send
            // to FcmServer.
            FirebaseApp.DefaultInstance?.Delete();
            FirebaseApp.Create(FcmServer.AppOptions("fenvozo-example"));
            File.Delete(first);
            File.Delete(second);
        }
    }

    private static string ServiceAccount(string projectId)
    {
        // A freshly generated RSA key gives the credential a private key the Firebase SDK can
        // load.
        using var rsa = RSA.Create(2048);
        return new JObject
        {
            ["type"] = "service_account",
            ["project_id"] = projectId,
            ["private_key_id"] = "test-key",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = $"tests@{projectId}.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token",
        }.ToString();
    }

    [Fact]
    public void LogWcfMessageHandler_SavesTheCall()
    {
        // EchoServer hosts a SOAP endpoint, and the handler is attached to the client channel as
        // an endpoint behavior.
        using var server = new EchoServer();
        var messages = factory.Service<LogMessages>();
        messages.Clear();

        using var channels = new ChannelFactory<IEchoService>(new BasicHttpBinding(), new EndpointAddress(server.Url));
        channels.Endpoint.EndpointBehaviors.Add(new LogWcfMessageHandler(factory.Service<ILogService>(),
            TimeProvider.System, factory.Service<IOptions<ApiLogOptions>>()));
        Assert.Equal("ping", channels.CreateChannel().Echo("ping"));

        var call = Assert.Single(messages);
        // The logged URL is the endpoint address plus the contract and operation path, and both
        // SOAP envelopes are saved.
        Assert.Equal(server.Url + "/IEchoService/Echo", call.Url);
        Assert.Contains("<text>ping</text>", call.Request);
        Assert.Contains("<EchoResult>ping</EchoResult>", call.Response);
        Assert.Equal(200, call.StatusCode);
    }

    [Fact]
    public void LogWcfMessageHandler_KeepsOverlappingCallsApart()
    {
        var messages = factory.Service<LogMessages>();
        messages.Clear();
        var handler = new LogWcfMessageHandler(factory.Service<ILogService>(), TimeProvider.System, factory.Service<IOptions<ApiLogOptions>>());

        var first = SoapMessage.CreateMessage(MessageVersion.Soap11, "http://tempuri.org/IEchoService/Echo", "first");
        var second = SoapMessage.CreateMessage(MessageVersion.Soap11, "http://tempuri.org/IEchoService/Echo", "second");
        // Both requests start before either reply arrives; the state returned by BeforeSendRequest
        // is handed back to AfterReceiveReply, which keeps each reply with its own request.
        var firstState = handler.BeforeSendRequest(ref first, null!);
        var secondState = handler.BeforeSendRequest(ref second, null!);
        var firstReply = SoapMessage.CreateMessage(MessageVersion.Soap11, "reply", "first answer");
        var secondReply = SoapMessage.CreateMessage(MessageVersion.Soap11, "reply", "second answer");
        handler.AfterReceiveReply(ref firstReply, firstState!);
        handler.AfterReceiveReply(ref secondReply, secondState!);

        // Saved entries follow the order of the replies, which here matches the order of the
        // requests.
        var saved = messages.ToList();
        Assert.Equal(2, saved.Count);
        Assert.Contains(">first<", saved[0].Request);
        Assert.Contains(">first answer<", saved[0].Response);
        Assert.Contains(">second<", saved[1].Request);
        Assert.Contains(">second answer<", saved[1].Response);
    }
}
