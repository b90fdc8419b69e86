/*
 * Logs through a logger from AppConfig.MainLoggerFactory once that factory exists, and until then
 * through one from AppConfig.DefaultLoggerFactory. Every call re-checks for the main factory, so
 * the switch happens on the first call after it is set. The generic subclass uses the type's full
 * name as its category.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Galvotra.Logging;

class DelayedLogger(string categoryName) : ILogger
{
    public string CategoryName => categoryName;

    ILogger? logger;
    ILogger ActualLogger
    {
        get
        {
            if (logger == null)
            {
                if (AppConfig.MainLoggerFactory == null)
                    return null!;
                logger = AppConfig.MainLoggerFactory.CreateLogger(CategoryName);
                // Once the main logger is cached, the fallback is dropped, and ActualLogger never
                // returns null again.
                DefaultLogger = null!;
            }
            return logger;
        }
    }

    ILogger? fallback;
    ILogger DefaultLogger
    {
        get => fallback ??= AppConfig.DefaultLoggerFactory.CreateLogger(CategoryName);
        set => fallback = value;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (ActualLogger != null)
            ActualLogger.Log(logLevel, eventId, state, exception, formatter);
        else
            DefaultLogger.Log(logLevel, eventId, state, exception, formatter);
    }
    /// <summary>
    /// While there is no main factory, every level counts as enabled.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => ActualLogger == null || ActualLogger.IsEnabled(logLevel);
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => ActualLogger?.BeginScope(state) ?? DefaultLogger.BeginScope(state);
}
class DelayedLogger<T>() : DelayedLogger(typeof(T).FullName!), ILogger<T>;
