/*
 * Checks string lookup fallbacks and language switching, the mapping of error codes to text,
 * account time formatting and the recharge link, the backend address rule, and the one-time
 * settings upgrade.
 */
using Valrato.App.Services;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Core.Net;

namespace Valrato.Tests;

public class LocalizationAndSettingsTests
{
    [Fact]
    public void Strings_fall_back_to_English_then_to_the_key()
    {
        // An unknown language falls back to English, and a key missing everywhere comes back as
        // itself.
        Assert.Equal("Start", Strings.Get("xx", "Start"));
        Assert.Equal("शुरू करें", Strings.Get("hi", "Start"));
        Assert.Equal("No.Such.Key", Strings.Get("hi", "No.Such.Key"));
        Assert.Equal(Strings.Get("Error.default"), ErrorText.For("no_such_code"));
        Assert.Equal(Strings.Get("Error.offline"), ErrorText.For("offline"));
    }

    [Fact]
    public void SetLanguage_raises_Changed_once_per_switch()
    {
        var changes = 0;
        void Count() => changes++;
        Strings.Changed += Count;
        // The language is shared state, so the finally block restores English and unhooks the
        // handler for later tests.
        try
        {
            Strings.SetLanguage("hinglish");
            Strings.SetLanguage("hinglish");
            Assert.Equal(1, changes);
        }
        finally
        {
            Strings.SetLanguage("en");
            Strings.Changed -= Count;
        }
    }

    [Fact]
    public void Account_time_and_recharge_link()
    {
        // A negative value clamps to 0:00, 125 s is 2:05, and 3725 s is 1 h 2 min 5 s, shown as 1h
        // 02m.
        Assert.Equal(["0:00", "2:05", "1h 02m"], new long[] { -5, 125, 3725 }.Select(AccountInfo.FormatLeft));
        Assert.Equal("https://wa.me/910000000000?text=Hi%2C%20I%27d%20like%20to%20recharge%20Valrato.",
            AccountInfo.RechargeLink("", ""));
        // The account name is percent-encoded in the message, so & becomes %26.
        Assert.EndsWith("Account%3A%20Acme%20%26%20Co", AccountInfo.RechargeLink("911234", "Acme & Co"));
    }

    [Fact]
    public void Backend_must_be_https_or_loopback()
    {
        Assert.True(AppSettings.IsAllowedBackend("https://api.example.com/"));
        Assert.True(AppSettings.IsAllowedBackend("http://127.0.0.1:5080/"));
        Assert.True(AppSettings.IsAllowedBackend("http://localhost:5080/"));
        // Plain http is accepted only for loopback hosts, and an address with no scheme is
        // refused.
        Assert.False(AppSettings.IsAllowedBackend("http://api.example.com/"));
        Assert.False(AppSettings.IsAllowedBackend("api.example.com"));
    }

    [Fact]
    public void Upgrade_moves_the_old_default_length_once()
    {
        var settings = new AppSettings { AnswerLength = "balanced" };
        // Upgrade returns true only when it changes something; run again, it leaves a later choice
        // of balanced alone.
        Assert.True(settings.Upgrade());
        Assert.Equal("detailed", settings.AnswerLength);
        settings.AnswerLength = "balanced";
        Assert.False(settings.Upgrade());
        Assert.Equal("balanced", settings.AnswerLength);
    }
}
