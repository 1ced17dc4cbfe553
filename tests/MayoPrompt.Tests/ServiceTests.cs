/*
 * Tests for the document, settings, crash-log, bounded-read and self-test services. Each test gets
 * a fresh, uniquely named temp folder from the constructor and writes its files there. Dispose
 * deletes that folder afterwards. Most tests save or write a file, then read it back through a
 * service and check the result or the exception thrown.
 */
using System.Text.Json;
using MayoPrompt.Models;
using MayoPrompt.Services;
using Xunit;

// CrashLogger is static and the self-test points it at its own folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MayoPrompt.Tests;

public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. xUnit builds a new instance for each
    /// test, so no two tests share a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "MayoPrompt-tests-" + Guid.NewGuid().ToString("N"));

    public ServiceTests()
    {
        Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
        // Recursive delete also removes the log files and corrupt autosave copies that tests leave
        // behind.
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task SelfTestPassesEveryCheckThatThisPlatformAllows()
    {
        string reportPath = Path.Combine(_folder, "self-test.json");

        int exitCode = await SelfTestRunner.RunAsync(reportPath);

        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(reportPath));
        // The report's Failures property is read as an array of strings, and each entry names one
        // failed check.
        string[] failures = report.RootElement.GetProperty("Failures").EnumerateArray()
            .Select(failure => failure.GetString()!).ToArray();
        // Linux lets a file that another stream holds open be moved, so the two lock checks
        // can only pass on Windows.
        string[] expected = OperatingSystem.IsWindows()
            ? []
            :
            [
                "Check failed: future autosave remains protected when quarantine is temporarily blocked",
                "Check failed: future settings cannot be overwritten when quarantine is temporarily blocked",
            ];
        Assert.Equal(expected, failures);
        // The exit code is 0 only when no check is expected to fail, and 1 otherwise.
        Assert.Equal(expected.Length == 0 ? 0 : 1, exitCode);
    }

    [Fact]
    public async Task MayoScriptsFromANewerVersionAreRefusedAndUntitledOnesTakeTheFileName()
    {
        var service = new DocumentService();
        string newer = Path.Combine(_folder, "newer.mayo");
        // The loader is expected to refuse FormatVersion 2 and throw InvalidDataException.
        File.WriteAllText(newer, "{\"FormatVersion\":2,\"PlainText\":\"later\"}");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.LoadAsync(newer));

        string untitled = Path.Combine(_folder, "Opening remarks.mayo");
        // The JSON has no Title, so the title comes from the file name without its extension:
        // "Opening remarks.mayo" gives "Opening remarks".
        File.WriteAllText(untitled, "{\"FormatVersion\":1,\"PlainText\":\"Hello\"}");
        PromptDocumentData loaded = await service.LoadAsync(untitled);
        Assert.Equal("Opening remarks", loaded.Title);
        Assert.Equal("Hello", loaded.PlainText);
    }

    [Fact]
    public void UnsavedWorkComesBackFromTheAutosave()
    {
        var service = new SettingsService(_folder);
        // Only Rtf is set, and PlainText is expected to come from it: the control words and braces
        // in "Unsaved {\i line}." leave "Unsaved line.".
        service.SaveAutosave(new PromptDocumentData { Title = "Draft", Rtf = @"{\rtf1\ansi Unsaved {\i line}.}" });

        PromptDocumentData? restored = service.LoadAutosave();

        Assert.NotNull(restored);
        Assert.Equal("Draft", restored.Title);
        Assert.Equal("Unsaved line.", restored.PlainText);
        // ClearAutosave reports true for the autosave it removed, and after that no autosave
        // loads.
        Assert.True(service.ClearAutosave());
        Assert.Null(service.LoadAutosave());

        // A corrupt autosave last written long ago is still kept aside, not pruned at once.
        File.WriteAllText(service.AutosavePath, "{ not json");
        // The file is backdated eight days.
        File.SetLastWriteTimeUtc(service.AutosavePath, DateTime.UtcNow.AddDays(-8));
        Assert.Null(service.LoadAutosave());
        Assert.Single(Directory.GetFiles(_folder, "autosave.mayo.corrupt-*"));
    }

    [Fact]
    public void CrashLoggerWritesEntriesAndReportsFoldersItCannotCreate()
    {
        string logs = Path.Combine(_folder, "Logs");
        CrashLogger.Initialize(logs);
        // Log returns true when the entry is written.
        Assert.True(CrashLogger.Log("test entry", new InvalidOperationException()));
        string log = File.ReadAllText(Directory.GetFiles(logs).Single());
        Assert.Contains("test entry", log);
        Assert.Contains(nameof(InvalidOperationException), log);

        string blocker = Path.Combine(_folder, "file");
        File.WriteAllText(blocker, "not a folder");
        // A folder can't be created under a regular file, so the log folder can't exist and Log is
        // expected to return false.
        CrashLogger.Initialize(Path.Combine(blocker, "Logs"));
        Assert.False(CrashLogger.Log("lost entry"));
    }

    [Fact]
    public void BoundedFileRejectsFilesOverTheBound()
    {
        string path = Path.Combine(_folder, "big.txt");
        // The bound is inclusive: 11 bytes pass a bound of 11 and fail one of 10.
        File.WriteAllBytes(path, new byte[11]);
        Assert.Equal(11, BoundedFile.ReadAllBytes(path, 11).Length);
        Assert.Throws<InvalidDataException>(() => BoundedFile.ReadAllBytes(path, 10));
    }

    [Fact]
    public async Task FormattedRtfScriptKeepsItsFormattingThroughALocalPath()
    {
        string path = Path.Combine(_folder, "script.rtf");
        var document = new PromptDocumentData { Rtf = @"{\rtf1\ansi {\b Bold} camera.}" };
        // A local .rtf path counts as supported.
        Assert.True(DocumentService.IsSupportedLocalPath(path));

        var service = new DocumentService();
        await service.SaveAsync(path, document);
        PromptDocumentData loaded = await service.LoadAsync(path);

        // The RTF comes back unchanged, PlainText drops the formatting, and the title comes from
        // the file name "script".
        Assert.Equal(document.Rtf, loaded.Rtf);
        Assert.Equal("Bold camera.", loaded.PlainText);
        Assert.Equal("script", loaded.Title);
    }
}
