using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Windows.Networking.Connectivity;

namespace DynamicIsland.Services;

/// <summary>
/// Центр системных тогглов палитры: Wi-Fi, Bluetooth, самолётный режим — через
/// WinRT Radios (одно разрешение на приложение); VPN — список и подключение стандартных
/// Windows-VPN через rasdial; питание — штатные вызовы Windows и shutdown.exe.
/// </summary>
public static class ControlCenter
{
    private static bool _accessAsked;
    private static readonly string[] VpnApps = { "Happ", "Hiddify", "v2rayN", "AmneziaVPN",
        "Amnezia", "Outline", "WireGuard", "NekoRay", "Nekobox", "Throne", "Clash Verge",
        "Karing", "Streisand", "Proton VPN", "Windscribe", "Mullvad VPN", "Cloudflare WARP" };
    private static (string Name, string Path)? _vpnApp;
    private static DateTime _vpnAppAt;

    private static async Task<IReadOnlyList<Radio>> RadiosAsync()
    {
        // Access is requested once per run, even if the request throws. Later calls only list
        // radios.
        if (!_accessAsked) { _accessAsked = true; try { await Radio.RequestAccessAsync(); } catch { } }
        // On failure the list is empty. IsOnAsync then gives null and SetAsync gives false.
        try { return await Radio.GetRadiosAsync(); } catch { return Array.Empty<Radio>(); }
    }

    /// <summary>true/false по радио этого типа; null — радио нет / нет доступа.</summary>
    public static async Task<bool?> IsOnAsync(RadioKind kind)
    {
        var all = (await RadiosAsync()).Where(r => r.Kind == kind).ToList();
        // A single radio of this kind that is on counts as on.
        return all.Count == 0 ? null : all.Any(r => r.State == RadioState.On);
    }

    /// <summary>true — хотя бы одно радио этого типа переключено (доступ разрешён).</summary>
    public static async Task<bool> SetAsync(RadioKind kind, bool on)
    {
        var ok = false;
        foreach (var r in (await RadiosAsync()).Where(r => r.Kind == kind))
        {
            // One allowed switch is enough for true. A radio that throws is logged, and the rest
            // are still tried.
            try { ok |= (await r.SetStateAsync(on ? RadioState.On : RadioState.Off)) == RadioAccessStatus.Allowed; }
            catch (Exception ex) { Log.Write($"radio {kind}: {ex.Message}"); }
        }
        return ok;
    }

    /// <summary>Самолётный — все радио Wi-Fi, Bluetooth и мобильной сети выключены; null — таких радио нет.</summary>
    public static async Task<bool?> AirplaneAsync()
    {
        var all = (await RadiosAsync()).Where(r => r.Kind is RadioKind.WiFi or RadioKind.Bluetooth
            or RadioKind.MobileBroadband).ToList();
        return all.Count == 0 ? null : all.All(r => r.State != RadioState.On);
    }

    public static async Task SetAirplaneAsync(bool on)
    {
        // Airplane on means switching all three kinds off. Per-kind results are ignored.
        foreach (var kind in new[] { RadioKind.WiFi, RadioKind.Bluetooth, RadioKind.MobileBroadband })
            await SetAsync(kind, !on);
    }

    /// <summary>Имя сети только для подписи тогла: SSID для Wi-Fi или
    /// имя профиля проводной/VPN-сети. null — нет интернета.</summary>
    public static string? NetworkName()
    {
        try
        {
            var p = NetworkInformation.GetInternetConnectionProfile();
            if (p == null || p.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.None) return null;
            // If the SSID is unavailable, the profile name is used instead.
            return p.IsWlanConnectionProfile
                ? p.WlanConnectionProfileDetails?.GetConnectedSsid() ?? p.ProfileName
                : p.ProfileName;
        }
        catch { return null; }
    }

    /// <summary>Имена VPN-профилей Windows из двух rasphone.pbk (пользовательского и общего).</summary>
    public static List<string> VpnProfiles()
    {
        var list = new List<string>();
        foreach (var path in new[]
        {
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"),
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"),
        })
        {
            try
            {
                if (!File.Exists(path)) continue;
                // Each "[name]" header on its own line is a profile. A name found in both files is
                // kept once, in user-file order first.
                foreach (Match m in Regex.Matches(File.ReadAllText(path), @"^\[(.+)\]\s*$", RegexOptions.Multiline))
                    if (!list.Contains(m.Groups[1].Value)) list.Add(m.Groups[1].Value);
            }
            catch { }
        }
        return list;
    }

