/*
 * Each test opens a BackendSttChannel against a backend that StandIn starts, waits on the recorded
 * events with StandIn.Until, and then checks the transcript results or the sequence of
 * ConnectionState values it raised.
 */
using System.Collections.Concurrent;
using Valrato.Core;
using Valrato.Core.Net;

namespace Valrato.Tests;

public class SttChannelTests
{
    private static (BackendSttChannel Channel, ConcurrentQueue<SttResult> Results, ConcurrentQueue<ConnectionState> States)
        Open(Uri uri, string token, string channel = "caller")
    {
        var stt = new BackendSttChannel(uri, token, channel);
        var results = new ConcurrentQueue<SttResult>();
        var states = new ConcurrentQueue<ConnectionState>();
        // Handlers are attached before Start so that the first Connecting state is recorded, and
        // the concurrent queues let events arrive from other threads while the test reads them.
        stt.ResultReceived += results.Enqueue;
        stt.StateChanged += states.Enqueue;
        stt.Start();
        return (stt, results, states);
    }

    [Fact]
    public async Task Delivers_the_scripted_line_for_its_channel()
    {
        // The me line belongs to another channel, so only the caller line may come back here.
        var backend = await StandIn.StartAsync("me: not mine\ncaller: What is the price of the plan?");
        var (channel, results, states) = Open(backend.Uri, StandIn.Token);
        await using (channel)
        {
            await StandIn.Until(() => states.Contains(ConnectionState.Connected));
            foreach (var chunk in StandIn.Utterance()) channel.SendAudio(chunk);

            await StandIn.Until(() => results.Any(r => r.IsFinal));
            var final = results.Single(r => r.IsFinal);
            Assert.Equal(new SttResult("What is the price of the plan?", true, true, "en"), final);
            Assert.Contains(results, r => !r.IsFinal && r.Text == "What is the");
        }
        // This is checked after the using block because disposing the channel adds Stopped, and
        // the exact sequence also shows that no reconnect happened.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Stopped], states);
    }

    [Fact]
    public async Task A_wrong_token_is_rejected_without_retrying()
    {
        var backend = await StandIn.StartAsync();
        var (channel, _, states) = Open(backend.Uri, "wrong");
        await using (channel)
        {
            await StandIn.Until(() => states.Contains(ConnectionState.Rejected));
            // This gives a retry time to show up before the test asserts that none did.
            await Task.Delay(300);
            Assert.DoesNotContain(ConnectionState.Reconnecting, states);
        }
    }

    [Fact]
    public async Task Ends_with_PlanEnded_when_the_time_runs_out()
    {
        // A one-second budget that the utterance's audio is expected to use up.
        var backend = await StandIn.StartAsync(seconds: 1);
        var (channel, _, states) = Open(backend.Uri, StandIn.Token);
        await using (channel)
        {
            await StandIn.Until(() => states.Contains(ConnectionState.Connected));
            foreach (var chunk in StandIn.Utterance()) channel.SendAudio(chunk);
            await StandIn.Until(() => states.Contains(ConnectionState.PlanEnded));
        }
    }

    [Fact]
    public async Task Reconnects_after_a_failed_connect_and_keeps_the_queued_audio()
    {
        var port = StandIn.FreePort();
        var (channel, results, states) = Open(new Uri($"http://127.0.0.1:{port}/"), StandIn.Token);
        await using (channel)
        {
            // Nothing listens on the port yet, so this audio is sent while the connect fails and
            // has to wait for a later connect.
            foreach (var chunk in StandIn.Utterance()) channel.SendAudio(chunk);
            await StandIn.Until(() => states.Contains(ConnectionState.Reconnecting));

            // Starting the backend on the same port lets a retry succeed, and the final result
            // shows that the earlier audio got through.
            await StandIn.StartAsync("caller: Are you there?", port: port);
            await StandIn.Until(() => results.Any(r => r.IsFinal));
            Assert.Equal("Are you there?", results.Single(r => r.IsFinal).Text);
        }
    }
}
