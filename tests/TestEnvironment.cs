using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Stubs;

namespace Tests;

/// <summary>
/// Runs before any test: the user's profile moves to a temporary folder, so settings, the log,
/// the lyrics cache and the bridge token never touch the real ones, and the stand-in server starts
/// on a free port with the island pointed at it.
/// </summary>
internal static class TestEnvironment
{
    public static StandIn Stub { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Init()
    {
        string home = Directory.CreateTempSubdirectory("island-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath gives "" for a folder that does not exist yet, so both are made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);

        Stub = StandIn.Start(FreePort());
        Environment.SetEnvironmentVariable("DYNAMICISLAND_LRCLIB_URL", Stub.BaseUrl);
        Environment.SetEnvironmentVariable("DYNAMICISLAND_RADIO_URL", Stub.BaseUrl);
        Environment.SetEnvironmentVariable("DYNAMICISLAND_TRANSLATE_URL", Stub.BaseUrl);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Tests that read or write Settings.Current, its file path, or the bridge's fixed port run one
/// at a time.
/// </summary>
[CollectionDefinition("Shared state", DisableParallelization = true)]
public sealed class SharedState;
