using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MayoPrompt.Models;

namespace MayoPrompt.Services;

/// <summary>
/// Opens and saves scripts as .mayo (JSON of PromptDocumentData), .rtf or UTF-8 .txt, keeping
/// every document within what the editor can hold.
/// </summary>
public sealed class DocumentService
{
    private const long MaximumDocumentBytes = 64L * 1024L * 1024L;
    internal const long MaximumEditorCharacters = 2_000_000L;
    private static readonly UTF8Encoding _strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public async Task SaveAsync(string path, PromptDocumentData document)
    {
        string extension = SupportedExtension(path);
        NormalizeForEditor(document);
        if (CountEditorNormalizedCharacters(document.PlainText) > MaximumEditorCharacters)
        {
            throw new IOException("The document exceeds MayoPrompt's editing limit.");
        }

        byte[] bytes = extension switch
        {
            ".mayo" => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, _jsonOptions)),
            // The editor's RTF is Latin-1 text of 7-bit RTF bytes, so it is written back the same way.
            ".rtf" => Encoding.Latin1.GetBytes(document.Rtf.Length > 0 ? document.Rtf : RtfTextConverter.FromPlainText(document.PlainText)),
            _ => Encoding.UTF8.GetBytes(document.PlainText),
        };
        // SettingsService's atomic write means a failed save never leaves a partial script.
        await Task.Run(() => SettingsService.AtomicWrite(Path.GetFullPath(path), bytes));
    }

    public async Task<PromptDocumentData> LoadAsync(string path)
    {
        string extension = SupportedExtension(path);
        // Reading and converting a large script stays off the caller's (UI) thread.
        return await Task.Run(() => Load(path, extension));
    }

    public static bool IsSupportedLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // UNC (\\server\share) and device (\\?\, \\.\) paths can reach the network or raw devices.
        if (path.Length >= 2 && path[0] is ('\\' or '/') && path[1] is ('\\' or '/')) return false;
        return Path.IsPathFullyQualified(path) && IsSupportedExtension(Path.GetExtension(path));
    }

    public static void NormalizeForEditor(PromptDocumentData document)
    {
        document.Normalize();
        if (document.Rtf.Length == 0) return;

        // The RTF is what the editor shows, so its text is authoritative over the cached copy.
        string text = RtfTextConverter.ToPlainText(document.Rtf, out bool containsUnsupportedContent);
        bool isRtf = document.Rtf.AsSpan().TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal);
        if (!isRtf || containsUnsupportedContent)
        {
            // Objects, pictures, fields and external references must never reach the editor, and
            // text that is not RTF could not be loaded as RTF; only the visible text is kept.
            document.Rtf = RtfTextConverter.FromPlainText(text);
        }

        document.PlainText = text;
    }

    public static long CountEditorNormalizedCharacters(string text)
    {
        // The editor stores every line break as CRLF, so a lone CR or LF grows by one.
        long count = text.Length;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if ((character == '\n' && (index == 0 || text[index - 1] != '\r')) ||
                (character == '\r' && (index + 1 == text.Length || text[index + 1] != '\n')))
            {
                count++;
            }
        }

        return count;
    }

    private PromptDocumentData Load(string path, string extension)
    {
        byte[] bytes = BoundedFile.ReadAllBytes(path, MaximumDocumentBytes);
        string title = Path.GetFileNameWithoutExtension(path);
        PromptDocumentData document;
        try
        {
            document = extension switch
            {
                ".mayo" => ReadMayo(DecodeUtf8(bytes), title),
                ".rtf" => new PromptDocumentData { Title = title, Rtf = Encoding.Latin1.GetString(bytes) },
                _ => new PromptDocumentData { Title = title, PlainText = DecodeUtf8(bytes) },
            };
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
        {
            throw new InvalidDataException("The document could not be read.", ex);
        }

        NormalizeForEditor(document);
        // The limit applies after normalization, to what the editor would hold.
        if (CountEditorNormalizedCharacters(document.PlainText) > MaximumEditorCharacters)
        {
            throw new InvalidDataException("The document exceeds MayoPrompt's editing limit.");
        }

        return document;
    }

    private PromptDocumentData ReadMayo(string json, string title)
    {
        using JsonDocument parsed = JsonDocument.Parse(json);
        JsonElement root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The document is not a MayoPrompt script.");
        }

        PromptDocumentData document = root.Deserialize<PromptDocumentData>(_jsonOptions)!;
        // Reading a newer format with defaults could lose what this version does not know.
        if (document.FormatVersion > 1)
        {
            throw new InvalidDataException("The document was saved by a newer version of MayoPrompt.");
        }

        bool hasTitle = root.EnumerateObject().Any(static property =>
            property.Name.Equals(nameof(PromptDocumentData.Title), StringComparison.OrdinalIgnoreCase) &&
            property.Value.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(property.Value.GetString()));
        if (!hasTitle) document.Title = title;
        return document;
    }

    private static string DecodeUtf8(byte[] bytes)
    {
        ReadOnlySpan<byte> content = bytes;
        if (content.StartsWith(Encoding.UTF8.Preamble)) content = content[Encoding.UTF8.Preamble.Length..];
        return _strictUtf8.GetString(content);
    }

    private static string SupportedExtension(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return IsSupportedExtension(extension)
            ? extension
            : throw new NotSupportedException("MayoPrompt opens and saves .mayo, .rtf and .txt scripts only.");
    }

    private static bool IsSupportedExtension(string extension)
    {
        return extension.ToLowerInvariant() is ".mayo" or ".rtf" or ".txt";
    }
}
