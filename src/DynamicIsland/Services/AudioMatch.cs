using System;
using System.Linq;

namespace DynamicIsland.Services;

/// <summary>
/// Связка AUMID (источник аудиосессии в микшере) и процесса (источник принятого
/// медиа). AUMID у десктопа — «C:\…\chrome.exe», у UWP —
/// «AppX{hash}!App» или «Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic».
/// Результат — оценка совпадения от 0 до 100.
/// </summary>
public static class AudioMatch
{
    /// <summary>packageFamily — семейство пакета UWP (PFN) для совпадения на 100.</summary>
    public static int Score(string? aumid, string? processName, string? packageFamily)
    {
        // Returns 0 unless both the AUMID and the process name are non-blank.
        if (string.IsNullOrWhiteSpace(aumid) || string.IsNullOrWhiteSpace(processName)) return 0;
        var a = aumid.ToLowerInvariant();
        var proc = processName.ToLowerInvariant();
        if (proc.EndsWith(".exe")) proc = proc[..^4];
        var bang = a.IndexOf('!');
        // Needs a non-empty part before '!', and that part must equal the package family, ignoring
        // case.
        if (packageFamily is { Length: > 0 } pf && bang > 0 && a[..bang] == pf.ToLowerInvariant()) return 100; // AUMID == PFN
        // For example, "c:\apps\chrome.exe" becomes "c:\apps\chrome". It then ends with "\chrome"
        // and scores 90 for process "chrome.exe".
        var path = a.Replace(".exe", "");
        if (path == proc || path.EndsWith("\\" + proc) || path.EndsWith("/" + proc)) return 90;
        // An all-hex AUMID of at least 12 characters gives only a weak 40, and only for these
        // browsers.
        if (path.Length >= 12 && path.All(Uri.IsHexDigit) && proc is "firefox" or "librewolf" or "waterfox" or "zen" or "floorp") return 40;
        if (a.Contains("yandex") && a.Contains("music") && (proc.Contains("яндекс") || proc.Replace(" ", "").Contains("yandexmusic"))) return 80;
        // значимые куски AUMID: от 4 символов, не общие слова и не хекс-куски
        if (path.Split(new[] { '.', '_', '!', ' ', '-', '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
               .Where(t => t.Length >= 4 && t is not ("microsoft" or "app" or "desktop" or "music" or "player" or "media")
                           && !t.All(Uri.IsHexDigit))
               .Any(t => proc.Contains(t) || t.Contains(proc)))
            return 60;
        return 0;
    }
}
