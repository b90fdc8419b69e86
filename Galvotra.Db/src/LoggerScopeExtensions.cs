/*
 * Extension methods returning a disposable that logs "prefix started." at the chosen level when
 * created and "prefix finished." when disposed, so a using block brackets the work in the log.
 */
using Microsoft.Extensions.Logging;

namespace Galvotra.Db;

/// <summary>
/// Logs "started" now and "finished" when disposed, like the woven [Log]/[LogDebug] aspects.
/// </summary>
internal static class LoggerScopeExtensions
{
    public static IDisposable LogTraceScope(this ILogger logger, string prefix) => new Scope(logger, LogLevel.Trace, prefix);

    public static IDisposable LogDebugScope(this ILogger logger, string prefix) => new Scope(logger, LogLevel.Debug, prefix);

    private sealed class Scope : IDisposable
    {
        private readonly ILogger logger;
        private readonly LogLevel level;
        private readonly string prefix;

        public Scope(ILogger logger, LogLevel level, string prefix)
        {
            (this.logger, this.level, this.prefix) = (logger, level, prefix);
            logger.Log(level, prefix + " started.");
        }

        /// <summary>
        /// Logs again on every Dispose call; nothing guards against a second call.
        /// </summary>
        public void Dispose() => logger.Log(level, prefix + " finished.");
    }
}
