/*
 * Tests BackendAnswerClient and AccountClient in two ways. Against the StandIn backend they check
 * a streamed answer and an account read. Against an in-process Handler that scripts each HTTP
 * reply they check context re-upload, the mapping of refusals to error codes, and offline
 * detection. Collect drains the client's stream into a list, so assertions see every event in
 * order.
 */
using System.Net;
using System.Text;
using Valrato.Core;
using Valrato.Core.Net;

namespace Valrato.Tests;

public class AnswerClientTests
{
    /// <summary>
    /// This is internal so CallSessionTests can reuse it; the expected answers in both files are
    /// sentences from its single document.
    /// </summary>
    internal static readonly MeetingBrief Brief = new("Pricing call", "sales", "Acme", "Discuss the premium plan",
        "Keep it short", [new BriefDocument("prices.txt", "The premium plan costs 40 dollars a month.\nSupport runs on weekdays.")]);

    /// <summary>
    /// Forced is true, Detail is false and the list is empty; the brief is optional, so the offline
    /// test passes none.
    /// </summary>
    private static AnswerQuery Query(string question, MeetingBrief? brief = null) =>
        new(question, AnswerSource.Typed, AnswerRoute.Fast, Forced: true, Detail: false, [], AnswerProfile.Default, brief);

    private static async Task<List<AnswerEvent>> Collect(IAnswerClient client, AnswerQuery query)
    {
        var events = new List<AnswerEvent>();
        await foreach (var ev in client.StreamAsync(query, CancellationToken.None)) events.Add(ev);
        return events;
    }

    [Fact]
    public async Task Streams_the_answer_from_the_meeting_documents()
    {
        var backend = await StandIn.StartAsync();
        var client = new BackendAnswerClient(new HttpClient(), backend.Uri, StandIn.Token);

        var events = await Collect(client, Query("How much does the premium plan cost?", Brief));

        var deltas = events.OfType<AnswerEvent.Delta>().ToList();
        // More than one delta shows that the answer arrives in pieces, not as one event.
        Assert.True(deltas.Count > 1);
        Assert.Equal("The premium plan costs 40 dollars a month.", string.Concat(deltas.Select(d => d.Text)));
        var done = Assert.IsType<AnswerEvent.Done>(events[^1]);
        // Done is the last event and carries the output token count.
        Assert.Equal(8, done.OutputTokens);
    }

    [Fact]
    public async Task Reads_the_account_and_gives_null_on_a_failure()
    {
        // The backend is seeded with 125 seconds and 3 answers, so the assertions can read them
        // back.
        var backend = await StandIn.StartAsync(seconds: 125, answers: 3);
        using var http = new HttpClient();

        var account = await AccountClient.GetAsync(http, backend.Uri, StandIn.Token, CancellationToken.None);
        Assert.NotNull(account);
        Assert.True(account.Metered);
        Assert.Equal(125, account.SecondsLeft);
        Assert.Equal(3, account.AnswersLeft);
        // A wrong token yields null, not an exception.
        Assert.Null(await AccountClient.GetAsync(http, backend.Uri, "wrong", CancellationToken.None));
    }

    /// <summary>Answers each request with what the test's function makes of it.</summary>
    private sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Records request paths in order, so a test can assert the call sequence.
        /// </summary>
        public List<string> Paths { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            // The body is read so the test's function can branch on the contextId it carries.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            return answer(request, body);
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string body = "") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8) };

    [Fact]
    public async Task Uploads_the_context_again_when_the_backend_forgot_it()
    {
        var uploads = 0;
        // The first upload returns c1 and any answer request citing c1 gets 404; the second upload
        // returns c2, and that answer streams one delta.
        var handler = new Handler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/context" => Reply(HttpStatusCode.OK, $$"""{"contextId":"c{{++uploads}}"}"""),
            _ when body.Contains("\"contextId\":\"c1\"") => Reply(HttpStatusCode.NotFound),
            _ => Reply(HttpStatusCode.OK, "event: delta\ndata: {\"text\":\"fresh\"}\n\n"),
        });
        // This address is never contacted, because the handler answers every request.
        var client = new BackendAnswerClient(new HttpClient(handler), new Uri("http://127.0.0.1:1/"), "t");

        var events = await Collect(client, Query("Price?", Brief));

        // Upload, refused answer, upload again, answer: a forgotten context makes the client
        // re-upload and ask again.
        Assert.Equal(["/v1/context", "/v1/answer", "/v1/context", "/v1/answer"], handler.Paths);
        Assert.Equal("fresh", Assert.IsType<AnswerEvent.Delta>(Assert.Single(events)).Text);
    }

    [Theory]
    [InlineData("/v1/answer", HttpStatusCode.Unauthorized, "unauthorized")]
    [InlineData("/v1/answer", HttpStatusCode.PaymentRequired, "plan_limit")]
    [InlineData("/v1/answer", HttpStatusCode.TooManyRequests, "daily_limit")]
    [InlineData("/v1/context", HttpStatusCode.RequestEntityTooLarge, "documents_too_large")]
    [InlineData("/v1/answer", HttpStatusCode.InternalServerError, "backend_error")]
    public async Task Maps_a_refusal_to_its_error_code(string path, HttpStatusCode status, string code)
    {
        // Only the tested path refuses with the given status, so the error code is tied to that
        // step.
        var handler = new Handler((request, _) => request.RequestUri!.AbsolutePath == path
            ? Reply(status)
            : Reply(HttpStatusCode.OK, """{"contextId":"c"}"""));
        var client = new BackendAnswerClient(new HttpClient(handler), new Uri("http://127.0.0.1:1/"), "t");

        var error = await Assert.ThrowsAsync<AnswerException>(() => Collect(client, Query("Price?", Brief)));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task A_refused_connection_reads_as_offline()
    {
        // FreePort's listener is already closed when it returns, so nothing listens on this port
        // and the connection is refused.
        var client = new BackendAnswerClient(new HttpClient(), new Uri($"http://127.0.0.1:{StandIn.FreePort()}/"), "t");
        var error = await Assert.ThrowsAsync<AnswerException>(() => Collect(client, Query("Price?")));
        Assert.Equal("offline", error.Code);
    }
}
