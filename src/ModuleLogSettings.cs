/*
 * Holds a process-wide bitmask of which of nine log modules may write, one bit per module index.
 * Apply rebuilds it from the logging settings, ApplyMask sets it directly, and IsEnabled tests it.
 * Volatile reads and writes let a change made on one thread be seen by loggers on other threads.
 */
using System.Threading;

namespace MSSQLTool
{
    internal static class ModuleLogSettings
    {
        public const int ModuleCount = 9;
        /// <summary>
        /// All nine low bits set (2^9 - 1), so every module starts enabled.
        /// </summary>
        public const int AllModulesMask = 511;
        private static int enabledMask = AllModulesMask;

        internal static int CurrentMask => Volatile.Read(ref enabledMask);

        public static bool IsEnabled(LogModule module)
        {
            return (CurrentMask & MaskOf(module)) != 0;
        }

        internal static int MaskOf(LogModule module)
        {
            int index = (int)module;
            // Index 3 gives 8. An index outside 0 to 8, such as 9 or -1, falls back to bit 0 and
            // shares that bit with index 0.
            return index < 0 || index >= ModuleCount ? 1 : 1 << index;
        }

        internal static void ApplyMask(int mask)
        {
            // Bits above the ninth are dropped, so 1023 is stored as 511.
            Volatile.Write(ref enabledMask, mask & AllModulesMask);
        }

        internal static void Apply(SettingsManager.LoggingSettings settings)
        {
            // Null settings fall back to a default instance.
            settings = settings ?? new SettingsManager.LoggingSettings();
            int mask = 0;
            if (settings.logGeneral)
            {
                mask |= MaskOf(LogModule.General);
            }

            if (settings.logCompletion)
            {
                mask |= MaskOf(LogModule.Completion);
            }

            if (settings.logQueryTabs)
            {
                mask |= MaskOf(LogModule.QueryTabs);
            }

            if (settings.logQueryTextHistory)
            {
                mask |= MaskOf(LogModule.QueryTextHistory);
            }

            if (settings.logExecutionHistory)
            {
                mask |= MaskOf(LogModule.ExecutionHistory);
            }

            if (settings.logMetadataCache)
            {
                mask |= MaskOf(LogModule.MetadataCache);
            }

            if (settings.logResultGrid)
            {
                mask |= MaskOf(LogModule.ResultGrid);
            }

            if (settings.logQueryTemplates)
            {
                mask |= MaskOf(LogModule.QueryTemplates);
            }

            if (settings.logHighlight)
            {
                mask |= MaskOf(LogModule.Highlight);
            }

            Volatile.Write(ref enabledMask, mask);
        }
    }
}
