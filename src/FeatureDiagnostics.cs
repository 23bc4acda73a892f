/*
 * Keeps a bounded, lock-guarded queue of redacted failure records and mirrors each one to Trace.
 * Report builds the record first, running the message and exception text through
 * LogRedaction.Redact, then enqueues and trims under SyncRoot. Snapshot copies the queue under the
 * same lock, so readers never see it mid-trim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MSSQLTool
{
    internal sealed class FeatureDiagnostic
    {
        public DateTime TimestampUtc { get; set; }
        public string Feature { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Small in-memory trail for features whose failures should remain available
    /// without interrupting editing. Entries are bounded, timestamped,
    /// feature-tagged and returned as a snapshot.
    /// </summary>
    internal static class FeatureDiagnostics
    {
        /// <summary>
        /// The oldest entries are dropped once the queue exceeds this, so the 101st report evicts
        /// the first.
        /// </summary>
        private const int Capacity = 100;
        private static readonly object SyncRoot = new object();
        private static readonly Queue<FeatureDiagnostic> Items = new Queue<FeatureDiagnostic>();

        public static void Report(string feature, string message, Exception exception = null)
        {
            var item = new FeatureDiagnostic
            {
                TimestampUtc = DateTime.UtcNow,
                Feature = feature ?? "General",
                Message = LogRedaction.Redact(message ?? string.Empty),
                Detail = exception == null
                    ? null
                    : LogRedaction.Redact(exception.GetType().Name + ": " + exception.Message)
            };
            lock (SyncRoot)
            {
                Items.Enqueue(item);
                while (Items.Count > Capacity)
                    Items.Dequeue();
            }
            // Written after the lock is released, so a slow trace listener never holds up other
            // reporters, and it prints the redacted fields rather than the raw input.
            Trace.WriteLine("MSSQL Tool [" + item.Feature + "] " + item.Message +
                (item.Detail == null ? string.Empty : ": " + item.Detail));
        }

        public static FeatureDiagnostic[] Snapshot()
        {
            lock (SyncRoot)
                return Items.ToArray();
        }
    }
}
