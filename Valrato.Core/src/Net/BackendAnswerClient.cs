/*
 * Streams answers from a backend over HTTP. A query is posted to v1/answer, and the response body
 * is read line by line: each "event:" line names the kind of the "data:" lines after it, and Parse
 * turns that JSON into AnswerEvent values. A meeting brief is first uploaded to v1/context, and
 * the returned ID is cached with the brief, so PrepareAsync can start the upload early and
 * StreamAsync reuses it. If the answer endpoint returns 404 for a query with a brief, the context
 * is uploaded again and the post is retried once. HTTP failures and error events surface as
 * AnswerException with short code strings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Valrato.Core.Net;

/// <summary>
///     <see cref="IAnswerClient" /> over the backend answer endpoint, read as "event:"/"data:" lines.
///     The meeting context is uploaded once per brief and referenced by its ID.
/// </summary>
public sealed class BackendAnswerClient(HttpClient http, Uri baseUri, string token) : IAnswerClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the records go on the
    /// wire as, for example, "contextId".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds the one most recent brief and its running or finished upload, or null before the first
    /// upload; switching between two briefs re-uploads each time.
    /// </summary>
    private (MeetingBrief Brief, Task<string> Id)? _context;

    /// <inheritdoc />
    public async Task PrepareAsync(MeetingBrief brief, AnswerProfile profile,
        CancellationToken cancellationToken) =>
        await ContextIdAsync(brief, profile, false, cancellationToken);

    /// <inheritdoc />
    public async IAsyncEnumerable<AnswerEvent> StreamAsync(AnswerQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Without a brief, no context ID is sent, and the JsonIgnore on ContextId drops it from
        // the body.
        var contextId = query.Brief is null
            ? null
            : await ContextIdAsync(query.Brief, query.Profile, false, cancellationToken);
        var response = await PostAnswerAsync(query, contextId, cancellationToken);
        // A 404 is taken to mean the server no longer knows the cached ID, so renew forces a new
        // upload that replaces the cache; there is only one retry, and a second failure reaches
        // the status check below.
        if (response.StatusCode == HttpStatusCode.NotFound && query.Brief is not null)
        {
            // The first response is disposed before being replaced so its connection is released.
            response.Dispose();
            response = await PostAnswerAsync(
                query, await ContextIdAsync(query.Brief, query.Profile, true, cancellationToken),
                cancellationToken);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new AnswerException(CodeFor(response.StatusCode));
            // Because only the headers were awaited, the body is read as it arrives and is not
            // buffered.
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var reader = new StreamReader(stream);
            string? pending = null;
            while (true)
            {
                string? line;
                try
                {
                    line = await reader.ReadLineAsync(cancellationToken);
                }
                catch (IOException)
                {
                    // A connection dropped mid-stream gets the same code as a failed send.
                    throw new AnswerException("offline");
                }

                if (line is null) break;
                // The last event name stays in pending for every later data line until another
                // event line arrives; data lines before any event, blank lines and unknown events
                // all produce nothing.
                if (line.StartsWith("event: ", StringComparison.Ordinal))
                    pending = line["event: ".Length..];
                else if (line.StartsWith("data: ", StringComparison.Ordinal) && pending is not null &&
                         Parse(pending, line["data: ".Length..]) is { } ev)
                    yield return ev;
            }
        }
    }

    private async Task<HttpResponseMessage> PostAnswerAsync(AnswerQuery query, string? contextId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "v1/answer"))
        {
            Content = JsonContent.Create(ToWire(query, contextId), null, Json)
        };
        return await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private Task<string> ContextIdAsync(MeetingBrief brief, AnswerProfile profile, bool renew,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A cached upload is reused while it runs or after it succeeds for a brief equal by
            // ==, and a faulted or canceled upload is replaced so one failure does not stick.
            if (!renew && _context is { } cached && cached.Brief == brief &&
                !cached.Id.IsFaulted && !cached.Id.IsCanceled)
                return cached.Id.WaitAsync(cancellationToken);
            var id = UploadAsync(brief, profile);
            _context = (brief, id);
            return id.WaitAsync(cancellationToken);
        }
    }

    private async Task<string> UploadAsync(MeetingBrief brief, AnswerProfile profile)
    {
        var wire = new WireContext(
            profile.BusinessProfile,
            new WireMeeting(brief.Title, brief.Type, brief.Client, brief.Agenda, brief.Instructions),
            brief.Documents.Select(d => new WireDocument(d.Name, d.Text)).ToList());
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "v1/context"))
        {
            Content = JsonContent.Create(wire, null, Json)
        };
        // The upload is shared by every caller for this brief, so no single caller's token may
        // cancel it.
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead,
            CancellationToken.None);
        if (!response.IsSuccessStatusCode)
            throw new AnswerException(CodeFor(response.StatusCode));
        // A missing body or a null ID counts as backend_error.
        return (await response.Content.ReadFromJsonAsync<WireContextCreated>(Json))?.ContextId ??
               throw new AnswerException("backend_error");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        // The bearer token is set on every request sent here and replaces any existing
        // Authorization value.
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Transport errors and timeouts become "offline", where a timeout is a
        // TaskCanceledException while the given token is not cancelled. A cancellation the caller
        // asked for propagates unchanged, and uploads, which pass None, always map timeouts to
        // offline.
        try
        {
            return await http.SendAsync(request, completion, cancellationToken);
        }
        catch (Exception exception) when (
            exception is HttpRequestException || exception is TaskCanceledException &&
            !cancellationToken.IsCancellationRequested)
        {
            throw new AnswerException("offline");
        }
    }

    /// <summary>
    /// For example, 429 gives daily_limit, and 404 or 500 give backend_error.
    /// </summary>
    private static string CodeFor(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => "unauthorized",
        HttpStatusCode.TooManyRequests => "daily_limit",
        HttpStatusCode.PaymentRequired => "plan_limit",
        HttpStatusCode.RequestEntityTooLarge => "documents_too_large",
        _ => "backend_error"
    };

    // ---- protocol -----------------------------------------------------------------

    internal static AnswerEvent? Parse(string name, string data)
    {
        // Data that is not valid JSON throws here, and a missing required property throws at
        // GetProperty; either ends the stream.
        using var json = JsonDocument.Parse(data);
        var root = json.RootElement;
        switch (name)
        {
            case "delta":
                return new AnswerEvent.Delta(root.GetProperty("text").GetString() ?? "");
            case "skip":
                return new AnswerEvent.Skip();
            case "done":
                // firstTextMs is optional: if it is absent or not a number the value is null,
                // while the other four fields are required.
                return new AnswerEvent.Done(
                    root.GetProperty("model").GetString() ?? "",
                    root.GetProperty("stopReason").GetString(),
                    root.GetProperty("inputTokens").GetInt32(),
                    root.GetProperty("outputTokens").GetInt32(),
                    root.TryGetProperty("firstTextMs", out var firstText) &&
                    firstText.ValueKind == JsonValueKind.Number
                        ? firstText.GetInt32()
                        : null);
            case "error":
                // An error event ends the stream by throwing its code, or backend_error when the
                // code is null.
                throw new AnswerException(root.GetProperty("code").GetString() ?? "backend_error");
            default:
                // Unknown event names return null, which StreamAsync skips.
                return null;
        }
    }

    // ---- wire DTOs ----------------------------------------------------------------

    private sealed record WireRequest(
        string Question,
        string Source,
        string Route,
        bool Forced,
        bool Detail,
        List<WireLine> Transcript,
        string Tone,
        string Length,
        string Format,
        string Language,
        string BusinessProfile,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ContextId);

    private sealed record WireLine(string Speaker, string Text);
    private sealed record WireMeeting(string Title, string Type, string Client, string Agenda,
        string Instructions);

    private sealed record WireDocument(string Name, string Text);

    private sealed record WireContext(
        string BusinessProfile,
        WireMeeting Meeting,
        List<WireDocument> Documents);

    /// <summary>
    /// Read from the v1/context response body.
    /// </summary>
    private sealed record WireContextCreated(string ContextId);

    /// <summary>
    /// Source and Route go out as their enum names in lowercase, and speakers as their ToString
    /// text.
    /// </summary>
    private static WireRequest ToWire(AnswerQuery q, string? contextId) => new(
        q.Question,
        q.Source.ToString().ToLowerInvariant(),
        q.Route.ToString().ToLowerInvariant(),
        q.Forced,
        q.Detail,
        q.Transcript.Select(t => new WireLine(t.Speaker.ToString(), t.Text)).ToList(),
        q.Profile.Tone,
        q.Profile.Length,
        q.Profile.Format,
        q.Profile.Language,
        q.Profile.BusinessProfile,
        contextId);
}
