/*
 * Base for application WebSocket handlers, driven by WebSocketMiddleware: CanConnect gates the
 * request, OnConnected registers the socket in the shared WebSocketManager, ReceiveAsync turns
 * each received buffer into a UTF-8 string for the subclass, and OnDisconnected unregisters, logs,
 * closes and disposes. The send methods write whole text messages to one socket, one id or every
 * registered socket.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace FENVOZO.WebSockets;

public abstract class WebSocketHandler
{
    private readonly ILogger<WebSocketHandler> _logger;
    protected WebSocketManager WebSocketManager { get; set; }

    protected WebSocketHandler(WebSocketManager webSocketManager, ILogger<WebSocketHandler> logger)
    {
        WebSocketManager = webSocketManager;
        Encoding = Encoding.UTF8;
        _logger = logger;
    }

    protected Encoding Encoding { get; }

    /// <summary>
    /// Allows every connection by default; an override returning false makes the middleware return
    /// without accepting the socket.
    /// </summary>
    public virtual Task<bool> CanConnect(HttpContext context) => Task.FromResult(true);

    public virtual Task OnConnected(WebSocket socket)
    {
        WebSocketManager.AddSocket(socket);
        return Task.CompletedTask;
    }

    public async Task OnDisconnected(WebSocket socket, Exception? ex = null)
    {
        await WebSocketManager.RemoveSocket(socket);

        // Cancellations, such as one from application shutdown, are not logged.
        if (ex is not null and not OperationCanceledException)
        {
            _logger.LogError(ex, "WebSocket Exception");
        }

        try
        {
            // CloseReceived means the client started the close; CloseOutputAsync sends the reply
            // that completes the handshake without receiving again.
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Receive close from Client", CancellationToken.None);
            }
            else if (socket.State == WebSocketState.Open && ex == null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal close by Server", CancellationToken.None);
            }
            else if (socket.State == WebSocketState.Open && ex != null)
            {
                // A close reason holds at most 123 UTF-8 bytes.
                var reason = $@"Closed by exception: {ex.Message}";
                // For example, a 200-character ASCII reason is cut to 123 characters, while one
                // with two-byte characters loses one character per loop until its UTF-8 length
                // fits.
                reason = reason[..Math.Min(reason.Length, 123)];
                while (Encoding.UTF8.GetByteCount(reason) > 123)
                {
                    reason = reason[..^1];
                }
                await socket.CloseAsync(WebSocketCloseStatus.InternalServerError, reason, CancellationToken.None);
            }
        }
        finally
        {
            // Disposal runs even when closing throws; that exception still propagates to the
            // caller.
            socket.Dispose();
        }
    }

    public async Task SendMessageAsync(WebSocket socket, string message)
    {
        // Also skips null, which GetSocketById returns for an unknown id.
        if (socket is not { State: WebSocketState.Open }) return;

        await socket.SendAsync(new ArraySegment<byte>(Encoding.GetBytes(message)),
            WebSocketMessageType.Text,
            true,
            CancellationToken.None);
    }

    public async Task SendMessageAsync(string socketId, string message)
    {
        await SendMessageAsync(WebSocketManager.GetSocketById(socketId), message);
    }

    public async Task SendMessageToAllAsync(string message)
    {
        // Sends go one socket at a time, each awaited before the next.
        foreach (var socket in WebSocketManager.Sockets.Values)
        {
            await SendMessageAsync(socket, message);
        }
    }


    /// <summary>
    /// Only the first result.Count bytes are decoded; a message spread over several receives
    /// reaches the subclass as several strings.
    /// </summary>
    public Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        => ReceiveAsync(socket, Encoding.GetString(buffer, 0, result.Count));

    public abstract Task ReceiveAsync(WebSocket socket, string message);
}
