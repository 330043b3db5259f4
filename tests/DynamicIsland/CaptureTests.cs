using DynamicIsland.Services;

namespace Tests.DynamicIsland;

/// <summary>The translation against the stand-in endpoint that the test environment points at.</summary>
[Collection("Shared state")]
public sealed class CaptureTests
{
    [Fact]
    public async Task TranslatesAndNamesTheDetectedLanguage()
    {
        Assert.Equal(("Hello, world!", "ru", "en"), await CaptureService.TranslateDetailedAsync("Привет, мир!", "en"));
        Assert.Equal(("привет снимок", "en", "ru"), await CaptureService.TranslateDetailedAsync("hello screenshot", "ru"));
    }

    [Fact]
    public async Task FailsWhenTheEndpointDoesNotAnswer()
    {
        string? before = Environment.GetEnvironmentVariable("DYNAMICISLAND_TRANSLATE_URL");
        Environment.SetEnvironmentVariable("DYNAMICISLAND_TRANSLATE_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}");
        try
        {
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => CaptureService.TranslateDetailedAsync("Привет", "en"));
        }
        finally { Environment.SetEnvironmentVariable("DYNAMICISLAND_TRANSLATE_URL", before); }
    }
}
