using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalralia.Agent.Tests;

// The built stand-in server and the built agent, started as their users start them.
public sealed class TunnelFixture : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly byte[] Video = RandomNumberGenerator.GetBytes(150_000);
    public readonly HttpClient Http;
    /// <summary>
    /// Kept for the fixture's life, so a restarted server listens at the same address the agent was
    /// given once.
    /// </summary>
    private readonly int _port = ChildProcess.FreePort();
    private readonly ChildProcess _agent;
    private ChildProcess _server;

    public TunnelFixture()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "sub"));
        File.WriteAllBytes(Path.Combine(Folder, "a.mp4"), Video);
        File.WriteAllText(Path.Combine(Folder, "sub", "b.MKV"), "small");
        File.WriteAllText(Path.Combine(Folder, "notes.txt"), "not a video");
        File.WriteAllText(Path.Combine(Folder, "locked.mov"), "unreadable");
        // Mode None keeps locked.mov listed with its size but makes it unreadable; under root,
        // ChildProcess drops the override that would still let it be read.
        File.SetUnixFileMode(Path.Combine(Folder, "locked.mov"), UnixFileMode.None);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}") };
        _server = StartServer();
        _agent = new ChildProcess("Agent.dll", "--server", Http.BaseAddress.ToString(), "--token", "T", "--folder", Folder, "--name", "Test Vault");
    }

    public void RestartServer()
    {
        _server.Dispose();
        _server = StartServer();
    }

    // The one connected agent, waited for up to 15 s; with none, waits until it is gone.
    public async Task<JsonElement> AgentAsync(bool none = false)
    {
        for (int i = 0; i < 150; i++)
        {
            var agents = JsonDocument.Parse(await Http.GetStringAsync("/agents")).RootElement;
            // Needs exactly one listed agent, or none, so it also waits out the gap while the
            // agent reconnects.
            if (agents.GetArrayLength() == (none ? 0 : 1)) return none ? agents : agents[0];
            await Task.Delay(100);
        }
        throw new TimeoutException("The agents listed did not change within 15 s.");
    }

    public void Dispose()
    {
        _agent.Dispose();
        _server.Dispose();
        Http.Dispose();
        Directory.Delete(Folder, true);
    }

    private ChildProcess StartServer()
    {
        var server = new ChildProcess("DalraliaServer.dll", "--urls", $"http://127.0.0.1:{_port}");
        // Blocks until ASP.NET Core logs that it is listening, so no HTTP call reaches the port
        // before the server does.
        server.WaitForAsync("Now listening on").GetAwaiter().GetResult();
        return server;
    }
}

public class TunnelTests(TunnelFixture tunnel) : IClassFixture<TunnelFixture>
{
    [Fact]
    public async Task HandshakeListsTheFoldersVideos()
    {
        var agent = await tunnel.AgentAsync();

        // The listing uses camel-case names, while the files keep the handshake's own names
        // because a JsonElement is written as it is.
        Assert.Equal("T", agent.GetProperty("token").GetString());
        Assert.Equal("Test Vault", agent.GetProperty("name").GetString());
        Assert.NotEmpty(agent.GetProperty("agentId").GetString()!);
        var files = agent.GetProperty("files").EnumerateArray()
            .Select(f => $"{f.GetProperty("Id")} {f.GetProperty("RelativePath")} {f.GetProperty("SizeBytes")} {f.GetProperty("Extension")}");
        // notes.txt is left out, the extension comes lowercased, and locked.mov counts with its 10
        // bytes; both sides are sorted because only the set is compared.
        string[] videos = [$"{Id("a.mp4")} a.mp4 {tunnel.Video.Length} .mp4", $"{Id("sub/b.MKV")} sub/b.MKV 5 .mkv", $"{Id("locked.mov")} locked.mov 10 .mov"];
        Assert.Equal(videos.Order(), files.Order());
    }

    [Fact]
    public async Task PingIsAnsweredWithPong()
    {
        var agent = await tunnel.AgentAsync();

        Assert.Equal("PONG", await tunnel.Http.GetStringAsync($"/agents/{agent.GetProperty("agentId")}/ping"));
    }

    [Fact]
    public async Task ChunksCarryTheFilesBytes()
    {
        var agent = await tunnel.AgentAsync();
        string file = $"/agents/{agent.GetProperty("agentId")}/files/";
        int size = tunnel.Video.Length;
        Task<HttpResponseMessage> Read(string fileId, long offset, int length) => tunnel.Http.GetAsync($"{file}{fileId}?offset={offset}&length={length}");
        Task<byte[]> Bytes(long offset, int length) => tunnel.Http.GetByteArrayAsync($"{file}{Id("a.mp4")}?offset={offset}&length={length}");

        var whole = new List<byte>();
        // Reads at 0, 70,000 and 140,000; the last read asks for 70,000 bytes but gets the
        // remaining 10,000.
        for (int offset = 0; offset < size; offset += 70_000) whole.AddRange(await Bytes(offset, 70_000));
        Assert.Equal(tunnel.Video, whole);
        Assert.Equal(tunnel.Video[^10..], await Bytes(size - 10, 100));
        // An offset equal to the size gives 200 with an empty body, unlike the three failures
        // below, which the server turns into 404.
        var atEnd = await Read(Id("a.mp4"), size, 100);
        Assert.Equal(HttpStatusCode.OK, atEnd.StatusCode);
        Assert.Empty(await atEnd.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Read(Id("missing.mp4"), 0, 10)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Read(Id("a.mp4"), -1, 10)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Read(Id("locked.mov"), 0, 10)).StatusCode);

        // Eight parallel reads of 20,000 bytes, one every 15,000, so they overlap; each must get
        // its own bytes back.
        var offsets = Enumerable.Range(0, 8).Select(i => i * 15_000).ToArray();
        var chunks = await Task.WhenAll(offsets.Select(offset => Bytes(offset, 20_000)));
        for (int i = 0; i < offsets.Length; i++) Assert.Equal(tunnel.Video[offsets[i]..(offsets[i] + 20_000)], chunks[i]);
    }

    [Fact]
    public async Task AgentReconnectsWithTheSameId()
    {
        string? agentId = (await tunnel.AgentAsync()).GetProperty("agentId").GetString();

        // Closing from the server drops the tunnel; the agent is waited out of the list and then
        // back in.
        await tunnel.Http.PostAsync($"/agents/{agentId}/close", null);
        await tunnel.AgentAsync(none: true);
        Assert.Equal(agentId, (await tunnel.AgentAsync()).GetProperty("agentId").GetString());

        // A fresh server lists no agents, so the same id must come from the agent itself.
        tunnel.RestartServer();
        Assert.Equal(agentId, (await tunnel.AgentAsync()).GetProperty("agentId").GetString());
    }

    /// <summary>
    /// File ids are the lowercase hex SHA-1 of the UTF-8 relative path, written with forward
    /// slashes.
    /// </summary>
    private static string Id(string relativePath) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(relativePath)));
}
