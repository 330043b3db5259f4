using DynamicIsland.Services;

namespace Tests.DynamicIsland;

[Collection("Shared state")]
public sealed class LocTests
{
    [Fact]
    public void RussianAsIsOtherwiseEnglishFromTheTable()
    {
        string before = Settings.Current.Language;
        try
        {
            Settings.Current.Language = "ru";
            Assert.Equal("Очистить все", Loc.T("Очистить все"));
            Assert.Equal("5 мин", Loc.F("{0} мин", 5));

            Settings.Current.Language = "en";
            Assert.Equal("Clear all", Loc.T("Очистить все"));
            Assert.Equal("5 min", Loc.F("{0} мин", 5));
            Assert.Equal("TRANSLATION RU → EN", Loc.F("ПЕРЕВОД {0} → {1}", "RU", "EN"));
            // Not in the table: the source text rather than nothing.
            Assert.Equal("Нет такой строки", Loc.T("Нет такой строки"));

            // A regional code counts by its language.
            Settings.Current.Language = "ru-RU";
            Assert.Equal("Свернуть", Loc.T("Свернуть"));
        }
        finally { Settings.Current.Language = before; }
    }
}

public sealed class HelperTests
{
    [Fact]
    public void HiddenSecretNeverReachesTheLog()
    {
        const string secret = "AIzaSy-test-secret-0042";
        Log.Hide(secret);
        Log.Write($"gemini: calling with key {secret} now");
        Log.Error("gemini: failed", new InvalidOperationException("bad key " + secret));

        string log = File.ReadAllText(Log.FilePath);
        Assert.DoesNotContain(secret, log);
        Assert.Contains("gemini: calling with key ••• now", log);
        Assert.Contains("gemini: failed: InvalidOperationException: bad key •••", log);
    }

    [Theory]
    [InlineData("https://radio.example/stream", true)]
    [InlineData("http://example.com/a?b=c", true)]
    [InlineData("HTTPS://EXAMPLE.COM", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///C:/Windows/notepad.exe", false)]
    [InlineData(@"\\server\share\run.exe", false)]
    [InlineData("example.com/page", false)]
    [InlineData("/relative/path", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void OnlyWebAddressesAreWebUrls(string? url, bool web) => Assert.Equal(web, SafeShell.IsWebUrl(url));

    [Fact]
    public void CubicBezierFollowsItsCurve()
    {
        var ease = new CubicBezierEase(0.23, 1, 0.32, 1);
        Assert.Equal(0, ease.Ease(0));
        Assert.Equal(1, ease.Ease(1));

        // Points of the curve worked out from its parameter: Ease(x(s)) must give y(s).
        static double At(double s, double p1, double p2) => 3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;
        foreach (double s in new[] { 0.1, 0.3, 0.5, 0.8 })
            Assert.Equal(At(s, 1, 1), ease.Ease(At(s, 0.23, 0.32)), 6);

        // An ease-out runs ahead of linear time and never goes back.
        double previous = 0;
        for (double t = 0.05; t < 1; t += 0.05)
        {
            double y = ease.Ease(t);
            Assert.True(y > t && y >= previous);
            previous = y;
        }
        // The straight curve is time itself.
        Assert.Equal(0.37, new CubicBezierEase(0, 0, 1, 1).Ease(0.37), 6);
    }
}
