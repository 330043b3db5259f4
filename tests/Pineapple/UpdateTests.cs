using System.Text.Json;
using Pineapple.Services;
using Pineapple.ViewModels;
using Stubs;

namespace Tests.Pineapple;

/// <summary>Against the stand-in update feed, started here with data of the test's choosing.</summary>
public sealed class UpdateTests
{
    private static string Feed(StandIn stub) => stub.BaseUrl + "/pineapple/update.json";

    /// <summary>A stand-in whose feed names <paramref name="version"/>.</summary>
    private static StandIn FeedOf(string version)
    {
        string data = Directory.CreateTempSubdirectory("feed-").FullName;
        foreach (string file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*.json"))
        {
            File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
        }
        Directory.CreateDirectory(Path.Combine(data, "pineapple"));
        File.WriteAllText(Path.Combine(data, "pineapple", "update.json"),
            JsonSerializer.Serialize(new { version, notes = "same", installer = "PineappleSetup.cmd" }));
        return StandIn.Start(TestEnvironment.FreePort(), data);
    }

    private static string Unreachable => $"http://127.0.0.1:{TestEnvironment.FreePort()}/pineapple/update.json";

    [Fact]
    public async Task NewerFeedGivesTheUpdateAndItsInstallerDownloads()
    {
        UpdateService service = new(Feed(TestEnvironment.Stub));

        UpdateInfo? update = await service.CheckForUpdateAsync();

        Assert.NotNull(update);
        Assert.Equal(new Version(1, 1, 0), update.Version);
        Assert.Equal("A newer build served by the stand-in feed.", update.Notes);

        List<double> progress = [];
        string path = await service.DownloadAsync(update, new SyncProgress(progress.Add));
        byte[] served = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "pineapple", "PineappleSetup.cmd"));
        Assert.Equal(served, File.ReadAllBytes(path));
        Assert.Equal("PineappleSetup.cmd", Path.GetFileName(path));
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task SameVersionGivesNull()
    {
        using StandIn stub = FeedOf(new UpdateService().CurrentVersion.ToString(3));
        Assert.Null(await new UpdateService(Feed(stub)).CheckForUpdateAsync());
    }

    [Fact]
    public async Task UnreachableFeedThrows() =>
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => new UpdateService(Unreachable).CheckForUpdateAsync());

    [Fact]
    public async Task AboutCheckEndsInEachStatus()
    {
        List<UpdateInfo> shown = [];
        AboutViewModel newer = new(new UpdateService(Feed(TestEnvironment.Stub)), shown.Add);
        await newer.CheckCommand.ExecuteAsync(null);
        Assert.Equal("Version 1.1.0 is available.", newer.CheckStatus);
        Assert.Single(shown);

        using StandIn same = FeedOf(new UpdateService().CurrentVersion.ToString(3));
        AboutViewModel latest = new(new UpdateService(Feed(same)), shown.Add);
        await latest.CheckCommand.ExecuteAsync(null);
        Assert.Equal("You're on the latest version.", latest.CheckStatus);

        AboutViewModel offline = new(new UpdateService(Unreachable), shown.Add);
        await offline.CheckCommand.ExecuteAsync(null);
        Assert.Equal("Couldn't check — try again later.", offline.CheckStatus);
        Assert.Single(shown);
    }

    /// <summary>Progress&lt;T&gt; posts later; this one reports at once.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
