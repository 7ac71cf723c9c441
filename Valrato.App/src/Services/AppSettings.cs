using System.IO;
using System.Text.Json;
using Valrato.Core;

namespace Valrato.App.Services;

/// <summary>
/// User settings, stored as one JSON file under the local application data folder.
/// </summary>
public sealed class AppSettings
{
    private const int CurrentVersion = 2;       // new default answer length

    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.Name);
    private static readonly string FilePath = Path.Combine(Root, "settings.json");

    public static string DataDirectory => Root;
    public static string LogDirectory => Path.Combine(Root, "logs");

    public string BackendUrl { get; set; } = "https://api.callmate-backend.example/";
    public string ProtectedToken { get; set; } = "";
    public string UiLanguage { get; set; } = "en";
    public string Theme { get; set; } = "Dark";
    public double Opacity { get; set; } = 0.96;
    public string Tone { get; set; } = "professional";
    public string Language { get; set; } = "auto";
    public string AnswerLength { get; set; } = "detailed";
    public string AnswerFormat { get; set; } = "bullets";
    public string BusinessProfile { get; set; } = "";
    public bool SpeakerEchoSuppression { get; set; } = true;
    public string? OutputDeviceId { get; set; }
    public string? InputDeviceId { get; set; }

    public bool ConsentAccepted { get; set; }
    public double? AnswerHeight { get; set; }
    public int? SettingsVersion { get; set; }

    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            // A missing, unreadable or malformed file, or a literal null, yields defaults. Other
            // exceptions propagate.
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            settings = new AppSettings();
        }
        // Upgraded values are written back only to an existing file, so a first run creates no
        // file. A failed write is ignored and the upgraded values still apply for this run.
        if (settings.Upgrade() && File.Exists(FilePath))
        {
            try { settings.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return settings;
    }

    /// Brings older stored values up to the current defaults. New fields need no step —
    /// System.Text.Json leaves them at their property initializers. Returns true when a
    /// value changed.
    internal bool Upgrade()
    {
        // A null version, meaning an unversioned file or fresh defaults, also upgrades.
        if (SettingsVersion is >= CurrentVersion) return false;
        if (AnswerLength == "balanced") AnswerLength = "detailed";     // new default replaces the old one
        SettingsVersion = CurrentVersion;
        return true;
    }

    public void Save()
    {
        Directory.CreateDirectory(Root);
        // Replaces the whole file with the current values.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// The backend receives the bearer token, so it must be HTTPS; plain HTTP is allowed
    /// only for a loopback address.
    public static bool IsAllowedBackend(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps ||
            (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// Removes the local data folder with everything stored in it.
    public static void DeleteAll()
    {
        // This also removes the logs folder, which lives under Root. A missing folder is a no-op.
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}
