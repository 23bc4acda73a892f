/*
 * Snapshots the text of open SQL documents into QueryTextHistoryStore when a document is saved,
 * when a window closes, every two minutes for the active document, once at startup and on
 * CaptureActive. Initialize must run on the UI thread to hook the DTE events and start the timer,
 * and Shutdown undoes this and clears the state. Each trigger goes through Capture, which skips
 * non-SQL and near-empty text, finds a per-document CaptureState and inserts an entry under a
 * group key. Unsaved tabs get a random token in their group key, and MoveSavedTabToFile re-keys
 * that history to the file when the tab is saved. All of this state sits in static fields shared
 * by these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace MSSQLTool;

/// <summary>
/// Watches the open SQL documents and snapshots their text into the history
/// store. Saving, closing a window, an idle timer, startup and manual requests
/// trigger a capture.
/// </summary>
internal static class QueryTextCaptureService
{
    /// <summary>
    /// Keys are "temp:&lt;path&gt;", "temp:name:&lt;title&gt;" or "file:&lt;path&gt;", lowercased
    /// by StateFor and compared ignoring case. ForgetDocument and PruneStates remove entries.
    /// </summary>
    private static readonly Dictionary<string, CaptureState> captureStates = new Dictionary<string, CaptureState>(StringComparer.OrdinalIgnoreCase);

    private sealed class CaptureState
    {
        private string groupKey = string.Empty;

        public string GroupKey
        {
            get { return groupKey; }
            // Null becomes empty, so the ordinal comparisons in MoveSavedTabToFile never see null.
            set { groupKey = value ?? string.Empty; }
        }

        /// <summary>
        /// Set only for temporary documents, as a 32-hex-digit GUID. It is passed to BuildGroupKey,
        /// so two unsaved tabs with the same title get separate groups.
        /// </summary>
        public string TabToken = string.Empty;
        /// <summary>
        /// Hash of the last text captured for this state. MoveSavedTabToFile compares it with the
        /// saved document's text.
        /// </summary>
        public string LastHash = string.Empty;
        /// <summary>
        /// Refreshed on each capture. PruneStates drops entries older than 12 hours.
        /// </summary>
        public DateTime LastSeenUtc = DateTime.UtcNow;
        public string LastPath = string.Empty;
        public string LastTitle = string.Empty;

        /// <summary>
        /// Creation time of the temporary query file the state belongs to; a
        /// newer file under the same name means the name now belongs to a
        /// different tab.
        /// </summary>
        public DateTime TemporaryFileCreatedUtc;
    }

    /// <summary>
    /// Set by Initialize and cleared by Shutdown. Capture uses it to tell whether a document is the
    /// active one.
    /// </summary>
    private static DTE dte;
    private static System.Windows.Threading.DispatcherTimer timer;

    // Kept so they are not collected: a collected events object no longer raises its events.
    private static DocumentEvents documentEvents;
    private static WindowEvents windowEvents;

    /// <summary>
    /// The tab most recently captured with its temporary file, used to carry
    /// the tab's accumulated history onto its file when it is saved.
    /// </summary>
    private static CaptureState lastActiveTemporaryTab;

    /// <summary>
    /// Returns without doing anything when dteInstance is null, so no events or timer exist until a
    /// later call supplies one. The package argument is not used here.
    /// </summary>
    public static void Initialize(AsyncPackage package, DTE dteInstance)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (dteInstance == null)
        {
            return;
        }

        dte = dteInstance;
        // A subscription failure is reported but setup continues, so the idle timer and the
        // startup capture still run.
        try
        {
            documentEvents = dte.Events.DocumentEvents;
            documentEvents.DocumentSaved += OnDocumentSaved;
            windowEvents = dte.Events.WindowEvents;
            windowEvents.WindowClosing += OnWindowClosing;
        }
        catch (Exception ex)
        {
            FeatureDiagnostics.Report("QueryTextHistory", "Document events could not be subscribed", ex);
        }

        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // The lambda reads dte.ActiveDocument on every tick, so whichever tab is active at that
        // moment gets captured.
        timer.Tick += (_, __) => Capture(dte.ActiveDocument, "idle");
        timer.Start();

        try
        {
            foreach (Document document in dte.Documents)
            {
                // Only documents with no unsaved changes are captured at startup.
                if (document != null && document.Saved)
                {
                    Capture(document, "startup");
                }
            }
        }
        catch (Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, "Could not capture the documents that were already open.");
        }
    }

    /// <summary>
    /// Stops the timer, then detaches the handlers, then drops dte. The state is cleared outside
    /// the try, so it is cleared even if detaching throws.
    /// </summary>
    public static void Shutdown()
    {
        try
        {
            if (timer != null)
            {
                timer.Stop();
                timer = null;
            }
            if (documentEvents != null)
            {
                documentEvents.DocumentSaved -= OnDocumentSaved;
                documentEvents = null;
            }
            if (windowEvents != null)
            {
                windowEvents.WindowClosing -= OnWindowClosing;
                windowEvents = null;
            }
            dte = null;
        }
        catch (Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, "Could not detach the query text capture events.");
        }
        captureStates.Clear();
        lastActiveTemporaryTab = null;
    }

    private static void OnDocumentSaved(Document document)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            // This must run before Capture. A capture of the active saved file sets
            // lastActiveTemporaryTab to null, and after that the move would find no tab to hand
            // over.
            MoveSavedTabToFile(document);
        }
        catch (Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, "Could not move the saved tab history to its file.");
        }
        Capture(document, "save");
    }

    private static void OnWindowClosing(Window window)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var document = window?.Document;
        try
        {
            // The closing window still hands its document over, so the final
            // text is captured here; the tab then stops being tracked.
            Capture(document, "close");
        }
        finally
        {
            // Runs in finally, so the tab's state is dropped even if the capture throws.
            ForgetDocument(document);
        }
    }

    /// <summary>
    /// Any failure is logged at debug level and swallowed, so a capture never throws into an event
    /// handler or the timer.
    /// </summary>
    internal static void Capture(Document document, string reason)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (document == null)
        {
            return;
        }

        try
        {
            if (!IsSqlDocument(document))
            {
                return;
            }

            var text = ReadText(document);
            // Text shorter than 8 characters after trimming is skipped. For example "select" (6
            // characters) is never stored.
            if (text == null || text.Trim().Length < 8)
            {
                return;
            }

            var path = string.Empty;
            // Reading a COM property can throw, so the path and title fall back to empty.
            try { path = document.FullName ?? string.Empty; } catch { }
            var title = string.Empty;
            try { title = document.Name ?? string.Empty; } catch { }

            // A document with an empty path counts as temporary.
            var temporary = IsTemporaryDocument(path);
            var state = StateFor(path, title, temporary);

            var server = string.Empty;
            var database = string.Empty;
            var isActive = false;
            try
            {
                // Server and database are read only for the active document. For any other
                // document both stay empty and are passed to BuildGroupKey that way.
                if (dte != null && dte.ActiveDocument == document)
                {
                    isActive = true;
                    var connection = ScriptFactoryAccess.GetCurrentConnectionInfo(false, true);
                    if (connection != null)
                    {
                        server = connection.ServerName ?? string.Empty;
                        database = connection.Database ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            var hash = QueryTextHistoryStore.ComputeHash(text);
            // Only temporary documents pass their tab token. Saved files pass null, so the key
            // depends only on title, path and connection.
            var groupKey = QueryTextHistoryStore.BuildGroupKey(title, path, server, database, temporary ? state.TabToken : null);
            var inserted = QueryTextHistoryStore.TryInsert(new QueryTextHistoryEntry
            {
                QueryText = text,
                CapturedAt = DateTime.Now,
                LastSeenAt = DateTime.Now,
                Title = title,
                FilePath = path,
                ServerName = server,
                DatabaseName = database,
                Source = "editor:" + (reason ?? "snapshot"),
                GroupKey = groupKey
            }, out var changed, out var failureReason);

            // A refused write looks exactly like an empty history to the user,
            // so the reason is always logged.
            if (!inserted)
            {
                // This is logged at Info level, not Debug, so the refusal shows up in normal logs.
                MSSQLToolPackage._logger?.Info("Query text snapshot failed: " + failureReason);
            }
            else if (changed)
            {
                MSSQLToolPackage._logger?.Debug($"Query text snapshot stored ({reason}, {text.Length} chars).");
            }

            // These fields are updated whatever TryInsert returned. LastHash always matches the
            // text just read, and MoveSavedTabToFile relies on that.
            state.LastHash = hash;
            state.LastSeenUtc = DateTime.UtcNow;
            state.LastPath = path;
            state.LastTitle = title;
            state.GroupKey = groupKey;

            // Only captures of the active document touch lastActiveTemporaryTab: an active
            // temporary tab sets it, an active file clears it, and background captures leave it as
            // it is.
            if (isActive && temporary)
            {
                lastActiveTemporaryTab = state;
            }
            else if (isActive)
            {
                lastActiveTemporaryTab = null;
            }
        }
        catch (Exception ex)
        {
            MSSQLToolPackage._logger?.Debug(ex, "Query text capture failed.");
        }
    }

    public static void CaptureActive()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            Capture(dte?.ActiveDocument, "manual");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hands the temporary tab's accumulated history over to its saved file.
    /// The match is verified through the document's text, so switching tabs
    /// between capture and save cannot move someone else's history.
    /// </summary>
    private static void MoveSavedTabToFile(Document document)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        string path;
        try
        {
            path = document?.FullName ?? string.Empty;
        }
        catch
        {
            return;
        }

        // A handover happens only when the saved document now has a real, non-temporary path.
        if (string.IsNullOrWhiteSpace(path) || IsTemporaryDocument(path))
        {
            return;
        }

        var state = lastActiveTemporaryTab;
        if (state == null || string.IsNullOrEmpty(state.TabToken))
        {
            return;
        }

        var text = ReadText(document);
        if (text == null)
        {
            return;
        }

        // The saved text must hash to the tab's last captured text. If the tab was edited after
        // its last capture, or another tab is being saved, the hashes differ and nothing moves.
        if (!string.Equals(QueryTextHistoryStore.ComputeHash(text), state.LastHash, StringComparison.Ordinal))
        {
            return;
        }

        var title = string.Empty;
        try { title = document.Name ?? string.Empty; } catch { }

        // The file's key is built with empty server and database and no token.
        var newKey = QueryTextHistoryStore.BuildGroupKey(title, path, string.Empty, string.Empty, null);
        if (string.Equals(newKey, state.GroupKey, StringComparison.Ordinal))
        {
            // The history is already under the file's key. The method returns before
            // lastActiveTemporaryTab is cleared.
            return;
        }

        // On success the same state now follows the file group. A failure is logged only when an
        // error text came back.
        if (QueryTextHistoryStore.MoveGroup(state.GroupKey, newKey, path, out var error))
        {
            state.GroupKey = newKey;
            state.LastPath = path;
            state.LastTitle = title;
        }
        else if (!string.IsNullOrEmpty(error))
        {
            MSSQLToolPackage._logger?.Info("Could not move the tab history to its file: " + error);
        }

        // Reached after every move attempt, successful or not, so a later save does not hand the
        // same tab over again.
        lastActiveTemporaryTab = null;
    }

    private static CaptureState StateFor(string path, string title, bool temporary)
    {
        // Examples: an unnamed tab titled "SQLQuery1.sql" gives "temp:name:sqlquery1.sql", and a
        // saved file gives "file:" plus its lowercased path.
        var stateKey = temporary
            ? "temp:" + (string.IsNullOrWhiteSpace(path) ? "name:" + (title ?? string.Empty).ToLowerInvariant() : path.ToLowerInvariant())
            : "file:" + (path ?? string.Empty).ToLowerInvariant();

        if (captureStates.TryGetValue(stateKey, out var existing) &&
            temporary && IsRecycledTemporaryName(existing, path))
        {
            // A recycled temporary name is dropped here, so below a new state with a fresh token
            // replaces the old entry.
            existing = null;
        }

        if (existing == null)
        {
            existing = new CaptureState();
            if (temporary)
            {
                existing.TabToken = Guid.NewGuid().ToString("n");
                // Stays default when no file exists on disk yet.
                existing.TemporaryFileCreatedUtc = CreatedUtc(path);
            }
            captureStates[stateKey] = existing;
            // Pruning runs only when a new entry is added.
            PruneStates();
        }
        else if (temporary)
        {
            var created = CreatedUtc(path);
            if (created != default)
            {
                // Refreshes the recorded creation time when the file exists, so
                // IsRecycledTemporaryName compares against the latest known value.
                existing.TemporaryFileCreatedUtc = created;
            }
        }
        return existing;
    }

    /// <summary>
    /// True when the temporary file is newer than the one the state was
    /// created for, which means its name was reused for a new tab.
    /// </summary>
    private static bool IsRecycledTemporaryName(CaptureState state, string path)
    {
        if (state.TemporaryFileCreatedUtc == default)
        {
            // Without a recorded creation time, for example for a tab with no file, the name is
            // never treated as recycled.
            return false;
        }

        var created = CreatedUtc(path);
        // One second of tolerance: a file created half a second after the recorded time counts as
        // the same one, and three seconds after counts as new.
        return created != default &&
               created > state.TemporaryFileCreatedUtc.AddSeconds(1);
    }

    /// <summary>
    /// Returns default for an empty path, a missing file or any error. Callers treat default as
    /// "unknown".
    /// </summary>
    private static DateTime CreatedUtc(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return default;
        }

        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.CreationTimeUtc : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Drops a document's capture state so a rename or a reopen cannot find a
    /// stale entry.
    /// </summary>
    private static void ForgetDocument(Document document)
    {
        if (document == null)
        {
            return;
        }

        try
        {
            var path = string.Empty;
            try { path = document.FullName ?? string.Empty; } catch { }
            var title = string.Empty;
            try { title = document.Name ?? string.Empty; } catch { }

            // All three key forms are removed because nothing here knows which one StateFor used
            // for this document.
            captureStates.Remove("temp:" + path.ToLowerInvariant());
            captureStates.Remove("temp:name:" + title.ToLowerInvariant());
            captureStates.Remove("file:" + path.ToLowerInvariant());
            // Also forgets the pending handover if it belonged to this path.
            if (lastActiveTemporaryTab != null && string.Equals(lastActiveTemporaryTab.LastPath, path, StringComparison.OrdinalIgnoreCase))
            {
                lastActiveTemporaryTab = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the per-document map from growing forever; entries idle for more
    /// than half a day are forgotten once the map passes its cap.
    /// </summary>
    private static void PruneStates()
    {
        const int Cap = 200;
        // Nothing is removed until the map holds more than 200 entries. Even then only entries
        // idle for over 12 hours go, so the map can stay above the cap.
        if (captureStates.Count <= Cap)
        {
            return;
        }

        var staleBefore = DateTime.UtcNow.AddHours(-12);
        var stale = new List<string>();
        foreach (var pair in captureStates)
        {
            if (pair.Value.LastSeenUtc < staleBefore)
            {
                stale.Add(pair.Key);
            }
        }
        // Keys are collected first and removed in a second pass, because removing from a
        // Dictionary while enumerating it throws.
        foreach (var key in stale)
        {
            captureStates.Remove(key);
        }
    }

    private static string ReadText(Document document)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            var textDocument = document.Object("TextDocument") as TextDocument;
            if (textDocument == null)
            {
                return null;
            }

            var start = textDocument.StartPoint.CreateEditPoint();
            // Returns the whole buffer from start point to end point. The result can be empty,
            // while null means no text could be read.
            return start.GetText(textDocument.EndPoint) ?? string.Empty;
        }
        catch
        {
            // Non-text documents or ones that are not loaded yet.
            return null;
        }
    }

    private static bool IsSqlDocument(Document document)
    {
        string path;
        try
        {
            path = document.FullName;
        }
        catch
        {
            return false;
        }

        if (string.IsNullOrEmpty(path))
        {
            // Unnamed documents are treated as new query tabs.
            return true;
        }

        if (QueryTextHistoryStore.IsTemporaryQueryPath(path))
        {
            return true;
        }

        // Any other extension is rejected. The comparison ignores case, so ".SQL" also counts.
        return string.Equals(Path.GetExtension(path), ".sql", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTemporaryDocument(string path)
    {
        // Everything without a file on disk yet is a "new tab" of some shape.
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        return QueryTextHistoryStore.IsTemporaryQueryPath(path);
    }
}
