namespace Valrato.Core.Net;

/// <summary>
/// The seam between the app and whatever transcription backend sits behind it: 16 kHz mono
/// little-endian PCM one way, finalized and interim text the other.
/// </summary>
public interface ISttChannel : IAsyncDisposable
{
    /// <summary>
    /// Carries interim and final results alike. IsFinal and SpeechFinal tell them apart.
    /// </summary>
    event Action<SttResult> ResultReceived;
    event Action<ConnectionState> StateChanged;

    /// <summary>
    /// Audio sent through SendAudio must already be 3200-byte, 100 ms chunks of linear16.
    /// </summary>
    void Start();

    /// <summary>Forwards one 100 ms chunk of 16 kHz mono little-endian PCM.</summary>
    void SendAudio(byte[] pcm);
}
