/*
 * Scrubs server, database, login and secret values from diagnostic text, and keeps a bounded
 * in-memory session log of redacted entries. Redact runs a fixed chain of regex replacements, and
 * Token turns each name found into a numbered token such as <database#2>. Its per-kind maps are
 * shared process-wide under Gate, so the same name gets the same token in every message. RedactSql
 * instead masks literals, comments and number-like values while keeping the statement's shape.
 * RuntimeLog.Record redacts each entry, appends it under Sync, forwards it to the NLog logger and
 * raises Logged, and LogModuleCatalog maps a type or the calling stack frame to a LogModule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using NLog.LayoutRenderers;

namespace MSSQLTool
{
    /// <summary>
    /// Redacts environment-specific values before a diagnostic trace is recorded
    /// or logged. Query syntax is preserved so troubleshooting still sees the
    /// statement shape. The NLog layout renderers below apply the same redaction
    /// to rendered log output.
    /// </summary>
    internal static class LogRedaction
    {
        private const string ServerKind = "server";
        private const string DatabaseKind = "database";
        private const string UserKind = "user";

        private static readonly object Gate = new object();
        /// <summary>
        /// Name-to-number maps, one per kind. They are case-insensitive, so "Sales" and "SALES"
        /// share a token. Numbers start at 1, grow with each new name and are cleared only by
        /// ResetForTests.
        /// </summary>
        private static readonly Dictionary<string, int> Servers =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> Databases =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> Users =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches connection='...' on one line. The whole value becomes &lt;connection&gt; rather
        /// than per-part tokens, so none of its names enter the maps.
        /// </summary>
        private static readonly Regex Connection = new Regex(
            "(?<key>\\bconnection\\s*=\\s*')(?<value>[^'\\r\\n]*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a "[server] \ [database]" pair, with optional whitespace around the backslash.
        /// </summary>
        private static readonly Regex BracketedConnection = new Regex(
            "\\[(?<server>[^\\]\\r\\n]+)\\]\\s*\\\\\\s*\\[(?<database>[^\\]\\r\\n]+)\\]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex Scope = new Regex(
            "(?<key>\\bscope\\s*=\\s*')(?<value>[^'\\r\\n]*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Lists under databases= hold database names and lists under linked= hold server names.
        /// RedactNameList tells them apart by the key text.
        /// </summary>
        private static readonly Regex NameList = new Regex(
            "(?<key>\\b(?:databases|linked)\\s*=\\s*')(?<value>[^'\\r\\n]*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Catches an unquoted name after phrases like "in database X". The value class includes
        /// dots and backslashes, so a name such as srv\db.x is taken as one run.
        /// </summary>
        private static readonly Regex DatabasePhrase = new Regex(
            "(?<key>\\b(?:for|in|on|of|to|from)\\s+database\\s+)" +
            "(?<value>[A-Za-z0-9_@#$.\\-\\\\]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Connection-string style key=value pairs. The value is either a single-quoted string,
        /// with doubled quotes as escapes, or a run that stops at a semicolon, quote, comma or
        /// whitespace. RedactAssignment picks the token kind from the key text.
        /// </summary>
        private static readonly Regex Assignments = new Regex(
            "(?<key>\\b(?:data\\s+source|server|host|hostname|address|addr|" +
            "network\\s+address|initial\\s+catalog|database|catalog|" +
            "user\\s+id|userid|uid|user|password|pwd)\\s*=\\s*)" +
            "(?<value>'(?:''|[^'])*'|[^;'\",\\s]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A key word, then an optional "name", an optional comma or colon and an optional equals
        /// sign, then a quoted value. \k&lt;quote&gt; forces the closing quote to match the opening
        /// one.
        /// </summary>
        private static readonly Regex QuotedName = new Regex(
            "(?<key>\\b(?:linked\\s+server|database|catalog|server|login|user|principal" +
            ")\\s*(?:name\\s*)?[,:]?\\s*=?\\s*)" +
            "(?<quote>['\"])(?<value>(?:''|\"\"|[^'\")])*)\\k<quote>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The localized patterns take one of the listed keywords followed by a quoted name of 1 to
        /// 128 characters on one line.
        /// </summary>
        private static readonly Regex LocalizedDatabaseName = new Regex(
            "(?<key>(?:数据库|資料庫)\\s*)(?<quote>[\"'])(?<value>[^\"'\\r\\n]{1,128})\\k<quote>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex LocalizedLoginName = new Regex(
            "(?<key>(?:用户|使用者|登录名|登入名|登录|登入)\\s*)" +
            "(?<quote>[\"'])(?<value>[^\"'\\r\\n]{1,128})\\k<quote>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex LocalizedServerName = new Regex(
            "(?<key>(?:服务器|伺服器|实例|執行個體)\\s*)" +
            "(?<quote>[\"'])(?<value>[^\"'\\r\\n]{1,128})\\k<quote>",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Secrets accept = or :, so both "token: abc" and "pwd=abc" are masked. The \b after the
        /// key stops a longer word such as "passwords" from matching.
        /// </summary>
        private static readonly Regex SecretAssignment = new Regex(
            "(?<key>\\b(?:password|pwd|secret|token|access[_-]?token|access[_-]?key|" +
            "api[_-]?key|account[_-]?key|shared[_-]?access[_-]?signature|sas)" +
            "\\b\\s*(?:=|:)\\s*)(?<value>'(?:''|[^'])*'|[^\\s,;]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A dotted quad is replaced only when a :port follows, and the port stays in the text. The
        /// lookbehind stops a match from starting in the middle of a longer dotted number.
        /// </summary>
        private static readonly Regex Ipv4 = new Regex(
            "(?<![\\d.])(?:\\d{1,3}\\.){3}\\d{1,3}(?=:\\d{1,5}\\b)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A string literal with an optional N prefix. An unterminated literal runs to the end of
        /// the line or text instead of failing, which is why RedactSqlLiteral checks for a closing
        /// quote.
        /// </summary>
        private static readonly Regex SqlStringLiteral = new Regex(
            "(?<prefix>[Nn])?'(?:''|[^'\\r\\n])*(?:'|(?=\\r|\\n|$))",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex SqlBlockComment = new Regex(
            "/\\*.*?\\*/",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        private static readonly Regex SqlLineComment = new Regex(
            "--[^\\r\\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookarounds stop a GUID from matching inside a longer run of letters or digits.
        /// </summary>
        private static readonly Regex SqlGuid = new Regex(
            "(?<![0-9A-Za-z])[0-9A-Fa-f]{8}-(?:[0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}" +
            "(?![0-9A-Za-z])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only hex binary literals of at least 8 digits are masked, so a short one like 0xFF is
        /// kept.
        /// </summary>
        private static readonly Regex SqlBinary = new Regex(
            "\\b0[xX][0-9A-Fa-f]{8,}\\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex EmailAddress = new Regex(
            "[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex LongNumber = new Regex(
            "(?<![A-Za-z0-9_@#$])\\d{6,}(?![A-Za-z0-9_])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Digit groups separated by spaces or hyphens. For example, "12-3456-7890" matches as
        /// \d{1,4}, \d{3,4}, \d{3,4}.
        /// </summary>
        private static readonly Regex SeparatedNumber = new Regex(
            "(?<!\\d)\\+?\\d{1,4}[\\s-]\\d{3,4}[\\s-]\\d{3,4}(?:[\\s-]\\d{2,4})?(?!\\d)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Masks literals, comments, GUIDs, e-mail addresses, long hex values and numbers, while
        /// keywords and identifiers stay readable. Null input returns an empty string and empty
        /// input returns as is.
        /// </summary>
        public static string RedactSql(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // One pass, leftmost first, so a comment marker inside a literal (or a quote inside a
            // comment) does not start the other.
            string redacted = Regex.Replace(text, SqlBlockComment + "|" + SqlLineComment + "|" + SqlStringLiteral,
                m => m.Value.StartsWith("/*", StringComparison.Ordinal) ? "/*<comment>*/"
                    : m.Value.StartsWith("--", StringComparison.Ordinal) ? "--<comment>" : RedactSqlLiteral(m),
                RegexOptions.Singleline | RegexOptions.CultureInvariant);
            // Later passes run on text where literals and comments are already masked, so values
            // inside them cannot be matched again.
            redacted = SqlGuid.Replace(redacted, "<guid>");
            redacted = EmailAddress.Replace(redacted, "<email>");
            redacted = SqlBinary.Replace(redacted, "<binary>");
            // SeparatedNumber runs before LongNumber because in "12-3456-7890" no single group
            // reaches the 6 digits LongNumber needs.
            redacted = SeparatedNumber.Replace(redacted, "<number>");
            redacted = LongNumber.Replace(redacted, "<number>");
            return redacted;
        }

        /// <summary>
        /// Keeps the N prefix and the opening quote, and adds a closing quote only if the match had
        /// one. N'abc' becomes N'&lt;literal&gt;', while an unterminated 'abc becomes
        /// '&lt;literal&gt;. The length check stops a lone ' from counting its opening quote as a
        /// closing one.
        /// </summary>
        private static string RedactSqlLiteral(Match match)
        {
            string prefix = match.Groups["prefix"].Success
                ? match.Groups["prefix"].Value : string.Empty;
            bool closed = match.Value.Length > prefix.Length + 1 &&
                match.Value[match.Value.Length - 1] == '\'';
            return prefix + "'<literal>" + (closed ? "'" : string.Empty);
        }

        /// <summary>Redacts server names, catalogs, accounts and secret values.</summary>
        public static string Redact(string text)
        {
            // Whole-value patterns (connection, bracketed pair, scope, name lists) run before the
            // generic key=value and quoted-name passes. Every callback leaves values already
            // shaped like <...> alone, so a later pass never re-tokenizes an earlier token.
            // Qualified names run last because they rely on database names collected by earlier
            // passes in this or previous calls.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;

            string redacted = Connection.Replace(text, RedactConnection);
            redacted = BracketedConnection.Replace(redacted, RedactBracketedConnection);
            redacted = Scope.Replace(redacted, RedactScopeMatch);
            redacted = NameList.Replace(redacted, RedactNameList);
            redacted = DatabasePhrase.Replace(redacted, RedactDatabasePhrase);
            redacted = Assignments.Replace(redacted, RedactAssignment);
            redacted = QuotedName.Replace(redacted, RedactQuotedName);
            redacted = LocalizedDatabaseName.Replace(redacted, RedactLocalizedDatabase);
            redacted = LocalizedLoginName.Replace(redacted, RedactLocalizedLogin);
            redacted = LocalizedServerName.Replace(redacted, RedactLocalizedServer);
            redacted = SecretAssignment.Replace(redacted, RedactSecret);
            redacted = Ipv4.Replace(redacted, "<server>");
            redacted = RedactQualifiedDatabaseNames(redacted);
            return redacted;
        }

        private static string RedactLocalizedDatabase(Match match)
        {
            return RedactLocalized(match, DatabaseKind);
        }

        private static string RedactLocalizedLogin(Match match)
        {
            return RedactLocalized(match, UserKind);
        }

        private static string RedactLocalizedServer(Match match)
        {
            return RedactLocalized(match, ServerKind);
        }

        /// <summary>
        /// Keeps the keyword and quote characters and swaps only the quoted value for a token of
        /// the given kind.
        /// </summary>
        private static string RedactLocalized(Match match, string kind)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            string quote = match.Groups["quote"].Value;
            return match.Groups["key"].Value + quote + Token(kind, value) + quote;
        }

        /// <summary>Redacts only the server and database of a prompt scope label.</summary>
        public static string RedactScope(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return scope ?? string.Empty;
            // Splits at the last slash, so "a/b/c" gives server "a/b" and database "c". A label
            // with no slash, a leading slash or a trailing slash is tokenized whole as a server,
            // so "srv/" becomes a single server token.
            int separator = scope.LastIndexOf('/');
            if (separator <= 0 || separator == scope.Length - 1)
                return Token(ServerKind, scope);
            return Token(ServerKind, scope.Substring(0, separator)) + "/" +
                Token(DatabaseKind, scope.Substring(separator + 1));
        }

        /// <summary>
        /// Clears all three maps so numbering restarts at 1, and later names may reuse numbers that
        /// earlier tokens carried.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                Servers.Clear();
                Databases.Clear();
                Users.Clear();
            }
        }

        /// <summary>
        /// Empty or already-redacted values return the match unchanged. Otherwise the quote is kept
        /// and the whole value is masked.
        /// </summary>
        private static string RedactConnection(Match match)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            return match.Groups["key"].Value + "<connection>'";
        }

        /// <summary>
        /// Rebuilds the pair with single spaces around the backslash whatever the original spacing
        /// was. The group names reuse the kind constants, and Token leaves already-redacted parts
        /// unchanged.
        /// </summary>
        private static string RedactBracketedConnection(Match match)
        {
            string server = match.Groups[ServerKind].Value;
            string database = match.Groups[DatabaseKind].Value;
            return "[" + Token(ServerKind, server) + "] \\ [" +
                Token(DatabaseKind, database) + "]";
        }

        /// <summary>
        /// Reuses RedactScope so a scope='srv/db' value gets separate server and database tokens.
        /// </summary>
        private static string RedactScopeMatch(Match match)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            return match.Groups["key"].Value + RedactScope(value) + "'";
        }

        private static string RedactNameList(Match match)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            string kind = match.Groups["key"].Value.IndexOf(
                "linked", StringComparison.OrdinalIgnoreCase) >= 0
                ? ServerKind : DatabaseKind;
            // Each comma-separated entry is trimmed and tokenized separately. On fresh maps, "a,
            // b" becomes "<database#1>,<database#2>", dropping the space, while empty entries keep
            // their original text.
            string[] names = value.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string trimmed = names[i].Trim();
                names[i] = trimmed.Length == 0 ? names[i] : Token(kind, trimmed);
            }
            return match.Groups["key"].Value + string.Join(",", names) + "'";
        }

        private static string RedactDatabasePhrase(Match match)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            return match.Groups["key"].Value + Token(DatabaseKind, value);
        }

        /// <summary>
        /// Strips one pair of surrounding single quotes before checking and tokenizing, then puts
        /// them back.
        /// </summary>
        private static string RedactAssignment(Match match)
        {
            string value = match.Groups["value"].Value;
            string quote = string.Empty;
            if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
            {
                quote = "'";
                value = value.Substring(1, value.Length - 2);
            }
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;

            string key = match.Groups["key"].Value;
            string normalized = key.ToLowerInvariant();
            string replacement;
            // Password and pwd values become <redacted> and never enter a map. Keys with user or
            // uid give user tokens, and catalog or database give database tokens. Anything else
            // (data source, server, host, address) gives a server token, so Initial
            // Catalog='Sales' becomes Initial Catalog='<database#n>'.
            if (normalized.Contains("password") || normalized.Contains("pwd"))
                replacement = "<redacted>";
            else if (normalized.Contains(UserKind) || normalized.Contains("uid"))
                replacement = Token(UserKind, value);
            else if (normalized.Contains("catalog") || normalized.Contains(DatabaseKind))
                replacement = Token(DatabaseKind, value);
            else
                replacement = Token(ServerKind, value);
            return key + quote + replacement + quote;
        }

        private static string RedactQuotedName(Match match)
        {
            string value = match.Groups["value"].Value;
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            string key = match.Groups["key"].Value;
            string normalized = key.ToLowerInvariant();
            string kind;
            // User, login and principal are checked first. Linked server and server fall through
            // to the last branch as server tokens.
            if (normalized.Contains(UserKind) || normalized.Contains("login") ||
                normalized.Contains("principal"))
                kind = UserKind;
            else if (normalized.Contains(DatabaseKind) || normalized.Contains("catalog"))
                kind = DatabaseKind;
            else
                kind = ServerKind;
            string quote = match.Groups["quote"].Value;
            return key + quote + Token(kind, value) + quote;
        }

        /// <summary>
        /// Finds known database names used as qualifiers, optionally bracketed and always followed
        /// by a dot, so "[Sales].dbo.Orders" becomes "[&lt;database#1&gt;].dbo.Orders". The names
        /// are copied under Gate and the scan runs without holding the lock.
        /// </summary>
        private static string RedactQualifiedDatabaseNames(string text)
        {
            string[] names;
            lock (Gate)
            {
                // Returns early when no database name has been tokenized yet.
                if (Databases.Count == 0) return text;
                names = Databases.Keys.ToArray();
            }
            // Longest names go first, so a known name containing a shorter known name plus a dot,
            // such as "Sales.Old" next to "Sales", is replaced whole.
            Array.Sort(names, (left, right) => right.Length.CompareTo(left.Length));
            foreach (string database in names)
            {
                // Names under 3 characters are skipped, and the IndexOf check avoids building a
                // regex for a name that is absent from the current text.
                if (database.Length < 3 ||
                    text.IndexOf(database, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                string pattern = "(?<![A-Za-z0-9_@#$])(?<open>\\[)?" +
                    Regex.Escape(database) + "(?<close>\\])?(?=\\.)";
                // The name comes from the map, so Token returns its existing number, and every
                // case variant in the text gets that same token.
                string replacement = Token(DatabaseKind, database);
                text = Regex.Replace(
                    text, pattern, "${open}" + replacement + "${close}",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return text;
        }

        private static string RedactSecret(Match match)
        {
            string value = match.Groups["value"].Value;
            string quote = string.Empty;
            if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
            {
                quote = "'";
                value = value.Substring(1, value.Length - 2);
            }
            if (value.Length == 0 || LooksRedacted(value)) return match.Value;
            return match.Groups["key"].Value + quote + "<redacted>" + quote;
        }

        /// <summary>
        /// Trims the value and looks it up in the map for its kind. On first sight it assigns Count
        /// + 1 under Gate, so numbers are dense and stable for the process: the first new database
        /// is &lt;database#1&gt;, and later "Sales " or "sales" reuse it. Any kind other than
        /// server or database uses Users.
        /// </summary>
        private static string Token(string kind, string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0 || LooksRedacted(normalized)) return value ?? string.Empty;
            Dictionary<string, int> group = kind == ServerKind ? Servers :
                kind == DatabaseKind ? Databases : Users;
            int number;
            lock (Gate)
            {
                if (!group.TryGetValue(normalized, out number))
                {
                    number = group.Count + 1;
                    group[normalized] = number;
                }
            }
            return "<" + kind + "#" + number.ToString(CultureInfo.InvariantCulture) + ">";
        }

        /// <summary>
        /// Any trimmed value that starts with &lt; and ends with &gt; counts as already redacted,
        /// so every value of that shape passes through unchanged.
        /// </summary>
        private static bool LooksRedacted(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            return normalized.Length >= 2 && normalized[0] == '<' &&
                normalized[normalized.Length - 1] == '>';
        }
    }

    /// <summary>
    /// Registered with NLog under this name, so layouts can render the event's formatted message
    /// through Redact.
    /// </summary>
    [LayoutRenderer("redactedMessage")]
    internal sealed class RedactedMessageRenderer : LayoutRenderer
    {
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            builder.Append(LogRedaction.Redact(logEvent.FormattedMessage));
        }
    }

    [LayoutRenderer("redactedException")]
    internal sealed class RedactedExceptionRenderer : LayoutRenderer
    {
        /// <summary>
        /// Appends nothing without an exception. Otherwise it writes a space and the redacted
        /// ToString text, which includes the stack trace.
        /// </summary>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            if (logEvent.Exception == null) return;
            builder.Append(' ');
            builder.Append(LogRedaction.Redact(logEvent.Exception.ToString()));
        }
    }

    internal sealed class RuntimeLogEntry
    {
        public DateTime Time { get; set; }
        public RuntimeLogLevel Level { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public int ThreadId { get; set; }

        /// <summary>Panel/copy format: one line per event.</summary>
        public string Format()
        {
            // For example "14:03:07.125 [WARN] Completion #9 text". The time is the local time
            // captured by Record, and a null category prints as ?.
            return Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + Level.ToString().ToUpperInvariant() + "] "
                + (Category ?? "?") + " #" + ThreadId.ToString(CultureInfo.InvariantCulture)
                + " " + (Message ?? string.Empty);
        }

        public override string ToString()
        {
            return Format();
        }
    }

    internal static class RuntimeLog
    {
        /// <summary>
        /// Once exceeded, the oldest entries are trimmed from the front.
        /// </summary>
        public const int Capacity = 4000;

        private static readonly object Sync = new object();
        private static readonly List<RuntimeLogEntry> Entries = new List<RuntimeLogEntry>(256);
        private static readonly Stopwatch SessionClock = Stopwatch.StartNew();
        /// <summary>
        /// Switches are held as 0/1 ints so Interlocked and Volatile can guard them. Every Record
        /// call reads them without taking Sync.
        /// </summary>
        private static int enabled;
        private static int detailed;
        private static int completionFocus;

        /// <summary>Fires on whichever thread recorded the entry; subscribers marshal.</summary>
        public static event Action<RuntimeLogEntry> Logged;

        /// <summary>
        /// Reads the initial switches from settings once. A null settings object or flag reads as
        /// off, and an exception turns test mode and detailed logging off.
        /// </summary>
        static RuntimeLog()
        {
            try
            {
                var settings = SettingsManager.GetSqlCompletionSettings();
                enabled = settings?.testMode == true ? 1 : 0;
                detailed = settings?.detailedCompletionLog == true ? 1 : 0;
                completionFocus = settings?.completionFocusLog == true ? 1 : 0;
            }
            catch (Exception)
            {
                enabled = 0;
                detailed = 0;
            }
        }

        public static bool Enabled
        {
            get { return Volatile.Read(ref enabled) == 1; }
            set
            {
                int next = value ? 1 : 0;
                // Exchange returns the previous value, so only an actual change writes a SESSION
                // line.
                if (Interlocked.Exchange(ref enabled, next) == next) return;
                if (value)
                    Write("SESSION", "test mode enabled: " + DescribeEnvironment());
                else
                    Write("SESSION", "test mode disabled");
            }
        }

        /// <summary>Detailed autocomplete troubleshooting; requires test mode.</summary>
        public static bool Detailed
        {
            get { return Volatile.Read(ref detailed) == 1; }
            set
            {
                int next = value ? 1 : 0;
                if (Interlocked.Exchange(ref detailed, next) == next) return;
                if (value)
                    Write("SESSION",
                        "detailed autocomplete log enabled: context, structured context, caret and popup contents");
                else
                    Write("SESSION", "detailed autocomplete log disabled");
            }
        }

        /// <summary>Effective detailed state callers check before building strings.</summary>
        public static bool DetailedEnabled
        {
            get { return Enabled && Detailed; }
        }

        /// <summary>Completion-focus diagnostics switch, independent of test mode.
        /// Callers check this before building the string.</summary>
        public static bool CompletionFocus
        {
            // Unlike the other two switches, changing this writes no SESSION line.
            get { return Volatile.Read(ref completionFocus) == 1; }
            set { Volatile.Write(ref completionFocus, value ? 1 : 0); }
        }

        public static long ElapsedMilliseconds
        {
            // Measured from when the class's static fields were initialized.
            get { return SessionClock.ElapsedMilliseconds; }
        }

        public static void Write(string category, string message)
        {
            Record(RuntimeLogLevel.Info, category, message, null);
        }

        /// <summary>Per-keystroke/completion detail; only recorded when detailed logging is on.</summary>
        public static void Detail(string category, string message)
        {
            Record(RuntimeLogLevel.Info, category, message, null, requireDetailed: true);
        }

        public static void Warn(string category, string message)
        {
            Record(RuntimeLogLevel.Warn, category, message, null);
        }

        public static void Error(string category, string message, Exception exception = null)
        {
            Record(RuntimeLogLevel.Error, category, message, exception);
        }

        /// <summary>
        /// Appends the duration to the message, so "load" with 42 becomes "load (42ms)".
        /// </summary>
        public static void Perf(string category, string message, long elapsedMilliseconds)
        {
            Record(RuntimeLogLevel.Info, category,
                message + " (" + elapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "ms)",
                null);
        }

        /// <summary>
        /// Checks the switches, builds and redacts the entry without holding the lock, then appends
        /// and trims under Sync. Forwarding to NLog and raising Logged happen after the lock is
        /// released, so neither a slow logger nor a subscriber holds Sync. Detail passes
        /// requireDetailed, so it needs both Enabled and Detailed.
        /// </summary>
        private static void Record(RuntimeLogLevel level, string category, string message,
            Exception exception, bool requireDetailed = false)
        {
            if (!Enabled) return;
            if (requireDetailed && !Detailed) return;
            var entry = new RuntimeLogEntry
            {
                Time = DateTime.Now,
                Level = level,
                Category = category,
                // External exception text can contain server names, logins, paths
                // and SQL fragments; redact only the observability copy.
                Message = LogRedaction.Redact(exception == null
                    ? message : message + ": " + exception.GetType().Name + ": " + exception.Message),
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId
            };
            lock (Sync)
            {
                Entries.Add(entry);
                // RemoveRange drops the overflow from the front, so the 4001st entry removes the
                // first.
                if (Entries.Count > Capacity)
                    Entries.RemoveRange(0, Entries.Count - Capacity);
            }
            try
            {
                string line = entry.Format();
                // Info goes to the logger's Info, while Warn and Error both go to Warn. Each line
                // is prefixed with TEST.
                if (level == RuntimeLogLevel.Info)
                    MSSQLToolPackage._logger?.Info("TEST " + line);
                else
                    MSSQLToolPackage._logger?.Warn("TEST " + line);
            }
            catch (Exception)
            {
                // Logging failures must never take down the editor's typing path.
            }
            try
            {
                // Copying the delegate to a local means an unsubscribe on another thread cannot
                // null it between the check and the call.
                var logged = Logged;
                logged?.Invoke(entry);
            }
            catch (Exception)
            {
                // A panel subscriber must not break the recording thread.
            }
        }

        /// <summary>
        /// The copy is taken under the lock, so callers can enumerate it while other threads keep
        /// recording.
        /// </summary>
        public static RuntimeLogEntry[] Snapshot()
        {
            lock (Sync)
                return Entries.ToArray();
        }

        public static void Clear()
        {
            lock (Sync)
                Entries.Clear();
        }

        /// <summary>Plain-text dump for clipboard and file reports.</summary>
        public static string FormatAll()
        {
            // Works on a snapshot, so entries recorded during formatting do not change the dump.
            var builder = new StringBuilder();
            foreach (var entry in Snapshot())
                builder.AppendLine(entry.Format());
            return builder.ToString();
        }

        /// <summary>
        /// The version shows as ? when it is missing or cannot be read.
        /// </summary>
        private static string DescribeEnvironment()
        {
            string version;
            try
            {
                version = typeof(RuntimeLog).Assembly.GetName().Version?.ToString() ?? "?";
            }
            catch (Exception)
            {
                version = "?";
            }
            return "MSSQL Tool " + version +
                " | " + Environment.OSVersion.VersionString +
                " | " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") +
                " | pid " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Maps a type, or the nearest non-logging caller on the stack, to a LogModule through ordered
    /// namespace and type-name prefix rules.
    /// </summary>
    internal static class LogModuleCatalog
    {
        // Logging forwarders whose own types must never become the attributed
        // module: classification walks past them until the real caller appears.
        private static readonly HashSet<string> Forwarders = new HashSet<string>(StringComparer.Ordinal)
        {
            "MSSQLTool.RuntimeLog",
            "MSSQLTool.Completion.CompletionTrace"
        };

        internal static bool IsForwarder(Type type)
        {
            return type != null && type.FullName != null && Forwarders.Contains(type.FullName);
        }

        /// <summary>
        /// A null type gives General. The rules see the simple type name and the namespace
        /// separately.
        /// </summary>
        internal static LogModule Classify(Type type)
        {
            if (type == null) return LogModule.General;
            return ClassifyName(type.Namespace ?? string.Empty, type.Name ?? string.Empty);
        }

        /// <summary>
        /// Rules are first-match-wins in the order written, so moving a block changes results. A
        /// type named CompletionX in MSSQLTool.Results gets ResultGrid because the namespace test
        /// comes before the Completion name prefix.
        /// </summary>
        internal static LogModule ClassifyName(string ns, string name)
        {
            ns = ns ?? string.Empty;
            name = name ?? string.Empty;

            // Highlight type prefixes win over namespace.
            if (name.StartsWith("RelatedHighlight", StringComparison.Ordinal)
                || name.StartsWith("SqlRelatedHighlight", StringComparison.Ordinal)
                || name.StartsWith("SqlPromptHighlight", StringComparison.Ordinal)
                || name.StartsWith("BraceMatch", StringComparison.Ordinal)
                || name.StartsWith("SqlBraceMatch", StringComparison.Ordinal)
                || name.StartsWith("SqlBracketMatcher", StringComparison.Ordinal)
                || name.StartsWith("SqlObjectPreview", StringComparison.Ordinal)
                || name.StartsWith("SqlObjectNameFinder", StringComparison.Ordinal))
                return LogModule.Highlight;

            // Feature namespaces decide next, before the remaining prefix tests.
            if (ns.StartsWith("MSSQLTool.QueryTabs", StringComparison.Ordinal))
                return LogModule.QueryTabs;
            if (ns.StartsWith("MSSQLTool.QueryTemplates", StringComparison.Ordinal))
                return LogModule.QueryTemplates;
            if (ns.StartsWith("MSSQLTool.Results", StringComparison.Ordinal))
                return LogModule.ResultGrid;
            if (ns.StartsWith("MSSQLTool.QueryHistory", StringComparison.Ordinal))
                return LogModule.ExecutionHistory;

            // Metadata cache types are matched by prefix before the completion
            // namespace test.
            if (name.StartsWith("SqlMetadataCache", StringComparison.Ordinal)
                || name.StartsWith("MetadataPersistence", StringComparison.Ordinal)
                || name.StartsWith("MetadataSignature", StringComparison.Ordinal)
                || name.StartsWith("SnapshotObjectIndex", StringComparison.Ordinal)
                || name.StartsWith("SchemaChangeAnalyzer", StringComparison.Ordinal)
                || name.StartsWith("MetadataSnapshot", StringComparison.Ordinal))
                return LogModule.MetadataCache;

            if (ns.StartsWith("MSSQLTool.Completion", StringComparison.Ordinal))
                return LogModule.Completion;

            // The name tests from here on apply only outside the namespaces matched above. For
            // example, QueryTextX in MSSQLTool.Completion has already returned Completion.
            if (name.StartsWith("QueryText", StringComparison.Ordinal)
                || name.StartsWith("RecoveredTempFile", StringComparison.Ordinal))
                return LogModule.QueryTextHistory;

            if (name.StartsWith("Completion", StringComparison.Ordinal)
                || name.StartsWith("KeypressCommandFilter", StringComparison.Ordinal)
                || name.StartsWith("AsteriskExpansion", StringComparison.Ordinal))
                return LogModule.Completion;

            if (name.StartsWith("QueryHistory", StringComparison.Ordinal)
                || name.StartsWith("HistoryDatabaseMigration", StringComparison.Ordinal))
                return LogModule.ExecutionHistory;

            if (name.StartsWith("GridAccess", StringComparison.Ordinal)
                || name.StartsWith("ResultSet", StringComparison.Ordinal)
                || name.StartsWith("GridAnalytics", StringComparison.Ordinal))
                return LogModule.ResultGrid;

            if (name.StartsWith("QueryTemplate", StringComparison.Ordinal))
                return LogModule.QueryTemplates;

            return LogModule.General;
        }

        /// <summary>
        /// Skips this method's frame plus logger and forwarder frames, and looks at no more than 16
        /// frames. The first remaining outermost declaring type decides the module. It falls back to General
        /// when nothing qualifies.
        /// </summary>
        internal static LogModule ClassifyCaller()
        {
            try
            {
                // Skipping 1 drops ClassifyCaller's own frame, and false skips reading file and
                // line information.
                var stack = new StackTrace(1, false);
                for (int i = 0; i < stack.FrameCount && i < 16; i++)
                {
                    Type type = stack.GetFrame(i)?.GetMethod()?.DeclaringType;
                    // Async state machines and lambda closures are nested types: the outermost
                    // declaring type stands for them.
                    while (type?.DeclaringType != null) type = type.DeclaringType;
                    // Frames whose method has no declaring type yield null and are skipped like
                    // the logging types.
                    if (type == null || type == typeof(ModuleLogger)
                        || type == typeof(LogModuleCatalog) || IsForwarder(type))
                        continue;
                    return Classify(type);
                }
            }
            catch (Exception)
            {
                // Attribution is best-effort; failing to walk the stack must not
                // affect logging.
            }
            return LogModule.General;
        }
    }
}