    /// <summary>rasdial пишет в OEM-кодировке консоли.</summary>
    private static string Rasdial(string args)
    {
        try
        {
            // The OEM code page lets non-ASCII profile names decode so they can match in
            // ConnectedVpn. .NET knows no OEM code page until the code-pages provider is
            // registered, and GetEncoding would throw.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var psi = new ProcessStartInfo("rasdial.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
            };
            using var p = Process.Start(psi)!;
            // Output is read before waiting, so a full pipe cannot block rasdial.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(20000);
            return output;
        }
        catch { return ""; }
    }

    /// <summary>Имя подключённого VPN-профиля: первый профиль, чьё имя есть в выводе rasdial.</summary>
    public static string? ConnectedVpn()
    {
        var profiles = VpnProfiles();
        if (profiles.Count == 0) return null;
        // rasdial without arguments lists the active connections, one name per line. The first
        // profile in file order that stands as a whole line in that output wins.
        var lines = Rasdial("").Split('\n').Select(l => l.Trim()).ToList();
        return profiles.FirstOrDefault(n => lines.Contains(n, StringComparer.OrdinalIgnoreCase));
    }

    public static Task<bool> ConnectVpnAsync(string name) => Task.Run(() =>
    {
        // Quotes are stripped so the name stays one quoted argument.
        Rasdial($"\"{name?.Replace("\"", "")}\"");
        // Success is judged by listing the connections again and finding the name as a whole line,
        // not by rasdial's output; another profile may be connected as well.
        return Rasdial("").Split('\n').Any(l => l.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
    });

    public static Task DisconnectVpnAsync(string name) => Task.Run(() => Rasdial($"\"{name?.Replace("\"", "")}\" /disconnect"));

    /// <summary>Первый ярлык менеджера VPN из известного каталога, найденный в меню Пуск или
    /// на рабочем столе; результат держится минуту.</summary>
    public static (string Name, string Path)? VpnApp()
    {
        // The result is cached for a minute, including null. The time is set before searching, so
        // a failed search is cached too.
        if (DateTime.UtcNow - _vpnAppAt < TimeSpan.FromMinutes(1)) return _vpnApp;
        _vpnAppAt = DateTime.UtcNow; _vpnApp = null;
        try
        {
            var links = new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.DesktopDirectory }
                .Select(Environment.GetFolderPath).Where(Directory.Exists)
                // The options skip a subfolder the user may not read instead of throwing from ToList.
                .SelectMany(r => { try { return Directory.EnumerateFiles(r, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }); } catch { return Array.Empty<string>(); } })
                .ToList();
            // Catalog order sets priority, and the match is by prefix. "AmneziaVPN" precedes
            // "Amnezia", so such a link reports the longer name.
            foreach (var app in VpnApps)
            {
                var hit = links.FirstOrDefault(l =>
                    Path.GetFileNameWithoutExtension(l).StartsWith(app, StringComparison.OrdinalIgnoreCase)
                    && !Path.GetFileNameWithoutExtension(l).Contains("uninstall", StringComparison.OrdinalIgnoreCase));
                if (hit != null) { _vpnApp = (app, hit); break; }
            }
        }
        catch (Exception ex) { Log.Write("vpn: find app: " + ex.GetType().Name + ": " + ex.Message); }
        return _vpnApp;
    }

    /// <summary>
    /// Shell execute lets .lnk files and ms-settings URIs open.
    /// </summary>
    public static void OpenVpnApp(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    public static void OpenVpnSettings() => Process.Start(new ProcessStartInfo("ms-settings:network-vpn") { UseShellExecute = true });

    /// <summary>Сон, перезагрузка, выключение. Сон — штатный вызов Windows; перезагрузка и
    /// выключение — через shutdown.exe.</summary>
    public static void Sleep() => System.Windows.Forms.Application.SetSuspendState(
        System.Windows.Forms.PowerState.Suspend, false, false);

    /// <summary>
    /// /t 0 means no delay and no countdown.
    /// </summary>
    public static void Restart() => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0")
        { UseShellExecute = false, CreateNoWindow = true });

    public static void ShutDown() => Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0")
        { UseShellExecute = false, CreateNoWindow = true });

    /// <summary>Заряд и питание батареи; null — батареи нет (ПК/сервер) или статус неизвестен.</summary>
    public static (int Percent, bool Charging)? Battery()
    {
        var ps = System.Windows.Forms.SystemInformation.PowerStatus;
        if (ps.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
            || ps.BatteryLifePercent is > 1f) // 255 = неизвестно
            return null;
        // For example, a BatteryLifePercent of 0.87 gives 87.
        return ((int)Math.Round(ps.BatteryLifePercent * 100), ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online);
    }
}
