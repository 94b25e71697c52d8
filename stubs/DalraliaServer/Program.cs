// A stand-in for the Dalralia cloud server, made for this agent (src/agent); it is not the real server. It takes the
// agent's tunnel on /ws/agent and lets a user list the connected agents, ping one, read a chunk of one of its files,
// and close its tunnel, over plain HTTP.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var agents = new ConcurrentDictionary<string, ConnectedAgent>();
app.UseWebSockets();

app.Map("/ws/agent", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var agent = new ConnectedAgent(socket, context.Request.Query["token"].ToString(), context.Request.Query["name"].ToString());
    try
    {
        await agent.RunAsync(agents);
    }
    catch (WebSocketException)
    {
        // The tunnel dropped.
    }
    finally
    {
        agents.TryRemove(new KeyValuePair<string, ConnectedAgent>(agent.AgentId, agent));
    }
});

app.MapGet("/agents", () => agents.Values);

app.MapGet("/agents/{agentId}/ping", (string agentId) => WithAgentAsync(agentId, async agent =>
{
    await agent.PingAsync();
    return Results.Text("PONG");
}));

app.MapGet("/agents/{agentId}/files/{fileId}", (string agentId, string fileId, long offset, int length) =>
    WithAgentAsync(agentId, async agent =>
    {
        var bytes = await agent.ReadChunkAsync(fileId, offset, length);
        return bytes == null ? Results.NotFound() : Results.Bytes(bytes, "application/octet-stream");
    }));

app.MapPost("/agents/{agentId}/close", (string agentId) => WithAgentAsync(agentId, async agent =>
{
    await agent.CloseAsync();
    return Results.Ok();
}));

app.Run();

// 404 for an agent that is not connected, 504 when it does not answer in time.
async Task<IResult> WithAgentAsync(string agentId, Func<ConnectedAgent, Task<IResult>> action)
{
    if (!agents.TryGetValue(agentId, out var agent)) return Results.NotFound();
    try
    {
        return await action(agent);
    }
    catch (TimeoutException)
    {
        return Results.StatusCode(StatusCodes.Status504GatewayTimeout);
    }
}

public class ConnectedAgent(WebSocket socket, string token, string name)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]?>> _chunks = new();
    private readonly ConcurrentQueue<TaskCompletionSource> _pongs = new();

    public string Token { get; } = token;
    public string Name { get; } = name;
    public string AgentId { get; private set; } = string.Empty;
    public JsonElement Files { get; private set; }

    // Reads the handshake, lists the agent, then reads each message until the tunnel closes.
    public async Task RunAsync(ConcurrentDictionary<string, ConnectedAgent> agents)
    {
        var (_, handshake) = await ReceiveAsync();
        using (var doc = JsonDocument.Parse(handshake))
        {
            AgentId = doc.RootElement.GetProperty("AgentId").GetString() ?? string.Empty;
            Files = doc.RootElement.GetProperty("Files").Clone();
        }
        agents[AgentId] = this;

        while (true)
        {
            var (type, data) = await ReceiveAsync();
            if (type == WebSocketMessageType.Close) return;
            if (type == WebSocketMessageType.Binary)
            {
                // 4-byte big-endian RequestId length, RequestId, success byte, bytes.
                int idLength = BinaryPrimitives.ReadInt32BigEndian(data);
                string requestId = Encoding.UTF8.GetString(data, 4, idLength);
                if (_chunks.TryGetValue(requestId, out var chunk))
                    chunk.TrySetResult(data[4 + idLength] == 1 ? data[(5 + idLength)..] : null);
                continue;
            }
            using var message = JsonDocument.Parse(data);
            if (message.RootElement.GetProperty("Type").GetString() == "PONG")
            {
                while (_pongs.TryDequeue(out var pong)) pong.TrySetResult();
            }
        }
    }

    public async Task PingAsync()
    {
        var pong = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pongs.Enqueue(pong);
        await SendAsync(new { Type = "PING" });
        await pong.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    // The chunk's bytes, or null when the agent answers that it failed.
    public async Task<byte[]?> ReadChunkAsync(string fileId, long offset, int length)
    {
        string requestId = Guid.NewGuid().ToString("N");
        var chunk = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _chunks[requestId] = chunk;
        try
        {
            await SendAsync(new { Type = "READ_CHUNK", RequestId = requestId, FileId = fileId, Offset = offset, Length = length });
            return await chunk.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            _chunks.TryRemove(requestId, out _);
        }
    }

    public Task CloseAsync() =>
        OneAtATimeAsync(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed by the server", CancellationToken.None));

    private Task SendAsync(object message) =>
        OneAtATimeAsync(() => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None));

    private async Task OneAtATimeAsync(Func<Task> send)
    {
        await _sendLock.WaitAsync();
        try
        {
            await send();
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // One whole message, which may come in several frames.
    private async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync()
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }
}
