/*
 * Scans a folder tree for video files, then keeps a WebSocket connection to a server open,
 * reconnecting after any failure, and serves byte ranges of those files on request. Main gathers
 * settings from arguments or console prompts, builds the socket URL, scans once, then loops over
 * connect, handshake and receive. Each whole text message goes to HandleTextMessageAsync, which
 * answers PING directly and starts a background read for each READ_CHUNK. Those reads reply
 * through SendChunkResponseAsync as binary frames. ScanVideos fills the shared FileMap that the
 * reads look files up in, and _sendLock keeps the handler's sends from overlapping on the socket.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalralia.Agent;

/// <summary>
/// One entry per video file in the handshake; Id is the SHA-1 hex of RelativePath, and READ_CHUNK
/// requests name a file by that Id.
/// </summary>
public class LocalFileInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Extension { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
}

/// <summary>
/// Sent as the first text message after each connect; AgentId stays the same across reconnects
/// within one run, and Files is the list from the single startup scan.
/// </summary>
public class AgentHandshakeMessage
{
    public string Type { get; set; } = "HANDSHAKE";
    public string AgentId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<LocalFileInfo> Files { get; set; } = new();
}

/// <summary>
/// Deserialized with default System.Text.Json options, so incoming property names must match these
/// case-sensitively; Offset is a byte position from the file start and Length a byte count.
/// </summary>
public class ReadChunkRequest
{
    public string Type { get; set; } = "READ_CHUNK";
    public string RequestId { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public long Offset { get; set; }
    public int Length { get; set; }
}

public class Program
{
    /// <summary>
    /// Compared against a lowercased FileInfo.Extension, so entries must stay lowercase and keep
    /// their leading dot.
    /// </summary>
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".ts", ".m4v" };
    /// <summary>
    /// Maps file Id to absolute path; ScanVideos writes it and chunk tasks read it, so only files
    /// found by the scan can be served.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> FileMap = new();
    /// <summary>
    /// Lets one SendAsync run at a time, because ClientWebSocket does not support concurrent sends
    /// and chunk replies come from thread-pool tasks.
    /// </summary>
    private static readonly SemaphoreSlim _sendLock = new(1, 1);

    public static async Task Main(string[] args)
    {
        Console.Title = "Dalralia Local Vault Connector";
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("""

        =============================================================
           DALRALIA LOCAL VAULT CONNECTOR (Dumb Agent)
           Zero proprietary code | Tunnels local files to Cloud SaaS
        =============================================================

        """);
        Console.ResetColor();

        // GetArg returns an empty string when a flag is absent, which makes the prompts below ask
        // for that value.
        string server = GetArg(args, "--server");
        string token = GetArg(args, "--token");
        string folder = GetArg(args, "--folder");
        string name = GetArg(args, "--name");

        if (string.IsNullOrWhiteSpace(server))
        {
            Console.Write("Enter Dalralia Server URL [http://localhost:5000]: ");
            var input = Console.ReadLine()?.Trim();
            server = string.IsNullOrWhiteSpace(input) ? "http://localhost:5000" : input;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            Console.Write("Enter Pairing Token (from Dalralia Web Dashboard): ");
            token = Console.ReadLine()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(token)) token = "default-vault";
        }

        // Also catches a --folder argument that names no existing directory, and keeps prompting
        // until a valid one is entered.
        while (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Console.Write("Enter Local Video Folder Path: ");
            folder = Console.ReadLine()?.Trim() ?? string.Empty;
            if (!Directory.Exists(folder))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Directory does not exist. Please enter a valid path.");
                Console.ResetColor();
            }
        }

        if (string.IsNullOrWhiteSpace(name))
            name = Environment.MachineName + " Vault";

        server = server.TrimEnd('/');
        string wsProtocol = server.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" : "ws://";
        string host = server.Replace("http://", "").Replace("https://", "");
        string wsUrl = $"{wsProtocol}{host}/ws/agent?token={Uri.EscapeDataString(token)}&name={Uri.EscapeDataString(name)}";

        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"\n[+] Scanning directory: {folder}");
        // The scan runs once, before the connect loop, so files added or removed later are not
        // reflected until the program restarts.
        var files = ScanVideos(folder);
        Console.WriteLine($"[+] Found {files.Count} video file(s).");
        Console.WriteLine($"[+] Connecting to Dalralia Server at: {wsUrl}");
        Console.ResetColor();

        string agentId = Guid.NewGuid().ToString("N");

        while (true)
        {
            // A new socket is made for each attempt because a ClientWebSocket cannot be reused
            // after it closes or fails; using disposes it at the end of each iteration.
            using var ws = new ClientWebSocket();
            try
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Establishing secure tunnel connection...");
                // The 15-second limit covers only ConnectAsync; later sends and receives use no
                // timeout.
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await ws.ConnectAsync(new Uri(wsUrl), cts.Token);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [CONNECTED] Tunnel established! Serving local videos.");
                Console.ResetColor();

                var handshake = new AgentHandshakeMessage
                {
                    AgentId = agentId,
                    Name = name,
                    Files = files
                };
                string handshakeJson = JsonSerializer.Serialize(handshake);
                byte[] handshakeBytes = Encoding.UTF8.GetBytes(handshakeJson);
                await ws.SendAsync(new ArraySegment<byte>(handshakeBytes), WebSocketMessageType.Text, true, CancellationToken.None);

                // Frames arrive in pieces of up to 64 KiB and are appended to ms until
                // EndOfMessage, so a long command is parsed whole.
                var receiveBuffer = new byte[65536];
                using var ms = new MemoryStream();

                while (ws.State == WebSocketState.Open)
                {
                    ms.SetLength(0);
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), CancellationToken.None);
                        // Replying to the Close frame completes the closing handshake; the state
                        // check after the loop then ends the receive loop and the outer loop
                        // reconnects.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            break;
                        }
                        ms.Write(receiveBuffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (ws.State != WebSocketState.Open) break;

                    // Binary messages from the server are read but ignored.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        string message = Encoding.UTF8.GetString(ms.ToArray());
                        // Awaited, but READ_CHUNK work runs on its own task, so this returns
                        // quickly and the next frame can be received while reads are in progress.
                        await HandleTextMessageAsync(ws, message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Tunnel disconnected: {ex.Message}. Reconnecting in 5s...");
                Console.ResetColor();
            }

            // Reached after both a normal close and an exception, so connection attempts are
            // spaced five seconds apart.
            await Task.Delay(5000);
        }
    }

    /// <summary>
    /// Clears FileMap and rebuilds it; if an exception occurs, the error is printed and the files
    /// gathered before it are returned.
    /// </summary>
    private static List<LocalFileInfo> ScanVideos(string folder)
    {
        var files = new List<LocalFileInfo>();
        FileMap.Clear();

        try
        {
            var dirInfo = new DirectoryInfo(folder);
            // AttributesToSkip = 0 includes hidden and system files that default options would
            // skip; IgnoreInaccessible skips directories that deny access instead of throwing.
            var allFiles = dirInfo.GetFiles("*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });

            foreach (var file in allFiles)
            {
                var ext = file.Extension.ToLowerInvariant();
                if (!VideoExtensions.Contains(ext)) continue;

                string relativePath = Path.GetRelativePath(folder, file.FullName);
                string fileId;
                using (var sha1 = SHA1.Create())
                {
                    // The Id depends only on the relative path, so a file keeps its Id across runs
                    // while the layout stays the same; the path uses the OS separator, so the same
                    // layout hashes differently on different platforms.
                    var hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(relativePath));
                    fileId = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }

                FileMap[fileId] = file.FullName;

                files.Add(new LocalFileInfo
                {
                    Id = fileId,
                    Name = file.Name,
                    RelativePath = relativePath,
                    SizeBytes = file.Length,
                    Extension = ext,
                    LastModified = file.LastWriteTimeUtc
                });
            }
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"Error scanning folder: {ex.Message}");
            Console.ResetColor();
        }

        return files;
    }

    /// <summary>
    /// Invalid JSON, a missing Type property or an unknown type is logged or ignored, and the
    /// connection stays open.
    /// </summary>
    private static async Task HandleTextMessageAsync(ClientWebSocket ws, string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var type = root.GetProperty("Type").GetString();

            if (type == "PING")
            {
                byte[] pong = Encoding.UTF8.GetBytes("{\"Type\":\"PONG\"}");
                await _sendLock.WaitAsync();
                try
                {
                    await ws.SendAsync(new ArraySegment<byte>(pong), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    _sendLock.Release();
                }
            }
            else if (type == "READ_CHUNK")
            {
                // The text is parsed a second time into the typed request; the read then runs on a
                // thread-pool task so a slow disk does not stall receiving.
                var req = JsonSerializer.Deserialize<ReadChunkRequest>(text);
                if (req == null) return;

                // Fire and forget stream read so it doesn't block the tunnel
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Negative values are answered with a failure reply before any file is
                        // touched.
                        if (req.Offset < 0 || req.Length < 0)
                        {
                            await SendChunkResponseAsync(ws, req.RequestId, success: false, Array.Empty<byte>());
                            return;
                        }

                        // Covers an Id not produced by the scan and a file deleted since the scan.
                        if (!FileMap.TryGetValue(req.FileId, out string? localPath) || !File.Exists(localPath))
                        {
                            await SendChunkResponseAsync(ws, req.RequestId, success: false, Array.Empty<byte>());
                            return;
                        }

                        // FileShare.ReadWrite lets the read proceed while another process still
                        // has the file open for writing.
                        using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // An offset at or past the end is not an error: success with an empty
                        // payload tells the server there is nothing more to read.
                        if (req.Offset >= fs.Length)
                        {
                            await SendChunkResponseAsync(ws, req.RequestId, success: true, Array.Empty<byte>());
                            return;
                        }

                        fs.Seek(req.Offset, SeekOrigin.Begin);
                        // Example: a 1000-byte file, Offset 900 and Length 500 give toRead 100;
                        // the cast cannot overflow because the result is at most Length, an int.
                        int toRead = (int)Math.Min(req.Length, fs.Length - req.Offset);
                        byte[] chunk = new byte[toRead];
                        int read = await fs.ReadAsync(chunk, 0, toRead);
                        // A single ReadAsync may return fewer bytes than asked, so the chunk is
                        // trimmed to the count actually read.
                        if (read < toRead) Array.Resize(ref chunk, read);

                        await SendChunkResponseAsync(ws, req.RequestId, success: true, chunk);
                    }
                    catch (Exception ex)
                    {
                        // A failure reply is still sent here, so each request that reaches the
                        // task gets an answer.
                        Console.WriteLine($"Error serving chunk {req.RequestId}: {ex.Message}");
                        await SendChunkResponseAsync(ws, req.RequestId, success: false, Array.Empty<byte>());
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error parsing server command: {ex.Message}");
        }
    }

    /// <summary>
    /// Packet layout example: requestId "r1" gives bytes 0,0,0,2, then 'r','1', then the flag 1 for
    /// success, then the payload, so headerLen is 7.
    /// </summary>
    private static async Task SendChunkResponseAsync(ClientWebSocket ws, string requestId, bool success, byte[] payload)
    {
        // The early check skips building a packet for a closed socket; the check is repeated under
        // the lock because the state can change while waiting.
        if (ws.State != WebSocketState.Open) return;

        byte[] reqIdBytes = Encoding.UTF8.GetBytes(requestId);
        // 4 bytes (length) + reqIdBytes + 1 byte (success flag) + payload
        int headerLen = 4 + reqIdBytes.Length + 1;
        byte[] packet = new byte[headerLen + payload.Length];

        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(0, 4), reqIdBytes.Length);
        reqIdBytes.CopyTo(packet, 4);
        packet[4 + reqIdBytes.Length] = success ? (byte)1 : (byte)0;
        payload.CopyTo(packet, headerLen);

        await _sendLock.WaitAsync();
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                await ws.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Accepts both "--name value" and "--name=value", case-insensitively, and the first match
    /// wins; a bare flag with no following argument is skipped.
    /// </summary>
    private static string GetArg(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return args[i].Substring(name.Length + 1);
        }
        return string.Empty;
    }
}
