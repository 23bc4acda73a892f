/*
 * Data shapes for query text history: a stored revision of a tab's text, a grid row that groups
 * the revisions of one tab, and the criteria used to filter history. The display properties derive
 * their text from stored fields, with fallbacks for null or blank values.
 */
using System;

namespace MSSQLTool;

/// <summary>
/// One captured revision of a query's text, with the tab, file, connection and capture source it
/// came from.
/// </summary>
public sealed class QueryTextHistoryEntry
{
    public long Id { get; set; }
    public string GroupKey { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string QueryText { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 1 for a newly built entry.
    /// </summary>
    public int CaptureCount { get; set; } = 1;
    public DateTime CapturedAt { get; set; }
    public DateTime LastSeenAt { get; set; }

    public string Preview
    {
        get
        {
            // Preview shows the first non-blank line, trimmed. A line longer than 110 characters
            // is cut to 107 plus "...", so a 150-character line becomes 110 characters.
            var lines = (QueryText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length > 0)
                {
                    return line.Length > 110 ? line.Substring(0, 107) + "..." : line;
                }
            }
            return string.Empty;
        }
    }

    public string DisplayTitle
    {
        get
        {
            // Falls back from Title to the file name of FilePath, and then to "SQL" when both are
            // blank or the file name cannot be read.
            if (!string.IsNullOrWhiteSpace(Title))
            {
                return Title;
            }
            if (!string.IsNullOrWhiteSpace(FilePath))
            {
                try
                {
                    return System.IO.Path.GetFileName(FilePath);
                }
                catch
                {
                }
            }
            return "SQL";
        }
    }

    public string ConnectionText
    {
        get
        {
            // Joins both parts as "server / database", or returns whichever one is present, or
            // empty when neither is.
            if (string.IsNullOrEmpty(ServerName) && string.IsNullOrEmpty(DatabaseName))
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(DatabaseName))
            {
                return ServerName;
            }
            if (string.IsNullOrEmpty(ServerName))
            {
                return DatabaseName;
            }
            return ServerName + " / " + DatabaseName;
        }
    }
}

/// <summary>
/// One row per SQL tab in the history grid, combining every captured revision
/// of that tab.
/// </summary>
public sealed class QueryTextHistoryGroup
{
    /// <summary>The grouping key shared by every revision of the tab.</summary>
    public string GroupKey { get; set; } = string.Empty;

    /// <summary>The most recent revision, whose text fills the inspector.</summary>
    public QueryTextHistoryEntry Latest { get; set; } = new QueryTextHistoryEntry();

    /// <summary>How many distinct revisions the group holds.</summary>
    public int Versions { get; set; } = 1;

    /// <summary>When the tab first appeared in history.</summary>
    public DateTime FirstSeenAt { get; set; }

    /// <summary>
    /// These members delegate to Latest and stay null-safe if Latest is set to null.
    /// </summary>
    public DateTime LastSeenAt => Latest?.LastSeenAt ?? default;
    public string DisplayTitle => Latest?.DisplayTitle ?? "SQL";
    public string ConnectionText => Latest?.ConnectionText ?? string.Empty;
    public string Preview => Latest?.Preview ?? string.Empty;
    /// <summary>
    /// Any value of 1 or less shows as "1".
    /// </summary>
    public string VersionText => Versions > 1 ? Versions.ToString(System.Globalization.CultureInfo.InvariantCulture) : "1";

    /// <summary>
    /// True when the latest revision has no file path or its path is a
    /// temporary query file.
    /// </summary>
    public bool IsUnsaved
    {
        get
        {
            var path = Latest?.FilePath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }

            // Uses the same temporary-path test as the capture service, so saved files show as
            // "File".
            return QueryTextHistoryStore.IsTemporaryQueryPath(path);
        }
    }

    /// <summary>
    /// The label is passed through LocalizationManager.T before display.
    /// </summary>
    public string KindText => LocalizationManager.T(IsUnsaved ? "Unsaved tab" : "File");
}

public sealed class QueryTextHistoryFilter
{
    public string Text { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// True only when no criterion is set. Whitespace-only text counts as unset.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Text) &&
        !From.HasValue &&
        !To.HasValue &&
        string.IsNullOrWhiteSpace(Server) &&
        string.IsNullOrWhiteSpace(Database) &&
        string.IsNullOrWhiteSpace(Source);
}
