using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Valrato.Core;
using Valrato.Core.Audio;
using Valrato.Core.Localization;

namespace Valrato.Platform;

/// <summary>An audio endpoint as Settings lists it.</summary>
public sealed record AudioDevice(string Id, string Name);

/// <summary>
/// Captures both sides of the call through WASAPI: the output device as loopback for the caller,
/// the microphone for the user, each converted to the 100 ms linear16 chunks the transcription
/// stream takes.
/// </summary>
public sealed class AudioCaptureEngine : IDisposable
{
    private readonly List<WasapiCapture> _captures = [];

    /// <summary>One 100 ms chunk of 16 kHz mono linear16, raised on a capture thread.</summary>
    public event Action<Speaker, byte[]>? ChunkReady;

    /// <summary>A localized message: a device failed to start or stopped with an error.</summary>
    public event Action<string>? Fault;

    public IReadOnlyList<AudioDevice> ListOutputs() => List(DataFlow.Render);
    public IReadOnlyList<AudioDevice> ListInputs() => List(DataFlow.Capture);

    private static List<AudioDevice> List(DataFlow flow)
    {
        using var devices = new MMDeviceEnumerator();
        return devices.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(d => new AudioDevice(d.ID, d.FriendlyName))
            .ToList();
    }

    /// <summary>Starts both captures; a null id takes the Windows default device.</summary>
    public void Start(string? outputId, string? inputId)
    {
        Stop();
        Open(Speaker.Caller, DataFlow.Render, outputId, "AudioOutputFailed");
        Open(Speaker.Me, DataFlow.Capture, inputId, "AudioMicFailed");
    }

    private void Open(Speaker speaker, DataFlow flow, string? id, string failure)
    {
        WasapiCapture? capture = null;
        try
        {
            using var devices = new MMDeviceEnumerator();
            var device = id is null ? devices.GetDefaultAudioEndpoint(flow, Role.Multimedia) : devices.GetDevice(id);
            capture = flow == DataFlow.Render ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
            var format = capture.WaveFormat;
            var converter = new Mono16kConverter(format.SampleRate, format.Channels);
            capture.DataAvailable += (_, e) =>
                converter.Process(Samples(format, e.Buffer, e.BytesRecorded), chunk => ChunkReady?.Invoke(speaker, chunk));
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) Fault?.Invoke(Strings.Get(failure));
            };
            capture.StartRecording();
            _captures.Add(capture);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            capture?.Dispose();
            Fault?.Invoke(Strings.Get(failure));
        }
    }

    /// <summary>The packet as interleaved floats: shared-mode WASAPI gives 32-bit float, some devices 16-bit.</summary>
    private static ReadOnlySpan<float> Samples(WaveFormat format, byte[] buffer, int count)
    {
        if (format.BitsPerSample == 32) return MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, count));
        var pcm = MemoryMarshal.Cast<byte, short>(buffer.AsSpan(0, count));
        var samples = new float[pcm.Length];
        for (var i = 0; i < pcm.Length; i++) samples[i] = pcm[i] / 32768f;
        return samples;
    }

    public void Stop()
    {
        foreach (var capture in _captures)
        {
            capture.StopRecording();
            capture.Dispose();
        }
        _captures.Clear();
    }

    public void Dispose() => Stop();
}
