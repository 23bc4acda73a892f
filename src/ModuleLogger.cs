/*
 * Wraps an NLog logger so each message must pass two gates before it is written: the logger's own
 * level check and the module bitmask in ModuleLogSettings. A plain wrapper works out the module on
 * each call through LogModuleCatalog.ClassifyCaller. One made by For carries a fixed module and
 * skips that lookup. Implicit conversions let the wrapper and the raw logger stand in for each
 * other, and every level method funnels into Write.
 */
using System;
using NLog;

namespace MSSQLTool
{
    internal sealed class ModuleLogger
    {
        private static readonly object[] NoArguments = Array.Empty<object>();
        private readonly Logger inner;
        /// <summary>
        /// Null for wrappers made by the public constructor or the implicit conversion; set only
        /// through For.
        /// </summary>
        private readonly LogModule? fixedModule;

        public ModuleLogger(Logger inner)
        {
            this.inner = inner;
        }

        private ModuleLogger(Logger inner, LogModule module)
        {
            this.inner = inner;
            fixedModule = module;
        }

        public static implicit operator ModuleLogger(Logger logger)
        {
            // A null logger converts to a null wrapper rather than to one wrapping null.
            return logger == null ? null : new ModuleLogger(logger);
        }

        public static implicit operator Logger(ModuleLogger logger)
        {
            return logger?.inner;
        }

        public ModuleLogger For(LogModule module)
        {
            // Shares the same inner logger; a wrapper around a null logger yields one that drops
            // everything.
            return new ModuleLogger(inner, module);
        }

        public bool IsEnabled(LogLevel level)
        {
            // Any exception from the level check is reported as disabled instead of reaching the
            // caller.
            try
            {
                return inner != null && inner.IsEnabled(level);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Debug(string message) => Write(LogLevel.Debug, null, message, NoArguments);
        public void Debug(string message, params object[] args) => Write(LogLevel.Debug, null, message, args);
        public void Debug(Exception exception, string message) => Write(LogLevel.Debug, exception, message, NoArguments);
        public void Debug(Exception exception, string message, params object[] args) => Write(LogLevel.Debug, exception, message, args);
        public void Info(string message) => Write(LogLevel.Info, null, message, NoArguments);
        public void Info(string message, params object[] args) => Write(LogLevel.Info, null, message, args);
        public void Info(Exception exception, string message) => Write(LogLevel.Info, exception, message, NoArguments);
        public void Info(Exception exception, string message, params object[] args) => Write(LogLevel.Info, exception, message, args);
        public void Warn(string message) => Write(LogLevel.Warn, null, message, NoArguments);
        public void Warn(string message, params object[] args) => Write(LogLevel.Warn, null, message, args);
        public void Warn(Exception exception, string message) => Write(LogLevel.Warn, exception, message, NoArguments);
        public void Warn(Exception exception, string message, params object[] args) => Write(LogLevel.Warn, exception, message, args);
        public void Error(string message) => Write(LogLevel.Error, null, message, NoArguments);
        public void Error(string message, params object[] args) => Write(LogLevel.Error, null, message, args);
        public void Error(Exception exception, string message) => Write(LogLevel.Error, exception, message, NoArguments);
        public void Error(Exception exception, string message, params object[] args) => Write(LogLevel.Error, exception, message, args);

        private void Write(LogLevel level, Exception exception, string message, object[] args)
        {
            Logger logger = inner;
            if (logger == null)
            {
                return;
            }

            // The level is tested before the module, so caller classification is only reached for
            // messages whose level is on. A failing level check drops the message.
            bool enabled;
            try
            {
                enabled = logger.IsEnabled(level);
            }
            catch (Exception)
            {
                return;
            }

            if (!enabled)
            {
                return;
            }

            LogModule? module = fixedModule;
            // With no fixed module, the module comes from ClassifyCaller on every call.
            if (!ModuleLogSettings.IsEnabled(module ?? LogModuleCatalog.ClassifyCaller()))
            {
                return;
            }

            // Null args are treated as empty. With no exception and no arguments, the overload
            // taking only the message is used; otherwise the one taking an exception and an
            // argument array is used.
            object[] values = args ?? NoArguments;
            if (exception == null && values.Length == 0)
            {
                logger.Log(level, message);
            }
            else
            {
                logger.Log(level, exception, message, values);
            }
        }
    }
}
