using System.Net.WebSockets;

namespace Valrato.Core.Net;

/// <summary>The channel's connection loop: connect, stream, and reconnect until disposed.</summary>
public sealed partial class BackendSttChannel
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // An http base becomes ws and an https base wss; the path sits under the base URI.
        var uri = new UriBuilder(new Uri(_baseUri, $"v1/stt?channel={Uri.EscapeDataString(_channel)}"))
        {
            Scheme = _baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        }.Uri;
        StateChanged?.Invoke(ConnectionState.Connecting);

        while (!cancellationToken.IsCancellationRequested)
        {
            int? closeCode = null;
            using (var socket = new ClientWebSocket())
            {
                socket.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
                socket.Options.CollectHttpResponseDetails = true;
                try
                {
                    await socket.ConnectAsync(uri, cancellationToken);
                    StateChanged?.Invoke(ConnectionState.Connected);
                    using var connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var send = SendLoopAsync(socket, connection.Token);
                    var receive = ReceiveLoopAsync(socket, connection.Token);
                    // Either loop ending ends this connection; the other is cancelled and awaited.
                    await Task.WhenAny(send, receive);
                    closeCode = (int?)socket.CloseStatus;
                    await connection.CancelAsync();
                    await Task.WhenAll(send, receive);
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException
                                               or IOException or System.Text.Json.JsonException
                                               or KeyNotFoundException or InvalidOperationException)
                {
                    // A refused upgrade counts as the close code the stream would have sent.
                    closeCode ??= socket.HttpStatusCode switch
                    {
                        System.Net.HttpStatusCode.Unauthorized => CloseUnauthorized,
                        System.Net.HttpStatusCode.PaymentRequired => ClosePlanEnded,
                        _ => null,
                    };
                }
            }

            if (cancellationToken.IsCancellationRequested) break;
            switch (closeCode)
            {
                case CloseUnauthorized or CloseLimit:
                    // Retrying with the same key will not help.
                    StateChanged?.Invoke(ConnectionState.Rejected);
                    return;
                case ClosePlanEnded:
                    StateChanged?.Invoke(ConnectionState.PlanEnded);
                    return;
            }

            // Any other drop or failed connect: queued audio stays in the channel for the next try.
            StateChanged?.Invoke(ConnectionState.Reconnecting);
            try
            {
                await Task.Delay(ReconnectDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        StateChanged?.Invoke(ConnectionState.Stopped);
    }
}
