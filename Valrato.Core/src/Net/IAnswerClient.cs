/*
 * Answer clients stream AnswerEvents for a query; PrepareAsync defaults to an already completed
 * no-op.
 */
namespace Valrato.Core.Net;

public interface IAnswerClient
{
    public Task PrepareAsync(MeetingBrief brief, AnswerProfile profile, CancellationToken cancellationToken) => Task.CompletedTask;
    IAsyncEnumerable<AnswerEvent> StreamAsync(AnswerQuery query, CancellationToken cancellationToken);
}
