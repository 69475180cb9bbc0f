using System.IO;

namespace SolviLia.Services;

/// <summary>
/// Writes every handled exception to crash_log.txt in %LOCALAPPDATA%\SolviLia and tells the
/// app about the non-fatal ones.
/// </summary>
public static class CrashLogger
{
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SolviLia", "crash_log.txt");

    /// <summary>Raised for each non-fatal exception; may be raised off the UI thread.</summary>
    public static event Action<Exception>? NonFatalErrorOccurred;

    private static readonly object _lock = new();

    /// <summary>Never throws, so it is safe in catch blocks and global handlers.</summary>
    public static void Handle(Exception? ex, bool isFatal = false)
    {
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {(isFatal ? "FATAL" : "ERROR")} " +
                    $"{ex?.GetType().FullName ?? "(no exception)"}: {ex?.Message}{Environment.NewLine}" +
                    $"{ex?.StackTrace}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch { }

        if (isFatal || ex == null) return;
        try { NonFatalErrorOccurred?.Invoke(ex); }
        catch { }
    }
}
