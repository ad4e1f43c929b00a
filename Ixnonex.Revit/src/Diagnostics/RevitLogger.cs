using System.Text;

namespace Ixnonex.Revit.Diagnostics;

/// <summary>
/// Minimal, dependency-free diagnostic logger for the Revit panel runtime.
///
/// Writes UTF-8 lines to <c>logs.txt</c> next to the running add-in assembly, falling back to
/// <c>%LOCALAPPDATA%\Ixnonex\Revit\logs</c> and then the temp folder if that folder is not writable.
/// Logging must never throw or block the Revit UI thread; every write is best-effort.
///
/// The minimum level is read from the <c>IXNONEX_REVIT_LOG_LEVEL</c> environment variable (default: Information).
/// </summary>
internal static class RevitLogger
{
    private static readonly object Gate = new();
    /// <summary>
    /// Both values are read once, on first use of the class; changing the environment variable
    /// afterwards has no effect until the process restarts.
    /// </summary>
    private static readonly RevitLogLevel MinimumLevel = ResolveMinimumLevel();
    private static readonly string LogFilePath = ResolveLogFilePath();

    internal static string FilePath => LogFilePath;

    internal static void Trace(string message) => Write(RevitLogLevel.Trace, message, null);

    internal static void Debug(string message) => Write(RevitLogLevel.Debug, message, null);

    internal static void Info(string message) => Write(RevitLogLevel.Information, message, null);

    internal static void Warn(string message) => Write(RevitLogLevel.Warning, message, null);

    internal static void Error(string message, Exception? exception = null) => Write(RevitLogLevel.Error, message, exception);

    private static void Write(RevitLogLevel level, string message, Exception? exception)
    {
        // The explicit None test turns logging off whatever numeric position None holds in the
        // enum.
        if (level < MinimumLevel || MinimumLevel == RevitLogLevel.None)
        {
            return;
        }

        try
        {
            // Invariant culture keeps the timestamp format the same on every locale; the time is
            // local, not UTC.
            var builder = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" [")
                .Append(level.ToString().ToUpperInvariant())
                .Append("] ")
                .Append(message);
            if (exception is not null)
            {
                builder.Append(Environment.NewLine).Append(exception);
            }

            builder.Append(Environment.NewLine);
            // The lock serializes appends only within this process.
            lock (Gate)
            {
                // Each write opens and closes the file, so no handle stays open between messages.
                File.AppendAllText(LogFilePath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the caller (e.g. the Revit UI thread).
        }
    }

    private static string ResolveLogFilePath()
    {
        foreach (var candidateDirectory in CandidateLogDirectories())
        {
            try
            {
                Directory.CreateDirectory(candidateDirectory);
                var candidate = Path.Combine(candidateDirectory, "logs.txt");

                // Probe writability up front so a read-only install folder falls through to LocalAppData.
                using (File.Open(candidate, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                }

                return candidate;
            }
            catch
            {
                // Try the next candidate location.
            }
        }

        // This last fallback is not probed; if it is unwritable, every later write fails silently
        // inside Write.
        return Path.Combine(Path.GetTempPath(), "logs.txt");
    }

    private static RevitLogLevel ResolveMinimumLevel()
    {
        var configured = Environment.GetEnvironmentVariable("IXNONEX_REVIT_LOG_LEVEL");
        if (string.IsNullOrWhiteSpace(configured))
        {
            return RevitLogLevel.Information;
        }

        // Unknown names fall back to Information, but numeric strings also parse, even for values
        // outside the defined levels.
        return Enum.TryParse<RevitLogLevel>(configured.Trim(), ignoreCase: true, out var parsed)
            ? parsed
            : RevitLogLevel.Information;
    }

    private static IEnumerable<string> CandidateLogDirectories()
    {
        string? assemblyDirectory = null;
        try
        {
            // Location is empty for an assembly loaded from memory; that case is skipped below.
            assemblyDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
        catch
        {
            // Fall through to the LocalAppData candidate below.
        }

        if (!string.IsNullOrEmpty(assemblyDirectory))
        {
            yield return assemblyDirectory;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(localAppData, "Ixnonex", "Revit", "logs");
    }
}
