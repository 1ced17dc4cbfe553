/*
 * Holds one script document: its title, RTF and plain-text bodies, and its creation and
 * modification times. Normalize fills in missing values and trims the title.
 */
using System;

namespace MayoPrompt.Models;

public sealed class PromptDocumentData
{
    /// <summary>
    /// SettingsService.LoadAutosave treats a value above 1 as a newer format and does not load the
    /// document.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string Title { get; set; } = "Untitled script";
    public string Rtf { get; set; } = string.Empty;
    public string PlainText { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;

    public void Normalize()
    {
        if (FormatVersion <= 0) FormatVersion = 1;
        Title = string.IsNullOrWhiteSpace(Title) ? "Untitled script" : Title.Trim();
        // The title is trimmed first and then cut to 180 characters.
        if (Title.Length > 180) Title = Title[..180];
        Rtf ??= string.Empty;
        PlainText ??= string.Empty;
        if (CreatedUtc == default) CreatedUtc = DateTimeOffset.UtcNow;
        // This runs after CreatedUtc has been repaired, so a document missing both times gets the
        // same value for each.
        if (ModifiedUtc == default) ModifiedUtc = CreatedUtc;
    }
}
