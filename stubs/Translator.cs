// Stand-in for the public translation endpoint (translate_a/single): the same request and answer
// shape, translating word by word from data/dictionary.json and detecting the source language by
// its script.
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

internal sealed class Translator(string file)
{
    /// <summary>"ru>en" → { Russian word → English word }, and so on.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _pairs =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))!;

    /// <summary>
    /// [[[translation, original, null, null, 10]], null, source]; words the dictionary lacks stay as
    /// they are.
    /// </summary>
    public Reply Translate(NameValueCollection query)
    {
        var text = query["q"] ?? "";
        var target = Records.Arg(query, "tl");
        var source = Records.Arg(query, "sl") is { Length: > 0 } sl && sl != "auto" ? sl : Detect(text);
        var words = _pairs.GetValueOrDefault($"{source}>{target}") ?? [];
        var translated = Regex.Replace(text, @"\p{L}+", m =>
            words.TryGetValue(m.Value.ToLowerInvariant(), out var word)
                ? char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(word[0]) + word[1..] : word
                : m.Value);
        return Reply.Json(new JsonArray(
            new JsonArray(new JsonArray(translated, text, null, null, 10)),
            null,
            source));
    }

    /// <summary>Cyrillic letters are Russian, Latin ones English.</summary>
    private static string Detect(string text) =>
        text.Any(c => c is >= '\u0400' and <= '\u04FF') ? "ru" : text.Any(char.IsAsciiLetter) ? "en" : "und";
}
