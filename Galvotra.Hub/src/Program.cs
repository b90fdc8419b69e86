/*
 * Starts the hub process. It parses the command line, loads the configuration file and records the
 * node GUID, builds logging rules from the [log] section, and picks a NATS client when a [nats]
 * section exists or a Postgres database otherwise. It then runs a Hub on that data source until
 * Run completes. Usage, parse and configuration errors give exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.CommandLine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Galvotra.Logging;
using Galvotra.Nats;
using Galvotra.Db;


namespace Galvotra;

static partial class Program
{
    static readonly Microsoft.Extensions.Logging.ILogger logger = AppConfig.GetLogger<Hub>();

    /// <summary>
    /// Matches "server" plus a number with no leading zero: "server1" and "server12" match, while
    /// "server0", "server01" and "server" do not.
    /// </summary>
    [GeneratedRegex("^server[1-9][0-9]*$")]
    private static partial Regex GenerateServerRegex();
    static readonly Regex serverRegex = GenerateServerRegex();
    static readonly System.Threading.ManualResetEventSlim stopRequested = new();

    /// <summary>
    /// Logs each non-empty error, then the usage line, and returns 1 so a caller can pass it
    /// straight back as Main's exit code.
    /// </summary>
    static int Usage(params IEnumerable<string> errors)
    {
        string appName = System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        foreach (string err in errors)
        {
            if (!String.IsNullOrEmpty(err))
                logger.LogError("{appName}: {usageErrText}", appName, err);
        }
        logger.LogError("Usage: {appName} [-v] [-f configfile]", appName);
        return 1;
    }
    /// <summary>
    /// Returns the process exit code: 0 after a normal run or a check-only pass, 1 on usage or
    /// configuration errors, or whatever the help or version action returns.
    /// </summary>
    static int Main(string[] args)
    {
        // Installed before anything else so that exceptions thrown while parsing or loading
        // configuration still reach the log.
        SetupGlobalExceptionHandling();
        var configFileOption = new Option<System.IO.FileInfo>("-f", "--configfile")
        {
            Description = "Configuration file path",
            DefaultValueFactory = _ => new System.IO.FileInfo(AppConfig.GetConfigFilePath())
        };
        var checkOnlyOption = new Option<bool>("-n", "--check-only")
        {
            Description = "Do not start, just check configuration file",
            DefaultValueFactory = _ => false
        };
        var verboseOption = new Option<bool>("-v", "--verbose")
        {
            Description = "Prints internal stuff on console",
            DefaultValueFactory = _ => false
        };
        var cmdLine = new RootCommand("GALVOTRA data hub")
        {
            configFileOption,
            checkOnlyOption,
            verboseOption,
        };
        // Bundling lets "-vn" be read as "-v -n".
        var parseConfig = new ParserConfiguration() { EnablePosixBundling = true };
        ParseResult parseResult = cmdLine.Parse(args, parseConfig);
        // All parse errors are joined into one newline-separated message, so Usage logs them as a
        // single entry.
        if (parseResult.Errors.Count > 0)
        {
            return Usage(string.Join(Environment.NewLine,
                                     parseResult.Errors.Select(pe => pe.Message)));
        }
        // -h (--help, -?) and --version print their text instead of starting the hub.
        if (parseResult.Action is not null)
            return parseResult.Invoke();
        bool checkOnly = parseResult.GetValue(checkOnlyOption);
        Galvotra.IHubDataSource dataSource;
        try
        {
            Microsoft.Extensions.Configuration.IConfigurationRoot config = AppConfig.Load(parseResult.GetValue(configFileOption).FullName);
            // A missing node_guid gives a fresh random GUID on every start. A value that cannot be
            // converted to a Guid throws and ends in the catch below.
            AppConfig.NodeGuid = config.GetSection("local").GetValue<Guid>("node_guid", Guid.NewGuid());
            var logSec = config.GetSection("log");
            if (logSec.Exists())
            {
                var loggingRules = new Dictionary<string, LoggingRule>();
                Microsoft.Extensions.Configuration.IConfigurationSection[] logKeys = logSec.GetChildren().ToArray();
                foreach (Microsoft.Extensions.Configuration.IConfigurationSection logKey in logKeys)
                {
                    // Configuration keys can themselves hold ':' (for example "Galvotra:Nats"), so
                    // one ':' gives "area:property" and more than two parts or an empty part is
                    // rejected. "Nats" alone means the property "level".
                    string[] keyWords = logKey.Key.Split(':');
                    if (keyWords.Any(x => String.IsNullOrWhiteSpace(x)) || keyWords.Length > 2)
                    {
                        logger.LogWarning("ignoring invalid log configuration key {key}", logKey.Key);
                        continue;
                    }
                    string key = keyWords[0];
                    // "Nats = Debug" gives key "Nats" and prop "level", while "Nats:level = Debug"
                    // gives the same pair.
                    string prop = keyWords.Length > 1 ? keyWords[1] : "level";
                    if (prop == "level")
                    {
                        if (!Enum.TryParse(logKey.Value, ignoreCase: true, out LogEventLevel level))
                        {
                            logger.LogWarning("ignoring log level for {key}: {value}", logKey.Key, logKey.Value);
                            continue;
                        }
                        LoggingRule rule;
                        // When the same area appears twice, the later level replaces the earlier
                        // one. The `with` copy keeps the rule's other fields.
                        if (loggingRules.TryGetValue(key, out LoggingRule existingRule))
                        {
                            rule = existingRule with { MinLevel = level };
                        }
                        else
                        {
                            rule = new LoggingRule(key, level);
                        }
                        loggingRules[key] = rule;
                    }
                    else
                    {
                        // Only the "level" property is recognised. Any other property name is
                        // warned about and skipped.
                        logger.LogWarning("ignoring invalid log configuration key {key}", logKey.Key);
                    }
                }
                // SetupLogging runs only when a [log] section exists.
                AppConfig.SetupLogging([.. loggingRules.Values]);
            }
            var nats = config.GetSection("nats");
            if (nats.Exists())
            {
                // Json.TargetIsPostgres is a global switch, set here for NATS and in the else
                // branch for the database, so it always matches the chosen data source.
                Json.TargetIsPostgres = false;
                string natsLogin = nats.GetValue("login", "galvotra");
                string natsPassword = nats.GetValue("password", "");
                // The default policy is AsDefined. Parsing ignores case, and a name that does not
                // parse stops startup with exit code 1.
                string connPolicyStr = nats.GetValue("conn_policy", nameof(ServerConnPolicy.AsDefined))!;
                if (!Enum.TryParse(connPolicyStr, true, out ServerConnPolicy connPolicy))
                {
                    logger.LogCritical("invalid NATS server connection policy: {policy}", connPolicyStr);
                    return 1;
                }
                List<Uri> natsUris = [];
                bool natsCfgError = false;
                // Servers are sorted by number, not by key text, so "server10" comes after
                // "server2". A number too large for int makes int.Parse throw, which the catch
                // below turns into exit code 1.
                var natsServers = from pair in nats.GetChildren()
                                  where serverRegex.IsMatch(pair.Key)
                                  let num = int.Parse(pair.Key["server".Length..])
                                  orderby num
                                  select (num: num, pair.Value);
                foreach ((int num, string? uriStr) in natsServers)
                {
                    // Each line must be an absolute URI with the "nats" scheme and a non-empty
                    // host. The loop keeps going after a bad line so that every bad line is logged
                    // before startup stops.
                    if (!Uri.TryCreate(uriStr, UriKind.Absolute, out Uri? uri) || uri.Scheme != "nats" || string.IsNullOrEmpty(uri.Host))
                    {
                        natsCfgError = true;
                        logger.LogCritical("invalid NATS server{num} line in [nats] section", num);
                        continue;
                    }
                    natsUris.Add(uri);
                }
                if (natsCfgError)
                {
                    return 1;
                }
                // The localhost default is used only when there are no serverN keys at all, not
                // when every line was invalid, because that case has already returned.
                if (natsUris.Count == 0)
                {
                    natsUris.Add(new Uri("nats://127.0.0.1:4222"));
                    logger.LogWarning("no NATS servers configured, using default: {uri}", natsUris[0]);
                }
                for (int i = 0; i < natsUris.Count; i++)
                {
                    var builder = new UriBuilder(natsUris[i]) { UserName = natsLogin, Password = natsPassword };
                    natsUris[i] = builder.Uri;
                }
                dataSource = new GalvotraNats(natsUris, clusterOutConnPolicy: connPolicy);
            }
            else
            {
                Json.TargetIsPostgres = true;
                var db = config.GetSection("db");
                // With no [db] section, every GetValue returns its default. A port outside 0–65535
                // fails the ushort conversion and exits through the catch.
                dataSource = new Database(address: db.GetValue("address", "127.0.0.1"),
                                             port: db.GetValue<ushort>("port", 5432),
                                           dbname: db.GetValue("dbname", "galvotra"),
                                            login: db.GetValue("login", "galvotra"),
                                         password: db.GetValue("password", "galvotra"));
            }
        }
        catch (Exception e)
        {
            // Covers every failure above, including a missing or unreadable file and failed
            // conversions.
            logger.LogCritical(e, "Configuration loading failed");
            return 1;
        }
        // Check-only still constructs the data source before exiting with 0, so constructor-time
        // errors are caught by the check.
        if (checkOnly)
            return 0;
        // This blocks the main thread until Hub.Run finishes. stopRequested is the signal that the hub
        // receives for stopping.
        Task.Run((new Hub(dataSource, stopRequested)).Run).GetAwaiter().GetResult();
        // The null-conditional covers a logger factory that was never created. Disposing it lets
        // buffered log output be written before exit.
        AppConfig.MainLoggerFactory?.Dispose();
        return 0;
    }
    static void SetupGlobalExceptionHandling()
    {
        // Logs the same unhandled exception at both Trace and Critical level.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            var ex = (Exception)args.ExceptionObject;
            var logger = AppConfig.GetLogger("UnhandledException");
            logger.LogTrace(ex, "Необработанное исключение в домене: {Message}", ex.Message);
            logger.LogCritical(ex, "Необработанное исключение в домене: {Message}", ex.Message);
        };
        // Logs exceptions from tasks that faulted but were never awaited or observed.
        TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            AppConfig.GetLogger("UnobservedTask").LogError(args.Exception, "Unobserved task exception");
        };
    }
}
