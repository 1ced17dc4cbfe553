using System;
using System.IO;
using System.Text;

namespace MayoPrompt.Services;

/// <summary>
/// Writes diagnostic entries to the profile's Logs folder. It never throws, because the crash
/// handlers in App call it while the application is already failing.
/// </summary>
public static class CrashLogger
{
    private static readonly object _gate = new();
    private static string _logDirectory = DefaultLogDirectory();

    public static void Initialize(string? logDirectory)
    {
        lock (_gate)
        {
            _logDirectory = logDirectory ?? DefaultLogDirectory();
        }
    }

    public static bool Log(string message, Exception? exception = null)
    {
        try
        {
            var entry = new StringBuilder()
                .Append(DateTimeOffset.UtcNow.ToString("O")).Append(' ').AppendLine(message);
            // Type and HResult identify the failure without copying user text from the message.
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                entry.Append("  ").Append(current.GetType().FullName)
                    .Append(" (0x").Append(current.HResult.ToString("X8")).AppendLine(")")
                    .AppendLine(current.StackTrace);
            }

            lock (_gate)
            {
                Directory.CreateDirectory(_logDirectory);
                File.AppendAllText(Path.Combine(_logDirectory, "MayoPrompt.log"), entry.ToString());
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string DefaultLogDirectory()
    {
        return Path.Combine(new SettingsService().BaseDirectory, "Logs");
    }
}
