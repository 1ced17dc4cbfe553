/*
 * Reads and writes settings.json and autosave.mayo in one base directory, which by default sits
 * under local application data. Each load reads a size-bounded byte array, decodes it as strict
 * UTF-8 and deserializes it. A file with a newer version number is moved aside as a ".newer-"
 * copy, a corrupt one as a ".corrupt-" copy, and the caller gets defaults or null. Two flags
 * record when a live file could not be moved aside or its storage failed; the matching save or
 * clear then retries preservation and will not overwrite while that fails. Writes go through a
 * temporary file that is then moved over the target, and recovery copies are pruned by count and
 * age.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using MayoPrompt.Models;

namespace MayoPrompt.Services;

public sealed class SettingsService
{
    /// <summary>
    /// A 1 MiB limit handed to BoundedFile.ReadAllBytes when reading settings.
    /// </summary>
    private const long MaximumSettingsBytes = 1024L * 1024L;
    /// <summary>
    /// Set when the live autosave may hold data not yet copied anywhere: a newer-format file that
    /// could not be moved, a corrupt file that could not be quarantined, or a storage error. While
    /// it is set, SaveAutosave and ClearAutosave try to preserve the file before touching it.
    /// </summary>
    private volatile bool _protectActiveAutosave;
    /// <summary>
    /// Plays the same role for settings.json, checked by Save.
    /// </summary>
    private volatile bool _protectActiveSettings;
    /// <summary>
    /// Both file types share these options, so property names match regardless of casing and saved
    /// files are indented.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Paths are only computed here; the directory is created later by AtomicWrite.
    /// </summary>
    public SettingsService(string? baseDirectory = null)
    {
        BaseDirectory = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZaldeRo",
            "MayoPrompt");
        SettingsPath = Path.Combine(BaseDirectory, "settings.json");
        AutosavePath = Path.Combine(BaseDirectory, "autosave.mayo");
    }

    public string BaseDirectory { get; }
    public string SettingsPath { get; }
    public string AutosavePath { get; }

    public AppSettings Load()
    {
        try
        {
            // A missing file gives defaults and leaves _protectActiveSettings unchanged.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            byte[] bytes = BoundedFile.ReadAllBytes(SettingsPath, MaximumSettingsBytes);
            // throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException, which the
            // first catch treats as corruption.
            string json = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            AppSettings? settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions);
            // The deserialized values are discarded; the file is moved aside so a later Save
            // cannot overwrite a newer-schema file.
            if (settings is not null && settings.SchemaVersion > 1)
            {
                bool preserved = PreserveUnsupportedFile(SettingsPath);
                _protectActiveSettings = !preserved;
                CrashLogger.Log(
                    preserved
                        ? "A newer settings schema was preserved; safe defaults were loaded"
                        : "A newer settings schema could not be quarantined; the active original is protected");
                return new AppSettings();
            }

            _protectActiveSettings = false;
            // A JSON literal null deserializes to null and is replaced by defaults.
            settings ??= new AppSettings();
            settings.Normalize();
            return settings;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or DecoderFallbackException)
        {
            // After the quarantine attempt the flag is set only if the file is still there,
            // meaning the move failed; Save will then retry with a ".newer-" copy.
            RecoverCorruptFile(SettingsPath);
            _protectActiveSettings = File.Exists(SettingsPath);
            CrashLogger.Log("Settings could not be read; defaults restored", ex);
            return new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On an IO or permission error the file is left untouched, and the flag makes the next
            // Save try to move it aside before writing.
            _protectActiveSettings = true;
            CrashLogger.Log("Settings storage was unavailable; defaults loaded without changing the file", ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // If the live file cannot be moved aside, Save throws and the file is left as it is.
        if (_protectActiveSettings && File.Exists(SettingsPath))
        {
            if (!PreserveUnsupportedFile(SettingsPath))
            {
                throw new IOException("Existing settings could not be safely preserved, so they were not overwritten.");
            }

            _protectActiveSettings = false;
        }
        // Normalize changes the caller's instance, not a copy.
        settings.Normalize();
        string json = JsonSerializer.Serialize(settings, _jsonOptions);
        AtomicWrite(SettingsPath, Encoding.UTF8.GetBytes(json));
    }

    public PromptDocumentData? LoadAutosave()
    {
        try
        {
            if (!File.Exists(AutosavePath)) return null;
            // The same 64 MiB limit that SaveAutosave enforces on the serialized JSON.
            const long maximumDocumentBytes = 64L * 1024L * 1024L;
            byte[] bytes = BoundedFile.ReadAllBytes(AutosavePath, maximumDocumentBytes);
            string json = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            PromptDocumentData? document = JsonSerializer.Deserialize<PromptDocumentData>(json, _jsonOptions);
            if (document is not null && document.FormatVersion > 1)
            {
                bool preserved = PreserveUnsupportedFile(AutosavePath);
                _protectActiveAutosave = !preserved;
                CrashLogger.Log(
                    preserved
                        ? "A newer autosave format was preserved and not loaded"
                        : "A newer autosave format could not be copied; the active original will be retained");
                return null;
            }
            _protectActiveAutosave = false;
            if (document is not null)
            {
                DocumentService.NormalizeForEditor(document);
                // Going over the editor limit throws InvalidDataException, which the first catch
                // handles like corruption and quarantines.
                if (DocumentService.CountEditorNormalizedCharacters(document.PlainText) > DocumentService.MaximumEditorCharacters)
                {
                    throw new InvalidDataException("The autosave exceeds MayoPrompt's editing limit.");
                }
            }
            // Null here means the file held the JSON literal null.
            return document;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or DecoderFallbackException)
        {
            RecoverCorruptFile(AutosavePath);
            _protectActiveAutosave = File.Exists(AutosavePath);
            CrashLogger.Log("Autosave could not be restored", ex);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _protectActiveAutosave = true;
            CrashLogger.Log("Autosave storage was unavailable; the original file was preserved", ex);
            return null;
        }
    }

    public void SaveAutosave(PromptDocumentData document)
    {
        if (_protectActiveAutosave && File.Exists(AutosavePath))
        {
            if (!PreserveUnsupportedFile(AutosavePath))
            {
                throw new IOException("Existing recovery data could not be safely preserved, so it was not overwritten.");
            }

            _protectActiveAutosave = false;
        }

        // The caller's document is normalized and time-stamped before the limit checks, so it is
        // modified even if the save then throws.
        DocumentService.NormalizeForEditor(document);
        document.ModifiedUtc = DateTimeOffset.UtcNow;
        if (DocumentService.CountEditorNormalizedCharacters(document.PlainText) > DocumentService.MaximumEditorCharacters)
        {
            throw new IOException("The recovery document exceeds MayoPrompt's editing limit.");
        }
        const long maximumRecoveryBytes = 64L * 1024L * 1024L;
        // A cheap check before serializing: two 40 MB bodies total 80 MB and are rejected at once.
        // The cast to long keeps the sum from overflowing int.
        long largestPropertyBytes = (long)Encoding.UTF8.GetByteCount(document.Rtf) + Encoding.UTF8.GetByteCount(document.PlainText);
        if (largestPropertyBytes > maximumRecoveryBytes)
        {
            throw new IOException("The recovery document exceeds MayoPrompt's 64 MB safety limit.");
        }
        string json = JsonSerializer.Serialize(document, _jsonOptions);
        // JSON escaping and the other properties add bytes, so the final text is checked against
        // the same limit.
        if (Encoding.UTF8.GetByteCount(json) > maximumRecoveryBytes)
        {
            throw new IOException("The recovery document exceeds MayoPrompt's 64 MB safety limit.");
        }
        AtomicWrite(AutosavePath, Encoding.UTF8.GetBytes(json));
        _protectActiveAutosave = false;
    }

    /// <summary>
    /// Returns true when every targeted file was deleted or the directory doesn't exist.
    /// </summary>
    public bool ClearAutosave()
    {
        if (!Directory.Exists(BaseDirectory)) return true;
        // A successful retry moves the live file away, so the flag can be cleared before the
        // sweep.
        if (_protectActiveAutosave && File.Exists(AutosavePath) && PreserveUnsupportedFile(AutosavePath))
        {
            _protectActiveAutosave = false;
        }

        // Clear the live file and every unsuffixed AtomicWrite temporary file. A
        // forward-compatibility copy contains the unsupported saved state; clearing
        // it because a newer schema was later replaced would destroy that state.
        bool clearedAll = true;
        // The first pattern also matches ".corrupt-" copies, which are deleted. The second finds
        // temporary files left by AtomicWrite. ToArray collects the list before any deletion
        // starts.
        foreach (string file in Directory.EnumerateFiles(BaseDirectory, "autosave.mayo*", SearchOption.TopDirectoryOnly)
            .Where(static file => !IsForwardCompatibilityCopy(file))
            .Concat(Directory.EnumerateFiles(BaseDirectory, ".autosave.mayo.*.tmp", SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray())
        {
            // The live file is skipped while still protected, and the result reports false.
            if (_protectActiveAutosave && IsActiveAutosave(file))
            {
                clearedAll = false;
                CrashLogger.Log("The active newer-format autosave was retained because no preservation copy was confirmed");
                continue;
            }

            // A failed delete is logged and counted, and the loop goes on to the remaining files.
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                clearedAll = false;
                CrashLogger.Log("An autosave file could not be cleared", ex);
            }
        }

        return clearedAll;
    }

    private static bool IsForwardCompatibilityCopy(string path)
    {
        // Matches the names PreserveUnsupportedFile builds for the autosave path.
        return Path.GetFileName(path).StartsWith("autosave.mayo.newer-", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsActiveAutosave(string path)
    {
        // Compares full paths case-insensitively, so relative or differently cased forms of
        // AutosavePath still match.
        return string.Equals(Path.GetFullPath(path), Path.GetFullPath(AutosavePath), StringComparison.OrdinalIgnoreCase);
    }

    internal static void AtomicWrite(string destinationPath, byte[] content)
    {
        string? directory = Path.GetDirectoryName(destinationPath);
        if (directory is null) throw new InvalidOperationException("A destination directory is required.");
        _ = Directory.CreateDirectory(directory);

        // The temporary file sits in the target's own directory under a dotted name with a random
        // GUID, for example ".autosave.mayo.<32 hex digits>.tmp", which is the name ClearAutosave
        // sweeps for.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporaryPath, content);
            File.Move(temporaryPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes it
            // when writing or moving failed. Failures here are ignored.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { /* best effort cleanup */ }
        }
    }

    private static void RecoverCorruptFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // The name has one-second resolution; a second quarantine in the same second makes the
            // no-overwrite move throw, the catch swallows it, and the live file stays for Load's
            // File.Exists check.
            string quarantine = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            File.Move(path, quarantine, overwrite: false);
            // The move keeps the old write time, which would let the age rule prune this copy at once.
            try { File.SetLastWriteTimeUtc(quarantine, DateTime.UtcNow); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort only */ }
            // Corrupt copies are pruned with no protected path, so only age and count decide.
            PruneRecoveryCopies(path);
        }
        catch { /* best effort only */ }
    }

    private static bool PreserveUnsupportedFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            // The GUID suffix keeps the name unique even within one second, so the no-overwrite
            // move does not collide.
            string preserved = path + ".newer-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
            // Do not overwrite an unvetted previous copy. If creation fails, the
            // caller must preserve the original live file as well.
            File.Move(path, preserved, overwrite: false);
            try { File.SetLastWriteTimeUtc(preserved, DateTime.UtcNow); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* retention by count remains effective */ }
            // Passing the new copy's path ranks it first, so pruning cannot delete it.
            PruneRecoveryCopies(path, preserved);
            // Success is reported only if the copy still exists after pruning.
            return File.Exists(preserved);
        }
        catch { return false; }
    }

    /// <summary>
    /// The pattern fileName + ".*-*" matches both ".corrupt-" and ".newer-" copies. Newer-format
    /// copies keep the protected one and then the newest by write time, three in all, with no age
    /// limit. Other copies keep at most the three newest under seven days old: if the third-newest
    /// of five is ten days old, it and the two older ones are deleted.
    /// </summary>
    private static void PruneRecoveryCopies(string originalPath, string? protectedPath = null)
    {
        try
        {
            string? directory = Path.GetDirectoryName(originalPath);
            if (directory is null || !Directory.Exists(directory)) return;
            // An empty string matches no file name, so without a protected path the order falls to
            // write time alone.
            string protectedFullPath = protectedPath is null ? string.Empty : Path.GetFullPath(protectedPath);
            string fileName = Path.GetFileName(originalPath);
            FileInfo[] copies = new DirectoryInfo(directory)
                .EnumerateFiles(fileName + ".*-*", SearchOption.TopDirectoryOnly)
                .ToArray();
            FileInfo[] newerFormatCopies = copies
                .Where(file => file.Name.StartsWith(fileName + ".newer-", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(file => string.Equals(file.FullName, protectedFullPath, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(static file => file.LastWriteTimeUtc)
                .ToArray();
            DateTime cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (FileInfo file in newerFormatCopies.Skip(3))
            {
                file.Delete();
            }

            // Except removes the newer-format copies because they are the same FileInfo objects
            // taken from copies.
            foreach (FileInfo file in copies
                .Except(newerFormatCopies)
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .Where((file, index) => index >= 3 || file.LastWriteTimeUtc < cutoff))
            {
                // An exception on any delete ends the pass in the catch below, and the remaining
                // copies wait for a later prune.
                file.Delete();
            }
        }
        catch { /* best effort only; cleanup must not obstruct loading or future saves */ }
    }
}
