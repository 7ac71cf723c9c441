using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Valrato.Core.Net;

/// <summary>What the account holds, from <c>GET /v1/account</c>.</summary>
/// <param name="Name">The account's display name.</param>
/// <param name="Whatsapp">The support number, E.164.</param>
/// <param name="Metered">Whether the plan runs on time, so there is a balance to watch.</param>
/// <param name="Plan">The plan's model id.</param>
/// <param name="SecondsLeft">What is left, in whole seconds.</param>
/// <param name="ExpiresAt">The access cut-off, or null.</param>
/// <param name="AnswersLeft">Answers left, or null.</param>
public sealed record AccountInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("whatsapp")] string Whatsapp,
    [property: JsonPropertyName("metered")] bool Metered,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("secondsLeft")] long SecondsLeft,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("answersLeft")] int? AnswersLeft)
{
    /// <summary>True when the account runs on time and the bank is empty.</summary>
    public bool OutOfTime => Metered && SecondsLeft <= 0;

    /// <summary>A WhatsApp link that opens a chat with what the account says to send.</summary>
    public string RechargeUrl => RechargeLink(Whatsapp, Name);

    /// <summary>
    /// A WhatsApp link that opens a chat with <paramref name="whatsapp"/>, with <paramref name="account"/>
    /// already written into the message.
    /// </summary>
    public static string RechargeLink(string whatsapp, string account)
    {
        // A blank number falls back to the brand's number so the link always has a chat target.
        var number = string.IsNullOrWhiteSpace(whatsapp) ? Brand.WhatsApp : whatsapp;
        var text = string.IsNullOrWhiteSpace(account)
            ? "Hi, I'd like to recharge Valrato."
            : $"Hi, I'd like to recharge Valrato. Account: {account}";
        // The message is percent-encoded so spaces, colons and the account name stay inside the
        // text parameter.
        return $"https://wa.me/{number}?text={Uri.EscapeDataString(text)}";
    }

    /// <summary>The time left as <c>m:ss</c> under an hour and <c>Hh Mm</c> over it.</summary>
    public static string FormatLeft(long seconds)
    {
        // Zero and negative balances both show as "0:00".
        if (seconds <= 0) return "0:00";
        // 125 seconds gives "2:05", with seconds padded to two digits.
        if (seconds < 3600) return $"{seconds / 60}:{seconds % 60:00}";
        // 3725 seconds gives "1h 02m". Leftover seconds are dropped, not rounded.
        return $"{seconds / 3600}h {(seconds % 3600) / 60:00}m";
    }
}

/// <summary>
/// Reads the signed-in account's balance from the server.
/// </summary>
public static class AccountClient
{
    /// <summary>
    /// The account, or null when the request failed, so the caller keeps what it showed last.
    /// </summary>
    public static async Task<AccountInfo?> GetAsync(
        HttpClient http, Uri baseUri, string token, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "v1/account"));
            request.Headers.Authorization = new("Bearer", token);
            using var response = await http.SendAsync(request, cancellationToken);
            // Any non-success status, 401 included, yields null just like a network failure.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<AccountInfo>(cancellationToken);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or NotSupportedException)
        {
            // Timeouts and the caller's own cancellation both end here as null rather than
            // throwing. Any other exception reaches the caller.
            return null;
        }
    }
}
