using System.Net.WebSockets;
using FENVOZO.WebSockets;

namespace FENVOZO.Example.Services;

/// <summary>
/// Sends each text it receives to every open socket.
/// </summary>
public class ChatHandler(FENVOZO.WebSockets.WebSocketManager webSocketManager, ILogger<WebSocketHandler> logger)
    : WebSocketHandler(webSocketManager, logger)
{
    public override Task ReceiveAsync(WebSocket socket, string message) => SendMessageToAllAsync(message);
}
