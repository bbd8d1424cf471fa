/*
 * Sends Firebase Cloud Messaging notifications and manages topic subscriptions through the default
 * FirebaseApp, which Register must create before any send or topic call. Single, multicast and
 * list sends, as well as subscribe and unsubscribe, pass topics and conditions through the same
 * rewrite, which outside the Production environment adds a "dev-" prefix to topic names. Multicast
 * and list sends go out in batches of 500 and topic changes in batches of 1,000, with results
 * gathered across batches. Exceptions are caught and logged, and the caller gets null or the
 * results collected before the failure.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using FENVOZO.Analyzers;
using System.Text.RegularExpressions;

namespace FENVOZO.Services;

[DiGenerate]
public partial class FcmService
{
    const string TopicDevPrefix = "dev-";
    const int MessageBatchSize = 500;
    const int TopicBatchSize = 1_000;

    readonly IHostEnvironment _env;
    readonly ILogger<FcmService> _logger;

    public FcmService(IHostEnvironment env, ILogger<FcmService> logger)
    {
        _env = env;
        _logger = logger;
    }

    public void Register(string configPath)
    {
        // The lock makes the null check and the Create call one step, so concurrent Register calls
        // create the app once; later calls return without reading configPath.
        lock (nameof(FcmService))
        {
            if (FirebaseApp.DefaultInstance != null) return;
            FirebaseApp.Create(new AppOptions
            {
                Credential = GoogleCredential.FromFile(configPath)
            });
        }
    }

    public virtual async Task<string?> Send(Message message, bool test = false)
    {
        // A message with no token, topic or condition is dropped without a log line or a Firebase
        // call.
        if ((string.IsNullOrEmpty(message.Token) && string.IsNullOrEmpty(message.Topic) && string.IsNullOrEmpty(message.Condition)))
        {
            return null;
        }

        try
        {
            // The hash code only ties the "Sending" and "Result" log lines of one call together.
            var id = message.GetHashCode();
            // The rewritten topic and condition are written back onto the caller's message object.
            message.Topic = CheckTopic(message.Topic);
            message.Condition = CheckCondition(message.Condition);
            _logger.LogInformation("Id: {id}. Sending message to {target}", id, message.Token ?? message.Topic ?? message.Condition);
            var result = await FirebaseMessaging.DefaultInstance.SendAsync(message, test);
            _logger.LogInformation("Id: {id}. Result: {result}", id, result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FcmService exception");
            return null;
        }
    }

    public virtual async Task<List<SendResponse>> Send(MulticastMessage message, bool test = false)
    {
        var results = new List<SendResponse>();
        if (!message.Tokens.Any()) return results;

        try
        {
            var id = message.GetHashCode();
            var tokens = message.Tokens;
            _logger.LogInformation("Id: {id}. Sending multicast message to {count} tokens", id, tokens.Count);

            // For 1,200 tokens the loop starts at 0, 500 and 1,000, giving three calls of 500, 500
            // and 200 tokens.
            for (var i = 0; i < tokens.Count; i += MessageBatchSize)
            {
                // The caller's message is reused for each batch: Tokens is overwritten with at
                // most 500 entries per call, and the full list is put back after the loop.
                message.Tokens = [.. tokens.Skip(i).Take(MessageBatchSize)];

                var result = await FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(message, test);
                // A batch with null or empty Responses adds nothing, so the returned list can be
                // shorter than the token list.
                if (result?.Responses?.Any() ?? false)
                {
                    results.AddRange(result.Responses);
                    LogResults(id, message.Tokens, result.Responses);
                }
            }
            message.Tokens = tokens;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FcmService exception");
        }
        return results;
    }

    public virtual async Task<List<SendResponse>> Send(List<Message> messages, bool test = false)
    {
        var results = new List<SendResponse>();
        if (!messages.Any()) return results;

        try
        {
            var id = messages.GetHashCode();
            messages.ForEach(x =>
            {
                x.Topic = CheckTopic(x.Topic);
                x.Condition = CheckCondition(x.Condition);
            });
            _logger.LogInformation("Id: {id}. Sending {count} messages", id, messages.Count);

            for (var i = 0; i < messages.Count; i += MessageBatchSize)
            {
                // The Skip/Take query is lazy and is enumerated twice, once for the send and once
                // for logging; both passes see the same slice because the list is not changed
                // inside the loop.
                var batch = messages.Skip(i).Take(MessageBatchSize);

                var result = await FirebaseMessaging.DefaultInstance.SendEachAsync(batch, test);
                if (result?.Responses?.Any() ?? false)
                {
                    results.AddRange(result.Responses);
                    // Targets are listed in batch order so LogResults can pair each one with its
                    // response by index.
                    LogResults(id, [.. batch.Select(x => x.Token ?? x.Topic ?? x.Condition)], result.Responses);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FcmService exception");
        }
        return results;
    }

    public AndroidConfig AndroidConfig(string analyticsLabel) =>
        new()
        {
            FcmOptions = new()
            {
                AnalyticsLabel = analyticsLabel
            }
        };

    /// <summary>
    /// Alerts are always sent with mutable content and the default sound; badge is passed through,
    /// with null allowed.
    /// </summary>
    public ApnsConfig ApnsConfig(string title, string subtitle, string body, string analyticsLabel, bool contentAvailable = false, int? badge = null)
    {
        var config = new ApnsConfig()
        {
            Aps = new Aps()
            {
                MutableContent = true,
                ContentAvailable = contentAvailable,
                Sound = "default",
                Badge = badge,
            },
            FcmOptions = new()
            {
                AnalyticsLabel = analyticsLabel
            }
        };
        // If title, subtitle and body are all empty, no alert is attached, which leaves a payload
        // carrying only the Aps flags, for example a content-available push.
        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(subtitle) || !string.IsNullOrEmpty(body))
        {
            config.Aps.Alert = new ApsAlert()
            {
                Title = title,
                Subtitle = subtitle,
                Body = body
            };
        }
        return config;
    }

    public virtual Task<List<TopicManagementResponse>> Subscribe(string topic, params string[] tokens) =>
        TopicManagement(topic, true, tokens);

    public virtual Task<List<TopicManagementResponse>> Unsubscribe(string topic, params string[] tokens) =>
        TopicManagement(topic, false, tokens);

    async Task<List<TopicManagementResponse>> TopicManagement(string topic, bool subscribe, string[] tokens)
    {
        var results = new List<TopicManagementResponse>();
        // An empty topic or an empty token array returns an empty list without calling Firebase.
        if (string.IsNullOrEmpty(topic) || !tokens.Any())
        {
            return results;
        }

        try
        {
            topic = CheckTopic(topic);
            for (var i = 0; i < tokens.Length; i += TopicBatchSize)
            {
                var batch = tokens.Skip(i).Take(TopicBatchSize).ToList();
                var result = subscribe ?
                    await FirebaseMessaging.DefaultInstance.SubscribeToTopicAsync(batch, topic) :
                    await FirebaseMessaging.DefaultInstance.UnsubscribeFromTopicAsync(batch, topic);
                if (result != null) results.Add(result);
            }
            // The summed success and error counts are logged only for calls with more than one
            // token.
            if (tokens.Length > 1)
            {
                _logger.LogInformation("Topic {topic}: subscribe - {subscribe}, success - {success}, error - {error}", topic, subscribe, results.Sum(x => x.SuccessCount), results.Sum(x => x.FailureCount));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FcmService exception");
        }
        return results;
    }

    string? CheckTopic(string? topic)
    {
        // Outside Production "news" becomes "dev-news", while "dev-news" is left as it is; in
        // Production every topic passes through unchanged.
        return string.IsNullOrEmpty(topic) || _env.IsProduction() || topic.StartsWith(TopicDevPrefix) ? topic : TopicDevPrefix + topic;
    }

    string? CheckCondition(string? condition)
    {
        // Outside Production "'a' in topics && 'b' in topics" becomes "'dev-a' in topics &&
        // 'dev-b' in topics"; a condition that already contains "dev-" anywhere is returned whole,
        // untouched.
        return string.IsNullOrEmpty(condition) || _env.IsProduction() || condition.Contains(TopicDevPrefix)
            ? condition : TopicRegex().Replace(condition, "'" + TopicDevPrefix + "${topic}'");
    }

    void LogResults(int id, IReadOnlyList<string> tokens, IReadOnlyList<SendResponse> results)
    {
        // Taking the smaller count keeps indexing within both lists when the number of responses
        // differs from the number of targets.
        var count = Math.Min(tokens.Count, results.Count);
        for (var i = 0; i < count; i++)
        {
            _logger.LogInformation("Id: {id}, Token: {token}, MessageId: {messageId}, Error: {error}", id, tokens[i], results[i].MessageId, results[i].Exception);
        }
    }

    /// <summary>
    /// The lazy match captures each single-quoted name separately, so a condition with several
    /// topics has each one prefixed.
    /// </summary>
    [GeneratedRegex(@"'(?<topic>.*?)'")]
    private static partial Regex TopicRegex();
}
