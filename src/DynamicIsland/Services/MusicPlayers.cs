/*
 * Keeps a fixed table of music sites plus one local-files entry, and turns a query into a site's
 * search address or its home page. The VK and Yandex CSS constants are embedded as string literals
 * into a script that is built once, when FitScript is initialized. Local audio is found by a
 * recursive scan that filters by extension and query words. The folder list is derived from that
 * same scan run with an empty query.
 */
using System.IO;
using System.Text.Json;

namespace DynamicIsland.Services;

/// <summary>Music sites and discovery of local audio files.</summary>
public static class MusicPlayers
{
    /// <summary>
    /// Search holds a {0} slot for the escaped query. An entry given only Id and Name gets empty
    /// strings for all three addresses.
    /// </summary>
    public sealed record Player(string Id, string Name, string Home = "", string Search = "", string Playlists = "")
    {
        /// <summary>
        /// In All, only the "files" entry has no Home, so this is false just for the local-files
        /// choice.
        /// </summary>
        public bool IsSite => Home.Length > 0;

        public override string ToString() => Loc.T(Name);
    }

    /// <summary>
    /// Order matters: All[0] is what ById falls back to.
    /// </summary>
    public static readonly Player[] All =
    {
        new("yandex", "Яндекс Музыка", "https://music.yandex.ru/", "https://music.yandex.ru/search?text={0}", "https://music.yandex.ru/collection"),
        new("vk", "VK Музыка", "https://vk.com/audio", "https://vk.com/audio?q={0}&section=search", "https://vk.com/audio?section=playlists"),
        new("spotify", "Spotify", "https://open.spotify.com/", "https://open.spotify.com/search/{0}", "https://open.spotify.com/collection/playlists"),
        new("soundcloud", "SoundCloud", "https://soundcloud.com/", "https://soundcloud.com/search?q={0}", "https://soundcloud.com/you/sets"),
        new("ytmusic", "YouTube Music", "https://music.youtube.com/", "https://music.youtube.com/search?q={0}", "https://music.youtube.com/library/playlists"),
        new("apple", "Apple Music", "https://music.apple.com/", "https://music.apple.com/search?term={0}", "https://music.apple.com/library/all-playlists"),
        new("files", "Свои файлы"),
    };

    /// <summary>
    /// An id that matches no entry, null included, yields the first entry ("yandex"), so the result
    /// is never null.
    /// </summary>
    public static Player ById(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>first-party sites of these services: login cookies live on them</summary>
    public static readonly string[] Hosts = { "music.yandex.ru", "music.yandex.com", "passport.yandex.ru", "passport.yandex.com", "sso.passport.yandex.ru", "id.yandex.ru", "oauth.yandex.ru", "yandex.ru", "ya.ru", "vk.com", "vk.ru", "vk.company", "id.vk.com", "id.vk.ru", "login.vk.com", "oauth.vk.com", "youtube.com", "spotify.com", "soundcloud.com", "music.apple.com", "accounts.google.com", "appleid.apple.com", "idmsa.apple.com", "www.facebook.com" };

    /// <summary>
    /// This hides the left sidebar unless it holds the login button, so signing in stays reachable.
    /// It also stretches the layout containers to the available width with 8px side padding.
    /// </summary>
    const string VkCss = "html, body { min-width: 0 !important; overflow-x: hidden !important; }\n#layout_sidebar:not(:has([data-testid=\"left_menu_login_button\"])) { display: none !important; }\n#layout_wrapper_root, #page_layout { width: auto !important; max-width: 100% !important; min-width: 0 !important; margin: 0 !important; }\n#page_layout > div { width: 100% !important; max-width: 100% !important; min-width: 0 !important; padding-left: 8px !important; padding-right: 8px !important; box-sizing: border-box !important; }\n#page_body, #spa_layout_content { width: auto !important; max-width: none !important; min-width: 0 !important; margin-left: 0 !important; flex: 1 1 auto !important; }\n#page_header_wrap, #page_header { width: 100% !important; max-width: 100% !important; min-width: 0 !important; box-sizing: border-box !important; }";
    /// <summary>
    /// This drops the page's minimum width and hides the top advert banner section.
    /// </summary>
    const string YandexCss = "html, body { min-width: 0 !important; overflow-x: hidden !important; }\nsection[class*=\"TopAdvertBanner_root\"] { display: none !important; }";

    /// <summary>CSS of the narrow view: adopted by the main frame in an already open page.</summary>
    static string MakeFitScript() => @"(() => {
  if (window !== window.top || window.__ppFit) return;
  const h = location.hostname;
  const css = /(^|\.)vk\.(com|ru)$/.test(h) ? __VK__ : /^music\.yandex\./.test(h) ? __YA__ : '';
  if (!css) return;
  const sheet = new CSSStyleSheet();
  try { sheet.replaceSync(css); } catch (e) { return; }
  window.__ppFit = sheet;
  // the pages may set their own list of sheets later: put this one back
  const keep = () => { try { if (!document.adoptedStyleSheets.includes(sheet)) document.adoptedStyleSheets = [...document.adoptedStyleSheets, sheet]; } catch (e) { } };
  keep();
  document.addEventListener('DOMContentLoaded', keep);
  setInterval(keep, 2000);
})();"
        .Replace("__VK__", JsString(VkCss))
        .Replace("__YA__", JsString(YandexCss));

    /// <summary>
    /// JsonEncodedText escapes quotes and newlines, so the inner double quotes of the CSS cannot
    /// end the literal. Wrapping the result in quotes gives a valid JavaScript string.
    /// </summary>
    static string JsString(string s) => "\"" + JsonEncodedText.Encode(s) + "\"";

    /// <summary>script that fits the VK and Yandex Music pages into a narrow view</summary>
    public static readonly string FitScript = MakeFitScript();

    /// <summary>folders in a folder with music, including nested ones</summary>
    public static List<string> FindFolders(string folder) =>
        FindFiles(folder, "", 5000)
            .Select(f => Path.GetDirectoryName(f))
            .Distinct()
            .Where(d => d != folder.TrimEnd('\\', '/'))
            .ToList()!;

    /// <summary>address of the site's search for a query, or its home page without one</summary>
    public static string AddressFor(Player site, string query)
    {
        if (!string.IsNullOrWhiteSpace(query))
            return string.Format(site.Search, Uri.EscapeDataString(query.Trim()));
        return site.Home;
    }

    /// <summary>audio files under a folder whose path holds every word of the query, case-insensitive, alphabetical</summary>
    public static List<string> FindFiles(string folder, string query, int max = 200)
    {
        // A missing folder gives an empty list rather than an exception.
        if (!Directory.Exists(folder)) return new();
        // An empty query gives no words, and All over no words is true, so every audio file
        // matches. FindFolders relies on this.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // IgnoreInaccessible skips unreadable subfolders instead of failing the whole scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // Words are matched against the path relative to folder, so words in the folder's own path
        // match nothing by themselves. Take runs before OrderBy, so the first max matches in
        // enumeration order are kept and then sorted.
        return Directory.EnumerateFiles(folder, "*", options)
            .Where(f => Types.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Where(f => words.All(w => Path.GetRelativePath(folder, f).Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .Take(max)
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Extensions are compared after lowering case, so ".MP3" matches. Files with no extension
    /// never match.
    /// </summary>
    static readonly string[] Types = { ".mp3", ".m4a", ".aac", ".flac", ".wav", ".wma", ".ogg", ".opus" };
}
