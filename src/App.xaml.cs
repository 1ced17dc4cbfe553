/*
 * Starts the WPF application in one of three modes chosen from the command line. The modes are a
 * self-test that writes a JSON result under the temp directory and exits, a QA run kept in a
 * validated temp subdirectory with its own mutex name, and a normal run that may open a script
 * path. Argument parsing runs before CrashLogger.Initialize because a QA profile decides the log
 * folder. The named mutex is taken before the main window is built, OnExit releases it, and three
 * handlers send unhandled exceptions to CrashLogger.
 */
using System.Windows;

namespace MayoPrompt;

public partial class App : Application
{
    private const string ProductionMutexName = @"Local\ZaldeRo.MayoPrompt.SingleInstance";
    private const string QaProfilePrefix = "MayoPrompt-QA-";

    /// <summary>
    /// Stays null when startup returns before the mutex is created, as in self-test or argument
    /// errors; otherwise it is held for the whole process lifetime.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    /// <summary>
    /// Set only through the deconstruction in OnStartup; it stays null unless the first argument is
    /// --qa-profile.
    /// </summary>
    internal static string? ProfileDirectoryOverride { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The handlers are attached before any mode runs so that exceptions from every later step
        // reach them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        if (e.Args.Length > 0 &&
            string.Equals(e.Args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
        {
            string resultPath = e.Args.Length > 1
                ? Path.GetFullPath(e.Args[1])
                : Path.Combine(
                    Path.GetTempPath(),
                    $"MayoPrompt-self-test-{Environment.ProcessId}.json");
            // A trailing separator is appended so a sibling folder cannot pass the prefix test:
            // with root C:\Temp\, the path C:\Temp2\r.json is rejected with exit code 3, while
            // nested paths under the root are accepted.
            string tempRoot = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!resultPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(resultPath), ".json",
                    StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = 3;
                Shutdown(exitCode: 3);
                return;
            }
            // OnStartup is async void, so awaiting here keeps the dispatcher running while the
            // runner works, and its result becomes the process exit code.
            int exitCode = await Services.SelfTestRunner.RunAsync(resultPath);
            Environment.ExitCode = exitCode;
            Shutdown(exitCode: exitCode);
            return;
        }

        string? explicitScript;
        string mutexName;
        try
        {
            (ProfileDirectoryOverride, explicitScript, mutexName) = ParseStartupArguments(e.Args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "MayoPrompt", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.ExitCode = 4;
            Shutdown(exitCode: 4);
            return;
        }

        Services.CrashLogger.Initialize(
            ProfileDirectoryOverride is null
                ? null
                : Path.Combine(ProfileDirectoryOverride, "Logs"));

        // The mutex is requested already owned; createdNew is false when another process holds
        // this name. Each QA profile gets a distinct name, so it does not collide with the
        // production instance.
        _singleInstanceMutex = new Mutex(true, mutexName, out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "MayoPrompt is already running.",
                "MayoPrompt",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(exitCode: 2);
            return;
        }

        var window = new MainWindow();
        if (explicitScript is not null)
        {
            window.QueueStartupPath(explicitScript);
        }

        MainWindow = window;
        window.Show();
    }

    private static (string? ProfileDirectory, string? ExplicitScript, string MutexName)
        ParseStartupArguments(IReadOnlyList<string> arguments)
    {
        if (arguments.Count == 0)
        {
            return (null, null, ProductionMutexName);
        }

        if (!arguments[0].Equals("--qa-profile", StringComparison.OrdinalIgnoreCase))
        {
            // Any first argument other than --qa-profile is treated as a script path, and the
            // remaining arguments are ignored.
            return (null, arguments[0], ProductionMutexName);
        }

        if (arguments.Count is not (2 or 3))
        {
            throw new ArgumentException(
                "The private QA profile option requires one profile path and, optionally, one script path.");
        }

        string profileDirectory = ValidateQaProfileDirectory(arguments[1]);
        string profileName = Path.GetFileName(profileDirectory);
        // The validation already guaranteed the prefix, so this slice is the 32-digit GUID, giving
        // each profile its own mutex name.
        string profileId = profileName[QaProfilePrefix.Length..];
        string? explicitScript = arguments.Count == 3 ? arguments[2] : null;
        return (
            profileDirectory,
            explicitScript,
            @"Local\ZaldeRo.MayoPrompt.QA." + profileId);
    }

    private static string ValidateQaProfileDirectory(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            throw new ArgumentException("The private QA profile path is missing.");
        }

        string selected;
        try
        {
            // Trailing separators are trimmed so that GetFileName returns the folder name instead
            // of an empty string.
            selected = Path.GetFullPath(candidate)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception)
            when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ArgumentException("The private QA profile path is invalid.", exception);
        }

        string temporaryRoot = Path.GetFullPath(Path.GetTempPath())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The temp root must be a fully qualified local path and not a UNC share, otherwise the
        // parent comparison below would mean nothing.
        if (!Path.IsPathFullyQualified(temporaryRoot) ||
            temporaryRoot.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new ArgumentException("The Windows temporary directory is not a canonical local path.");
        }
        string? parent = Path.GetDirectoryName(selected);
        string name = Path.GetFileName(selected);
        string profileId = name.StartsWith(QaProfilePrefix, StringComparison.Ordinal)
            ? name[QaProfilePrefix.Length..]
            : string.Empty;
        // Parent equality allows only a direct child of temp. A name without the prefix yields an
        // empty id, which TryParseExact rejects, and format N requires 32 hex digits without
        // hyphens.
        if (!string.Equals(parent, temporaryRoot, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(profileId, "N", out _))
        {
            throw new ArgumentException(
                "The private QA profile must be a direct child of the Windows temporary directory named MayoPrompt-QA-<GUID>.");
        }

        try
        {
            // CreateDirectory also succeeds when the folder exists, so the attribute check after
            // it rejects a link or junction that was already at the path.
            Directory.CreateDirectory(selected);
            FileAttributes attributes = File.GetAttributes(selected);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArgumentException(
                    "The private QA profile cannot be a symbolic link or directory junction.");
            }
        }
        catch (ArgumentException)
        {
            // Rethrown unchanged so the reparse-point message reaches the caller as is.
            throw;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException(
                "The private QA profile could not be created safely.",
                exception);
        }

        return selected;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch (ApplicationException)
        {
            // The mutex was never owned, for example when a second process is
            // shutting itself down after discovering that another one exists.
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Log reports whether a log file was saved, and the message shown is chosen from that
        // result.
        string message = Services.CrashLogger.Log("UI thread exception", e.Exception)
            ? "MayoPrompt encountered a problem and saved a diagnostic log. The application will close."
            : "MayoPrompt encountered a problem and will close.";
        MessageBox.Show(
            message,
            "MayoPrompt",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled stops WPF's default crash; the application then shuts down
        // itself with exit code -1.
        e.Handled = true;
        Shutdown(exitCode: -1);
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not always an Exception, in which case the cast passes null to Log.
        Services.CrashLogger.Log("Unhandled application exception", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        Services.CrashLogger.Log("Unobserved task exception", e.Exception);
        // The exception is marked as observed after logging, so the task scheduler treats it as
        // handled.
        e.SetObserved();
    }
}
