/*
 * Streams one speaker's PCM audio to a backend over a WebSocket and raises ResultReceived for each
 * transcript message that comes back. SendAudio only queues chunks; the background task started
 * once by Start drains the queue through the send loop while the receive loop parses replies.
 * DisposeAsync cancels that task, completes the queue and waits for the task before releasing the
 * token source.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Valrato.Core.Net;

/// <summary>One speaker's STT stream, relayed through the backend.</summary>
public sealed partial class BackendSttChannel : ISttChannel, IAsyncDisposable
{
    private readonly Uri _baseUri;
    private readonly string _token;
    private readonly string _channel;

    private const int CloseUnauthorized = 4401;
    private const int CloseLimit = 4429;
    private const int ClosePlanEnded = 4402;
    private const int QueuedChunks = 30;

    private readonly Channel<byte[]> _audio;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public BackendSttChannel(Uri baseUri, string token, string channel)
    {
        _baseUri = baseUri;
        _token = token;
        _channel = channel;
        // When 30 chunks are waiting, DropOldest discards the oldest audio instead of blocking
        // SendAudio. SingleReader holds because only the send loop reads.
        _audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(QueuedChunks)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    }

    public event Action<SttResult>? ResultReceived;
    public event Action<ConnectionState>? StateChanged;

    public void Start()
    {
        // Repeated calls are ignored, so at most one loop runs.
        if (_loop is not null) return;
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>
    /// After DisposeAsync completes the writer, TryWrite returns false and the chunk is silently
    /// discarded.
    /// </summary>
    public void SendAudio(byte[] pcm) => _audio.Writer.TryWrite(pcm);

    private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Cancellation or a socket failure ends sending quietly.
        try
        {
            await foreach (var chunk in _audio.Reader.ReadAllAsync(cancellationToken))
                await socket.SendAsync(chunk, WebSocketMessageType.Binary, true, cancellationToken);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close) return;
            // Fragments accumulate until EndOfMessage, so a 40 KB reply arriving over three 16 KB
            // reads is parsed once.
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;

            // GetBuffer avoids a copy, but its array can be longer than the data, so the length is
            // passed explicitly.
            var result = Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
            if (result is not null) ResultReceived?.Invoke(result);
        }
    }

    /// <summary>
    /// Reads a backend message. Only {"type":"transcript"} carries a phrase; other types are ignored.
    /// </summary>
    internal static SttResult? Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing "type" throws, as do missing text, isFinal or speechFinal on a transcript;
        // language is optional and defaults to empty.
        if (root.GetProperty("type").GetString() != "transcript") return null;
        return new SttResult(
            root.GetProperty("text").GetString() ?? "",
            root.GetProperty("isFinal").GetBoolean(),
            root.GetProperty("speechFinal").GetBoolean(),
            root.TryGetProperty("language", out var language) ? language.GetString() ?? "" : "");
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _audio.Writer.TryComplete();
        // Awaiting the loop first keeps the token source alive until the loop stops using it.
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }
}
