/*
 * Keeps one process-wide current UI language and looks up text by key, falling back to English and
 * then to the key itself. SetLanguage switches the language and raises Changed so listeners can
 * refresh.
 */
namespace Valrato.Core.Localization;

/// <summary>English-fallback string lookup with runtime language switching.</summary>
public static class Strings
{
    public static readonly UiLanguage English = new("en", "English");
    public static readonly UiLanguage Hinglish = new("hinglish", "Hinglish");
    public static readonly UiLanguage Hindi = new("hi", "हिन्दी");

    public static IReadOnlyList<UiLanguage> Languages { get; } = [English, Hinglish, Hindi];

    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new()
    {
        [English.Code] = Text.English,
        [Hinglish.Code] = Text.Hinglish,
        [Hindi.Code] = Text.Hindi,
    };

    /// <summary>
    /// Volatile so that reads on other threads see the newest language without a lock.
    /// </summary>
    private static volatile UiLanguage _current = English;
    public static UiLanguage Current => _current;
    public static event Action? Changed;

    public static IEnumerable<string> Keys => Text.English.Keys;

    public static bool Has(string key) => Text.English.ContainsKey(key);

    /// <summary>
    /// Unknown codes resolve to English, so SetLanguage("xx") while English is current raises no
    /// event.
    /// </summary>
    public static UiLanguage Find(string code) => Languages.FirstOrDefault(l => l.Code == code) ?? English;

    public static void SetLanguage(string code)
    {
        var next = Find(code);
        if (next == _current) return;
        _current = next;
        Changed?.Invoke();
    }

    public static string Get(string key) => Get(_current.Code, key);

    /// <summary>
    /// For example, a key absent from the Hindi table returns its English text, and a key absent
    /// everywhere returns the key itself.
    /// </summary>
    public static string Get(string languageCode, string key) =>
        Tables.TryGetValue(languageCode, out var table) && table.TryGetValue(key, out var text)
            ? text
            : Text.English.TryGetValue(key, out var english)
                ? english
                : key;

    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>
    /// Unlike Get, this throws KeyNotFoundException for an unknown code.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Table(string code) => Tables[code];
}
