/*
 * Runs the Backend assembly's entry point on a background thread, with arguments for its URL,
 * token, transcript script and account limits, then polls until it responds. It also makes test
 * audio, either 100 ms tone or silent chunks or a one-second utterance, and offers a polling wait
 * for conditions set on other threads.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Valrato.Tests;

/// <summary>Starts the stand-in backend of stubs/ in this process, on a free loopback port.</summary>
internal sealed class StandIn
{
    public const string Token = "test-token";

    private StandIn(Uri uri) => Uri = uri;

    public Uri Uri { get; }

    /// <summary>
    /// Binding port 0 lets the OS choose the port; the listener is closed on return, which leaves
    /// the port for the caller.
    /// </summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task<StandIn> StartAsync(string script = "", double seconds = 3600, int? answers = null, int? port = null)
    {
        var uri = new Uri($"http://127.0.0.1:{port ?? FreePort()}/");
        // The script goes to the backend as a file path, and an empty script is written as an
        // empty file.
        var scriptFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(scriptFile, script);
        // TrimEnd removes the slash the Uri adds, and numbers use the invariant culture so a
        // decimal comma is never passed.
        List<string> args = ["--urls", uri.ToString().TrimEnd('/'), "--token", Token, "--script", scriptFile,
            "--seconds", seconds.ToString(CultureInfo.InvariantCulture)];
        if (answers is { } count) args.AddRange(["--answers", count.ToString(CultureInfo.InvariantCulture)]);

        var entry = Assembly.Load("Backend").EntryPoint!;
        // A background thread does not keep the test process alive after the tests end.
        new Thread(() => entry.Invoke(null, [args.ToArray()])) { IsBackground = true }.Start();

        using var http = new HttpClient();
        // Polls every 100 ms; once tries reaches 100 the filter no longer matches, so the
        // HttpRequestException escapes after about 10 s.
        for (var tries = 0; ; tries++)
        {
            try
            {
                // Any HTTP response, even an error status, shows the backend is listening.
                await http.GetAsync(new Uri(uri, "v1/account"));
                return new StandIn(uri);
            }
            catch (HttpRequestException) when (tries < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>100 ms of 16 kHz mono linear16: a tone when voiced, else silence.</summary>
    public static byte[] Chunk(bool voiced)
    {
        var chunk = new byte[3200];
        for (var i = 0; voiced && i < 1600; i++)
        {
            // A 440 Hz sine at 16 kHz with amplitude 10000, stored little-endian: 1600 samples
            // fill the 3200 bytes.
            var sample = (short)(Math.Sin(i * 2 * Math.PI * 440 / 16000) * 10000);
            chunk[2 * i] = (byte)sample;
            chunk[2 * i + 1] = (byte)(sample >> 8);
        }
        return chunk;
    }

    /// <summary>Half a second of voice, then half a second of quiet: one utterance.</summary>
    public static IEnumerable<byte[]> Utterance() =>
        Enumerable.Range(0, 10).Select(i => Chunk(voiced: i < 5));

    /// <summary>Waits for a condition that other threads bring about.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // This uses the wall clock, since the condition depends on real threads and not on a fake
        // clock.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            await Task.Delay(20);
        }
    }
}
