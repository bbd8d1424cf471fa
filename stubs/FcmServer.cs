// Stand-in for the Firebase Cloud Messaging server, which cannot be reached here. FirebaseAdmin
// itself is real; this Google.Apis HttpClientFactory hands it a handler that answers messages:send
// with a new message name per message and iid/v1:batchAdd and batchRemove with a result per token.
// It keeps each request body it received.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using FirebaseAdmin;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Newtonsoft.Json.Linq;

namespace FENVOZO.Stubs;

public class FcmServer : HttpClientFactory
{
    public ConcurrentQueue<JObject> Received { get; } = new();

    /// <summary>
    /// Options for a FirebaseApp whose calls all go to this stand-in.
    /// </summary>
    public static AppOptions AppOptions(string projectId) => new()
    {
        HttpClientFactory = new FcmServer(),
        ProjectId = projectId,
        Credential = GoogleCredential.FromAccessToken("stand-in"),
    };

    protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new Handler(this);

    private sealed class Handler(FcmServer server) : HttpMessageHandler
    {
        private static int _messageCount;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri?.AbsolutePath ?? string.Empty;
            var body = request.Content == null ? new JObject() : JObject.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
            server.Received.Enqueue(body);

            JObject answer;
            if (path.EndsWith("/messages:send"))
            {
                var project = path.Split('/')[3];
                answer = new JObject { ["name"] = $"projects/{project}/messages/{Interlocked.Increment(ref _messageCount)}" };
            }
            else if (path.EndsWith("/iid/v1:batchAdd") || path.EndsWith("/iid/v1:batchRemove"))
            {
                var tokens = body["registration_tokens"] as JArray ?? [];
                answer = new JObject { ["results"] = new JArray(tokens.Select(_ => new JObject())) };
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
            }

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(answer.ToString(), Encoding.UTF8, "application/json"),
            };
        }
    }
}
