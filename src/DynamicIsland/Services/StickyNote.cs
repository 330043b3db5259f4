using System;
using System.Collections.Generic;
using System.Linq;

namespace DynamicIsland.Services;

/// <summary>
/// The logic of the island's note tab, kept free of WPF: a note is committed once when the
/// island closes rather than on every keystroke, an empty one disappears rather than
/// accumulating, and a note's heading follows its first line of text.
/// Nothing in it knows where the island is.
/// </summary>
public static class StickyNote
{
    /// <summary>Which one the tab opens on: the one pinned the last time one was picked,
    /// falling back to the newest. A pin that no longer matches anything falls back rather
    /// than leaving the tab empty.</summary>
    public static Note? Current(IReadOnlyList<Note> notes, DateTime? picked) =>
        picked is { } at ? notes.FirstOrDefault(n => n.Created == at) ?? notes.FirstOrDefault()
                           : notes.FirstOrDefault();

    /// <summary>
    /// Commits what is on screen when the island closes, and says which note the next
    /// open should show: a new note goes to the front of the list, an emptied one is removed.
    /// <paramref name="current"/> is what was on screen, which is not always
    /// <paramref name="notes"/>' first.
    /// </summary>
    public static Note? Commit(List<Note> notes, Note? current, string text, DateTime now)
    {
        var blank = string.IsNullOrWhiteSpace(text);
        // A note missing from the list, for example removed while the island was open, is saved as
        // a new note rather than dropped.
        if (current is null || !notes.Contains(current))
        {
            if (blank) return null;
            var note = new Note { Text = text, Created = now };
            // The newest note goes first, which is the note Current falls back to.
            notes.Insert(0, note);
            return note;
        }
        // Clearing a note's text deletes that note.
        if (blank) { notes.Remove(current); return null; }
        current.Text = text;
        return current;
    }

    /// <summary>The note's heading: its first non-blank line, cut to <paramref name="max"/>
    /// characters with an ellipsis. Blank lines are skipped: a note written straight down from
    /// its top would otherwise have no name at all. Empty if there's nothing to show.</summary>
    public static string Title(string text, int max = 60)
    {
        // Trimming each line also removes the \r from Windows line endings.
        var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        // The cut keeps the result at or under max characters, so max must be at least 1 whenever
        // a line is longer. For example, with max = 60 an 80-character line becomes 59 characters
        // plus "…".
        return line.Length <= max ? line : line[..(max - 1)].TrimEnd() + "…";
    }
}
