/*
 * WCF client endpoint behavior that logs each call the log service accepts. ApplyClientBehavior
 * records the endpoint address and contract, then attaches this instance as the message inspector
 * and as a parameter inspector on every operation. BeforeCall records the operation name.
 * BeforeSendRequest builds the log URL, checks it, and returns a LogMessage holding the request
 * text as correlation state, or null to skip the call. AfterReceiveReply gets that state back,
 * fills in status, reply text and end time, then saves.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Microsoft.Extensions.Options;

#nullable enable

namespace FENVOZO.Api;

/// <summary>
/// Describes a WCF message logging service
/// </summary>
public class LogWcfMessageHandler : IEndpointBehavior, IClientMessageInspector, IParameterInspector
{
    private readonly ILogService _log;
    private readonly TimeProvider _timeProvider;
    private readonly ApiLogOptions _config;
    private readonly string? _schemeUrl;

    /// <summary>
    /// Each call's log message travels as its correlation state, so concurrent calls on a shared
    /// instance keep their own; the operation name is still held for one call at a time.
    /// </summary>
    private string? _url;
    private string? _operation;
    private string? _contract;

    public LogWcfMessageHandler(ILogService log, TimeProvider timeProvider, IOptions<ApiLogOptions> config, string? schemeUrl = null)
    {
        _log = log;
        _timeProvider = timeProvider;
        _config = config.Value;
        _schemeUrl = schemeUrl;
    }

    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        // These fields are overwritten each time the behavior is applied, so an instance used on
        // several endpoints keeps only the last endpoint's address and contract.
        _url = endpoint.Address.Uri.ToString();
        _contract = endpoint.Contract.Name;

        clientRuntime.ClientMessageInspectors.Add(this);
        foreach (var op in clientRuntime.ClientOperations)
            op.ClientParameterInspectors.Add(this);
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
    }

    public void Validate(ServiceEndpoint endpoint)
    {
    }

    public void AfterReceiveReply(ref Message reply, object correlationState)
    {
        if (correlationState is not LogMessage logMessage)
            return;

        if (reply is not null)
        {
            if (reply.Properties.ContainsKey(HttpResponseMessageProperty.Name))
            {
                // StatusCode is set only when the reply carries the HTTP response property, and
                // otherwise stays at 0.
                logMessage.StatusCode = (int)((reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty)?.StatusCode ?? 0);
            }

            logMessage.Response = reply.ToString();
            if (_config.ApiLogHeaders)
            {
                logMessage.Response += Environment.NewLine + string.Join(Environment.NewLine, reply.Headers);
            }
        }
        else if (correlationState is Exception exception)
        {
            logMessage.Response = exception.ToString();
        }

        logMessage.End = _timeProvider.GetUtcNow();

        // The inspector method is synchronous, so the asynchronous save runs on a pool thread and
        // this call blocks until it completes.
        Task.Run(async () =>
        {
            await _log.Save(logMessage);
        }).Wait();
    }

    public object? BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        string? url = !string.IsNullOrWhiteSpace(request.Headers.Action)
            ? request.Headers.Action.Replace(_schemeUrl ?? "http://tempuri.org", _url)
            : !string.IsNullOrWhiteSpace(_operation) && !string.IsNullOrWhiteSpace(_contract)
                ? $"{_url}#{_contract}:{_operation}"
                : _url;

        if (!_log.Check(url ?? string.Empty))
            return null;

        var logMessage = new LogMessage
        {
            Url = url ?? string.Empty,
            Start = _timeProvider.GetUtcNow(),
            Request = request.ToString()
        };

        if (_config.ApiLogHeaders)
        {
            logMessage.Request += Environment.NewLine + string.Join(Environment.NewLine, request.Headers);
        }

        return logMessage;
    }

    public void AfterCall(string operationName, object?[]? outputs, object returnValue, object correlationState)
    {
    }

    public object? BeforeCall(string operationName, object?[]? inputs)
    {
        _operation = operationName;
        return _operation;
    }
}
