/*
 * Holds process-wide settings: platform-dependent paths for the INI file, migrations and logs,
 * plus the Serilog logging setup. DefaultLoggerFactory is built during type initialization with a
 * Debug minimum and a console sink, while MainLoggerFactory stays null until SetupLogging supplies
 * per-category rules. Each factory build replaces the global Serilog Log.Logger, so the latest
 * build wins. Set IsWindowsService, DetachFromTerminal and LogDirectory before calling
 * SetupLogging, since the sinks read them only while the factory is being built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Galvotra.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using System.Reflection;
using Serilog.Sinks.EventLog;

namespace Galvotra;

public static class AppConfig{
    public static Guid NodeGuid{ get; set; }

    public static string GetConfigFilePath(){
        // On Unix the file is /etc/galvotra/galvotra.ini; elsewhere it goes under the common
        // application data folder, and DoNotVerify returns that path even if the folder does not
        // exist.
        var dir = Environment.OSVersion.Platform == PlatformID.Unix ? "/etc" : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(dir, "galvotra", "galvotra.ini");
    }

    public static string GetMigrationsDirectory(){
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        // On Unix the path resolves beside the binary, e.g. /usr/bin/galvotra gives
        // /usr/bin/../share/galvotra/migrations.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            dir = Path.Combine(dir, "..", "share", "galvotra");
        return Path.Combine(dir, "migrations");
    }

    /// <summary>
    /// Used as the log file name and as the prefix of Event Log messages.
    /// </summary>
    public static string AppName{ get; } = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
    public static string LogDirectory{ get; set; } = GetDefaultLogDirectory();
    public static bool Verbose{ get; set; } = true;

    #region Logging
    private static bool isWindowsService = false;

    private static bool detachFromTerminal = false;

    public static bool DetachFromTerminal{
        get => detachFromTerminal;
        set{
            // A Windows service cannot be reattached to a terminal, so only turning detachment off
            // is rejected.
            if (!value &&  IsWindowsService)
                throw new InvalidOperationException("Windows services always must run detached from terminal.");
            detachFromTerminal = value;
        }
    }

    public static bool IsWindowsService{
        get => isWindowsService;
        set{
            if (value && !OperatingSystem.IsWindows())
                throw new InvalidOperationException("Cannot enable logging to Windows Event Log on a non-Windows OS");
            // Turning the service flag on forces detachment, so the console sink is skipped;
            // turning it off leaves detachment as it was.
            if (value)
                DetachFromTerminal = true;
            isWindowsService = value;
        }
    }

    private static string GetDefaultLogDirectory(){
        return Environment.OSVersion.Platform == PlatformID.Win32NT
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "galvotra", "logs")
            : "/var/log/galvotra";
    }

    /// <summary>
    /// Empty until SetupLogging, so the main logger starts with only the global Warning minimum.
    /// </summary>
    private static IEnumerable<LoggingRule> logRules = [];

    public static void SetupLogging(IEnumerable<LoggingRule> newRules){
        // The rules are stored before the factory is created because SetupMainLogging reads this
        // field while it builds.
        logRules = newRules;
        MainLoggerFactory = LoggerFactory.Create(SetupMainLogging);
    }

    private static void SetupMainLogging(ILoggingBuilder builder){
        // Configure Serilog
        var serilogConfig = new LoggerConfiguration()
            .MinimumLevel.Warning();

        // Each rule overrides the Warning floor for its source-context Key, either raising or
        // lowering it.
        foreach (var item in logRules)
            serilogConfig = serilogConfig.MinimumLevel.Override(item.Key, item.MinLevel);

        // Add file sink if LogDirectory is set
        if (!string.IsNullOrEmpty(LogDirectory))
            serilogConfig = serilogConfig.WriteTo.File(
                path: Path.Combine(LogDirectory, AppName + ".log"),
                restrictedToMinimumLevel: LogEventLevel.Information,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1L * 1024 * 1024 * 1024, retainedFileCountLimit: 31);

        // Add Windows Event Log sink when running as Windows service
        if (IsWindowsService)
            serilogConfig = serilogConfig.WriteTo.EventLog(source: "GALVOTRA", logName: "Application", manageEventSource: false,
                outputTemplate: AppName + " {SourceContext}: {Message}{NewLine}{Exception}", restrictedToMinimumLevel: LogEventLevel.Warning);

        // standardErrorFromLevel Verbose sends every console event to stderr rather than stdout.
        if (!DetachFromTerminal)
            serilogConfig = serilogConfig.WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                standardErrorFromLevel: LogEventLevel.Verbose);

        Log.Logger = serilogConfig.CreateLogger();

        // With no logger argument, AddSerilog ties the factory to the static Log.Logger assigned
        // just above.
        builder.AddSerilog();
    }

    /// <summary>
    /// Fallback used before SetupLogging: Debug minimum, with the console sink showing Information
    /// and above.
    /// </summary>
    private static void SetupDefaultLogging(ILoggingBuilder builder){
        var serilogConfig = new LoggerConfiguration()
            .MinimumLevel.Debug();

        if (IsWindowsService)
            serilogConfig = serilogConfig.WriteTo.EventLog(source: "GALVOTRA", logName: "Application", manageEventSource: false,
                outputTemplate: AppName + " {SourceContext}: {Message}{NewLine}{Exception}", restrictedToMinimumLevel: LogEventLevel.Warning);
        
        serilogConfig = serilogConfig.WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information,
            outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
            standardErrorFromLevel: LogEventLevel.Verbose);

        Log.Logger = serilogConfig.CreateLogger();
        builder.AddSerilog();
    }

    public static ILoggerFactory DefaultLoggerFactory{ get; } = LoggerFactory.Create(SetupDefaultLogging);
    public static ILoggerFactory? MainLoggerFactory{ get; private set; }

    public static ILogger<T> GetLogger<T>() => new DelayedLogger<T>();
    public static Microsoft.Extensions.Logging.ILogger GetLogger(string categoryName) => new DelayedLogger(categoryName);
    #endregion

    #region Configuration Files
    public static IConfigurationRoot Load(string? iniFilePath = null){
        // optional: true makes a missing file give an empty configuration instead of an exception;
        // a null path falls back to GetConfigFilePath.
        var builder = new ConfigurationBuilder().AddIniFile(iniFilePath ?? GetConfigFilePath(), optional: true);
        return builder.Build();
    }
    #endregion
}
