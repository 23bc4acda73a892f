/*
 * Exposes completion, candidate filtering and signature help through an interface with no UI
 * types. One shared instance implements it, and its three methods forward their arguments
 * unchanged to the static SqlCompletionAnalyzer methods. The class keeps no state of its own.
 */
using System.Collections.Generic;

namespace MSSQLTool.Completion
{
    /// <summary>
    /// SSMS/SSDT の言語サービスに相当する UI 非依存インターフェース。
    /// </summary>
    internal interface ISqlLanguageService
    {
        List<CompletionItem> Complete(CompletionContext context, MetadataSnapshot metadata);
        List<CompletionItem> Filter(List<CompletionItem> candidates, string prefix, bool explicitRequest);
        string[] SignatureHelp(string target, int argumentIndex);
    }

    internal sealed class SqlLanguageService : ISqlLanguageService
    {
        /// <summary>
        /// A single stateless instance serves all callers, because every call only forwards to the
        /// analyzer.
        /// </summary>
        internal static ISqlLanguageService Instance { get; } = new SqlLanguageService();

        public List<CompletionItem> Complete(CompletionContext context, MetadataSnapshot metadata)
            => SqlCompletionAnalyzer.BuildCandidates(context, metadata);

        public List<CompletionItem> Filter(List<CompletionItem> candidates, string prefix, bool explicitRequest)
            => SqlCompletionAnalyzer.FilterCandidates(candidates, prefix, explicitRequest);

        public string[] SignatureHelp(string target, int argumentIndex)
            => SqlCompletionAnalyzer.BuiltInSignatureVariants(target, argumentIndex);
    }
}
