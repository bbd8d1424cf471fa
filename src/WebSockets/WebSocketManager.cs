/*
 * Keeps connected sockets in a concurrent map keyed by a new GUID string for each AddSocket, with
 * lookup by id and a reverse lookup by socket that removal uses.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace FENVOZO.WebSockets;

public class WebSocketManager
{
    public ConcurrentDictionary<string, WebSocket> Sockets { get; private set; } = [];

    public WebSocket GetSocketById(string id)
    {
        // Null, empty or unknown ids give null rather than throwing.
        return string.IsNullOrEmpty(id) || !Sockets.TryGetValue(id, out var socket)
            ? null
            : socket;
    }

    public string GetId(WebSocket socket)
    {
        // Scans every entry; for an unregistered socket the default pair's Key is null.
        return Sockets.FirstOrDefault(p => p.Value == socket).Key;
    }

    public virtual Task AddSocket(WebSocket socket)
    {
        Sockets.TryAdd(CreateConnectionId(), socket);
        return Task.CompletedTask;
    }

    public virtual Task RemoveSocket(WebSocket socket)
    {
        if (GetId(socket) is { } id)
        {
            Sockets.TryRemove(id, out _);
        }
        return Task.CompletedTask;
    }

    private static string CreateConnectionId()
    {
        return Guid.NewGuid().ToString();
    }
}
