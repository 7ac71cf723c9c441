// Stand-in for the Valrato backend server, which can't be had here: account (GET v1/account),
// meeting context (POST v1/context), answer stream (POST v1/answer) and the transcription
// websocket (v1/stt). A plain replacement for running the app and its tests on this machine:
// the answering model is a word-overlap ranker and the speech recogniser plays lines from a
// script whenever it hears a voiced run of audio followed by a pause.
//
//   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --token <token>
//       --script <file> [--seconds 3600] [--answers N]
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var config = app.Configuration;
var token = config["token"] ?? throw new ArgumentException("--token is required");
var plan = new Plan(
    (long)(double.Parse(config["seconds"] ?? "3600", System.Globalization.CultureInfo.InvariantCulture) * 1000),
    int.TryParse(config["answers"], out var answers) ? answers : null);
var script = Script.Load(config["script"]);
var contexts = new ConcurrentDictionary<string, ContextBody>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

bool Authorized(HttpContext http) => http.Request.Headers.Authorization.ToString() == $"Bearer {token}";

app.MapGet("/v1/account", (HttpContext http) => !Authorized(http)
    ? Results.StatusCode(401)
    : Results.Json(new
    {
        name = config["name"] ?? "Stand-in account",
        whatsapp = config["whatsapp"] ?? "",
        metered = true,
        plan = "stand-in",
        secondsLeft = plan.SecondsLeft,
        expiresAt = (DateTimeOffset?)null,
        answersLeft = plan.AnswersLeft,
    }));

app.MapPost("/v1/context", async (HttpContext http) =>
{
    if (!Authorized(http)) return Results.StatusCode(401);
    var body = await http.Request.ReadFromJsonAsync<ContextBody>(json);
    if (body is null) return Results.BadRequest();
    if (body.Documents.Sum(d => d.Text.Length) > 600_000) return Results.StatusCode(413);
    var id = Guid.NewGuid().ToString("N");
    contexts[id] = body;
    return Results.Json(new { contextId = id });
});

app.MapPost("/v1/answer", async (HttpContext http) =>
{
    var clock = Stopwatch.StartNew();
    if (!Authorized(http)) { http.Response.StatusCode = 401; return; }
    var ask = await http.Request.ReadFromJsonAsync<AnswerBody>(json);
    if (ask is null) { http.Response.StatusCode = 400; return; }
    ContextBody? context = null;
    if (ask.ContextId is { } contextId && !contexts.TryGetValue(contextId, out context))
    {
        http.Response.StatusCode = 404;
        return;
    }
    if (plan.SecondsLeft <= 0) { http.Response.StatusCode = 402; return; }
    if (!plan.TryTakeAnswer()) { http.Response.StatusCode = 429; return; }

    var answer = Answerer.Answer(ask, context);
    http.Response.ContentType = "text/event-stream";
    async Task Send(string name, object data)
    {
        await http.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, json)}\n\n");
        await http.Response.Body.FlushAsync();
    }

    if (answer is null)
    {
        await Send("skip", new { });
        return;
    }
    int? firstText = null;
    var words = answer.Split(' ');
    // Several deltas, a few words each, as a model streams them.
    for (var i = 0; i < words.Length; i += 4)
    {
        await Send("delta", new { text = string.Join(' ', words.Skip(i).Take(4)) + (i + 4 < words.Length ? " " : "") });
        firstText ??= (int)clock.ElapsedMilliseconds;
    }
    await Send("done", new
    {
        model = "stand-in",
        stopReason = "end_turn",
        inputTokens = Answerer.Words(ask.Question).Length + ask.Transcript.Sum(l => Answerer.Words(l.Text).Length)
                      + Answerer.Material(context).Sum(l => Answerer.Words(l).Length),
        outputTokens = Answerer.Words(answer).Length,
        firstTextMs = firstText,
    });
});

app.Map("/v1/stt", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    if (!Authorized(http)) { await Close(socket, 4401); return; }
    var lines = script.For(http.Request.Query["channel"].ToString());
    var recogniser = new Recogniser(lines);
    var buffer = new byte[64 * 1024];
    if (plan.SecondsLeft <= 0) { await Close(socket, 4402); return; }
    while (socket.State == WebSocketState.Open)
    {
        ValueWebSocketReceiveResult received;
        var length = 0;
        try
        {
            do
            {
                received = await socket.ReceiveAsync(buffer.AsMemory(length), http.RequestAborted);
                length += received.Count;
            } while (!received.EndOfMessage && length < buffer.Length);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { return; }
        if (received.MessageType == WebSocketMessageType.Close) return;
        if (received.MessageType != WebSocketMessageType.Binary) continue;

        plan.Spend(length / 32);          // 16 kHz, 16-bit mono: 32 bytes a millisecond
        foreach (var result in recogniser.Hear(buffer.AsSpan(0, length)))
            await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result, json)),
                WebSocketMessageType.Text, true, http.RequestAborted);
        if (plan.SecondsLeft <= 0) { await Close(socket, 4402); return; }
    }
});

app.Run();

static async Task Close(WebSocket socket, int code)
{
    try
    {
        await socket.CloseAsync((WebSocketCloseStatus)code, null, CancellationToken.None);
    }
    catch (Exception ex) when (ex is WebSocketException or IOException) { }
}

