/*
 * Runs one WebSocket session per request: non-WebSocket requests and those the handler refuses end
 * here; otherwise the socket is accepted, registered and read in a loop until it leaves the Open
 * state. Text messages go to the handler's ReceiveAsync, and a close message or failure goes to
 * OnDisconnected, which closes the socket and so ends the loop.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace FENVOZO.WebSockets;

public class WebSocketMiddleware<T> where T : WebSocketHandler
{
    private readonly IHostApplicationLifetime _applicationLifetime;

    /// <summary>
    /// next is not kept, so this middleware always ends its branch of the pipeline.
    /// </summary>
    public WebSocketMiddleware(RequestDelegate next, IHostApplicationLifetime applicationLifetime)
    {
        _applicationLifetime = applicationLifetime;
    }

    public async Task Invoke(HttpContext context, T webSocketHandler)
    {
        if (!context.WebSockets.IsWebSocketRequest || !await webSocketHandler.CanConnect(context)) return;

        var socket = await context.WebSockets.AcceptWebSocketAsync();
        await webSocketHandler.OnConnected(socket);

        // One 4 KiB buffer is reused for every receive on this socket.
        var buffer = new byte[1024 * 4];

        while (socket.State == WebSocketState.Open)
        {
            try
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _applicationLifetime.ApplicationStopping);
                // Binary messages match no case and are dropped.
                switch (result.MessageType)
                {
                    case WebSocketMessageType.Text:
                        await webSocketHandler.ReceiveAsync(socket, result, buffer);
                        break;
                    case WebSocketMessageType.Close:
                        await webSocketHandler.OnDisconnected(socket);
                        break;
                }
            }
            catch (WebSocketException ex)
            {
                // A WebSocketException that reports Success leaves the socket to the loop's state
                // check.
                if (ex.WebSocketErrorCode != WebSocketError.Success)
                {
                    await webSocketHandler.OnDisconnected(socket);
                }
            }
            catch (Exception ex)
            {
                await webSocketHandler.OnDisconnected(socket, ex);
            }
        }
    }
}
