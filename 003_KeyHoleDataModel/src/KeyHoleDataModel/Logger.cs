using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace KeyHoleDataModel
{
    public static class Logger
    {
        /// <summary>File names begin with this ("evlaren-YYYYMMDD.log").</summary>
        public const string FilePrefix = "evlaren-";

        /// <summary>Environment variable that overrides the log folder - checked first,
        /// always, ahead of everything else (e.g. for troubleshooting).</summary>
        public const string EnvLogDir = "EVLAREN_LOG_DIR";

        private static readonly object _lock = new();
        private static LogLevel _level = LogLevel.Info;
        private static readonly string _settingsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen");
        private static readonly string _settings = Path.Combine(_settingsFolder, "logger.json");
        private static Serilog.Core.Logger? _serilog;    // file + console, daily rolling
        private static ILoggerFactory? _msLoggerFactory; // console only, standard colors
        private static Microsoft.Extensions.Logging.ILogger? _msLogger;
        private static string? _logFolder;               // null = no working folder right now
        private static List<LogFileAttempt> _attempts = new();
        private static string? _writeError;
        private static IReadOnlyList<string>? _candidatesOverride;   // test/retry hook

        static Logger()
        {
            // An unreadable or unparsable settings file leaves the default Info level.
            try
            {
                // Trim quotes too, for old files written as JSON.
                if (File.Exists(_settings) &&
                    Enum.TryParse(File.ReadAllText(_settings).Trim(' ', '"', '\r', '\n'), out LogLevel l))
                    _level = l;
            }
            catch { }

            // Serilog reports its own sink failures here; recording one makes LogFileActive false
            // until RetryLogFile clears it.
            Serilog.Debugging.SelfLog.Enable(msg =>
            {
                // Only exceptions/failures, never the normal "... created" housekeeping.
                if (msg.IndexOf("Exception", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var first = msg.Split('\n')[0].Trim();
                    if (first != _writeError)
                    {
                        // Kept to 400 characters so a status display gets one bounded line.
                        _writeError = first.Length > 400 ? first[..400] : first;
                        RaiseStatusChanged();
                    }
                }
            });
            // Runs after the saved level is read, so the first sinks already use it.
            InitializeLogger();
        }

        // ------------------------------------------------------------------
        // Log-file folder: where the file lands, and why (or why not) each
        // candidate was rejected.
        // ------------------------------------------------------------------
        public static string? LogFolder => _logFolder;
        public static string? LogFilePath => _logFolder == null
            ? null : Path.Combine(_logFolder, $"{FilePrefix}{DateTime.Now:yyyyMMdd}.log");
        public static bool LogFileActive => _logFolder != null && _writeError == null;
        public static IReadOnlyList<LogFileAttempt> LogFileAttempts
        {
            get { lock (_lock) return _attempts.ToList(); }
        }
        /// <summary>Non-null if writes to the log file are failing (e.g. the drive was
        /// removed after startup); cleared by a retry.</summary>
        public static string? LogFileWriteError => _writeError;

        /// <summary>Where we'd write, in order.</summary>
        public static IReadOnlyList<string> LogFolderCandidates()
        {
            if (_candidatesOverride != null) return _candidatesOverride;
            var list = new List<string>();
            void Add(Environment.SpecialFolder f, params string[] sub)
            {
                var b = Environment.GetFolderPath(f);
                if (!string.IsNullOrEmpty(b)) list.Add(Path.Combine(new[] { b }.Concat(sub).ToArray()));
            }
            var env = Environment.GetEnvironmentVariable(EnvLogDir);
            // Variables inside the value are expanded, so "%TEMP%\xl" works.
            if (!string.IsNullOrWhiteSpace(env)) list.Add(Environment.ExpandEnvironmentVariables(env.Trim()));
            Add(Environment.SpecialFolder.ApplicationData, "EvlaRen");
            Add(Environment.SpecialFolder.LocalApplicationData, "EvlaRen", "logs");
            list.Add(Path.Combine(Path.GetTempPath(), "EvlaRen", "logs"));
            // Case-insensitive de-duplication keeps the first occurrence, so the order is kept and
            // a folder named twice is probed once. For example, the variable may point at the
            // ApplicationData folder.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Try the folder chain again (e.g. after a transient problem). Returns
        /// true if a working folder was found.</summary>
        public static bool RetryLogFile()
        {
            // Cleared before the rebuild so that LogFileActive can turn true again.
            _writeError = null;
            InitializeLogger();
            return _logFolder != null;
        }

        /// <summary>TEST SEAM: replace the candidate list (null = back to the real one),
        /// and retry. Lets tests exercise each fallback tier deterministically.</summary>
        public static void UseLogFolders(IReadOnlyList<string>? folders)
        {
            _candidatesOverride = folders;
            RetryLogFile();
        }

        /// <summary>What it takes to actually write a file here, not just create a folder:
        /// folder-level ACLs can let us create a directory yet deny writing inside it.
        /// Null when it worked.</summary>
        private static string? Probe(string? folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return "No folder";
                Directory.CreateDirectory(folder);
                var f = Path.Combine(folder, $"{FilePrefix}{DateTime.Now:yyyyMMdd}.log");
                // Append creates the day's file without truncating it, and the share flags let the
                // probe open it while a shared sink holds it open.
                using var _ = new FileStream(f, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                return null;
            }
            catch (UnauthorizedAccessException) { return "No permission to write there"; }
            catch (PathTooLongException) { return "The path is too long"; }
            catch (DirectoryNotFoundException) { return "The folder doesn't exist and can't be created"; }
            catch (IOException e) { return e.Message.Trim(); }
            catch (Exception e) { return $"{e.GetType().Name}: {e.Message.Trim()}"; }
        }

        public static event Action<LogLevel, string>? MessageLogged;
        /// <summary>Fires when the log file set-up state changes: a folder was chosen,
        /// nothing was writable, or a write started failing.</summary>
        public static event Action? LogFileStatusChanged;

        private static void RaiseStatusChanged()
        {
            // Subscriber exceptions are swallowed so that set-up and the Serilog self-log callback
            // never throw.
            try { LogFileStatusChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// (Re)builds the sinks from the working folder this process settles on, trying each
        /// candidate in order and taking the first one that can actually take a write.
        /// Serilog takes the folder at construction, so a fallback needs a rebuild rather than
        /// just a new pointer.
        /// </summary>
        private static void InitializeLogger()
        {
            lock (_lock)
            {
                var attempts = new List<LogFileAttempt>();
                string? chosen = null;
                // Stops at the first folder that takes a write, so attempts hold every failure
                // plus at most one success.
                foreach (var folder in LogFolderCandidates())
                {
                    var problem = Probe(folder);
                    attempts.Add(new LogFileAttempt(folder, problem == null, problem));
                    if (problem == null) { chosen = folder; break; }
                }
                // Replaced as a whole under the lock; LogFileAttempts hands out copies.
                _attempts = attempts;
                _logFolder = chosen;

                // Still set a console sink
                try
                {
                    var cfg = new LoggerConfiguration()
                        .MinimumLevel.Is(MapToSerilogLevel(_level))
                        .Enrich.FromLogContext()
                        .WriteTo.Console();

                    if (chosen != null)
                    {
                        // With daily rolling, Serilog puts yyyyMMdd before ".log", which gives the
                        // same name that Probe and LogFilePath build. Fourteen retained files keep
                        // about two weeks.
                        cfg = cfg.WriteTo.File(
                            path: Path.Combine(chosen, FilePrefix + ".log"),
                            rollingInterval: RollingInterval.Day,
                            rollOnFileSizeLimit: false,
                            shared: true,
                            retainedFileCountLimit: 14,
                            outputTemplate: "{Timestamp:O} [{Level}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 1L * 1024 * 1024 * 1024 // 1GB
                        );
                    }

                    // Rebuild the sink stack against the folder we settled on.
                    try { _serilog?.Dispose(); } catch { }
                    _serilog = cfg.CreateLogger();

                    try { _msLoggerFactory?.Dispose(); } catch { }
                    _msLoggerFactory = LoggerFactory.Create(builder =>
                    {
                        builder.SetMinimumLevel(MapToMsLogLevel(_level));
                        builder.AddConsole();
                    });
                    _msLogger = _msLoggerFactory.CreateLogger("KeyHole");
                }
                catch (Exception e)
                {
                    // Couldn't stand logging up at all.
                    _logFolder = null;
                    // Appends to the list that was just published, so readers see the set-up
                    // failure after the folder attempts.
                    _attempts.Add(new LogFileAttempt(chosen ?? "(logging set-up)", false,
                                                     $"{e.GetType().Name}: {e.Message}"));
                }
            }

            // A count above one means earlier candidates failed. For example, 3 attempts log
            // "tried 2 other folder(s) first".
            if (_logFolder != null)
                _serilog?.Information("Log file opened in {Folder}{Fallback}", _logFolder,
                    _attempts.Count > 1 ? $" (fallback - tried {_attempts.Count - 1} other folder(s) first)" : "");
            // Raised on every rebuild, including one caused by SetLevel.
            RaiseStatusChanged();
        }

        public static LogLevel Level
        {
            get => _level;
            set => SetLevel(value);
        }

        public static void SetLevel(LogLevel level)
        {
            lock (_lock)
            {
                _level = level;
                try
                {
                    Directory.CreateDirectory(_settingsFolder);
                    // Saved as the enum name, which the static constructor reads back with
                    // TryParse.
                    File.WriteAllText(_settings, level.ToString());
                }
                catch { }
            }
            // Rebuild so the new minimum level takes effect on both sinks.
            InitializeLogger();
        }

        public static void Log(LogLevel level, string message)
        {
            try
            {
                // Relies on the numeric order Debug < Info < Warning < Error.
                if (level < _level) return;

                // Keep your UI event – it gets the raw text
                MessageLogged?.Invoke(level, message);

                // Under the lock that rebuilds the sinks, so no message goes to a disposed one.
                lock (_lock)
                {
                    _msLogger?.Log(MapToMsLogLevel(level), message);
                    _serilog?.Write(MapToSerilogLevel(level), message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Values outside the four defined levels are logged as Information.
        /// </summary>
        private static LogEventLevel MapToSerilogLevel(LogLevel l) => l switch
        {
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Info => LogEventLevel.Information,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            _ => LogEventLevel.Information,
        };

        /// <summary>
        /// Same fallback as the Serilog mapping, so both sinks agree.
        /// </summary>
        private static Microsoft.Extensions.Logging.LogLevel MapToMsLogLevel(LogLevel l) => l switch
        {
            LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            LogLevel.Info => Microsoft.Extensions.Logging.LogLevel.Information,
            LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            _ => Microsoft.Extensions.Logging.LogLevel.Information,
        };
    }
}