/// <summary>The account's balance: milliseconds of audio, and answers when the plan counts them.</summary>
sealed class Plan(long milliseconds, int? answers)
{
    private long _milliseconds = milliseconds;
    private int? _answers = answers;
    private readonly Lock _lock = new();

    public long SecondsLeft => Math.Max(0, Interlocked.Read(ref _milliseconds)) / 1000;
    public int? AnswersLeft { get { lock (_lock) return _answers; } }

    public void Spend(long milliseconds) => Interlocked.Add(ref _milliseconds, -milliseconds);

    public bool TryTakeAnswer()
    {
        lock (_lock)
        {
            if (_answers is null) return true;
            if (_answers <= 0) return false;
            _answers--;
            return true;
        }
    }
}

/// <summary>The recogniser's lines, "caller: …" and "me: …", handed out per channel in order.</summary>
sealed class Script(Dictionary<string, ConcurrentQueue<string>> lines)
{
    public static Script Load(string? path)
    {
        var lines = new Dictionary<string, ConcurrentQueue<string>> { ["caller"] = new(), ["me"] = new() };
        foreach (var line in path is null ? [] : File.ReadAllLines(path))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && lines.TryGetValue(line[..colon].Trim().ToLowerInvariant(), out var queue))
                queue.Enqueue(line[(colon + 1)..].Trim());
        }
        return new Script(lines);
    }

    public ConcurrentQueue<string> For(string channel) =>
        lines.TryGetValue(channel, out var queue) ? queue : new ConcurrentQueue<string>();
}

/// <summary>
/// Hears 16-bit little-endian mono audio: a run of voiced chunks followed by about 300 ms of
/// quiet gives the channel's next scripted line as a final result; while the voice lasts, the
/// line's first words go out once as an interim result.
/// </summary>
sealed class Recogniser(ConcurrentQueue<string> lines)
{
    private const double VoiceLevel = 0.01;
    private const int PauseMs = 300;
    private int _voicedMs, _quietMs;
    private bool _interimSent;

    public IEnumerable<object> Hear(ReadOnlySpan<byte> pcm)
    {
        var results = new List<object>();
        var milliseconds = pcm.Length / 32;
        if (Level(pcm) >= VoiceLevel)
        {
            _voicedMs += milliseconds;
            _quietMs = 0;
            if (!_interimSent && _voicedMs >= PauseMs && lines.TryPeek(out var next))
            {
                _interimSent = true;
                results.Add(Transcript(string.Join(' ', next.Split(' ').Take(3)), false));
            }
        }
        else if (_voicedMs > 0 && (_quietMs += milliseconds) >= PauseMs)
        {
            _voicedMs = _quietMs = 0;
            _interimSent = false;
            if (lines.TryDequeue(out var line)) results.Add(Transcript(line, true));
        }
        return results;
    }

    private static object Transcript(string text, bool final) =>
        new { type = "transcript", text, isFinal = final, speechFinal = final, language = "en" };

    private static double Level(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length < 2) return 0;
        double sum = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var sample = (short)(pcm[i] | pcm[i + 1] << 8) / 32768.0;
            sum += sample * sample;
        }
        return Math.Sqrt(sum / (pcm.Length / 2));
    }
}

/// <summary>The answering model's stand-in: the material line sharing most words with the question.</summary>
static partial class Answerer
{
    public static string? Answer(AnswerBody ask, ContextBody? context)
    {
        if (ask.Source == "summary" && ask.Transcript.Count > 0)
            return string.Join("\n", ask.Transcript.Select(l => $"{l.Speaker}: {l.Text}"));

        var question = Words(ask.Question).ToHashSet();
        var best = Material(context)
            .Concat(ask.Transcript.Select(l => l.Text))
            .Where(l => !string.Equals(l.Trim(), ask.Question.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select((line, order) => (line, order, shared: Words(line).Distinct().Count(question.Contains)))
            .Where(c => c.shared > 0)
            .OrderByDescending(c => c.shared).ThenBy(c => c.order)
            .Take(ask.Detail ? 3 : 1)
            .Select(c => c.line.Trim())
            .ToList();
        if (best.Count > 0) return string.Join("\n", best);
        return ask.Forced ? $"Nothing in the material matches \"{ask.Question}\"." : null;
    }

    /// <summary>The lines of the context's documents, agenda and instructions.</summary>
    public static IEnumerable<string> Material(ContextBody? context) =>
        context is null
            ? []
            : context.Documents.Select(d => d.Text)
                .Append(context.Meeting.Agenda).Append(context.Meeting.Instructions)
                .SelectMany(t => t.Split('\n'))
                .Where(l => !string.IsNullOrWhiteSpace(l));

    public static string[] Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToArray();

    [GeneratedRegex(@"[\p{L}\p{M}\p{Nd}]+")]
    private static partial Regex WordPattern();
}

sealed record LineBody(string Speaker, string Text);
sealed record AnswerBody(string Question, string Source, bool Forced, bool Detail, List<LineBody> Transcript, string? ContextId);
sealed record MeetingBody(string Title, string Type, string Client, string Agenda, string Instructions);
sealed record DocumentBody(string Name, string Text);
sealed record ContextBody(string BusinessProfile, MeetingBody Meeting, List<DocumentBody> Documents);
