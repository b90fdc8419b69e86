/*
 * A record pairing a string key with a minimum Serilog event level.
 */
using Serilog.Events;

namespace Galvotra.Logging;

public record LoggingRule(string Key, LogEventLevel MinLevel);
