/*
 * Holds the user preferences that are persisted between runs: presentation mode, stage appearance,
 * reading pace, session restore and main window geometry, each with a default from its
 * initializer. Normalize repairs an instance in place. It clamps numbers into fixed ranges, swaps
 * non-finite doubles for their defaults, trims and length-caps strings, and replaces alignment,
 * mode and color strings that don't match an accepted form. The three private helpers hold the
 * per-field rules. SettingsService calls Normalize after loading and before saving, so values
 * outside these ranges never reach the rest of the program by that route.
 */
using System;
using System.Linq;

namespace MayoPrompt.Models;

public sealed class AppSettings
{
    /// <summary>
    /// These two constants are the only PresentationMode values Normalize accepts; any other
    /// string, including a different casing, becomes Scroll.
    /// </summary>
    public const string PresentationModeScroll = "Scroll";
    public const string PresentationModeWordFocus = "WordFocus";

    /// <summary>
    /// SettingsService.Load treats a value above 1 as a newer schema: it moves the file aside and
    /// returns defaults instead of using these values.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string PresentationMode { get; set; } = PresentationModeScroll;
    public double ScrollSpeed { get; set; } = 82;
    public int FocusBeatsPerMinute { get; set; } = 300;
    public double StageFontSize { get; set; } = 68;
    public string StageFontFamily { get; set; } = "Segoe UI Semibold";
    public double LineSpacing { get; set; } = 1.38;
    public double TextWidthPercent { get; set; } = 66;
    public string TextAlignment { get; set; } = "Center";
    public bool MirrorHorizontal { get; set; }
    public bool MirrorVertical { get; set; }
    public bool ShowFocusGuide { get; set; } = true;
    public bool StartWithCountdown { get; set; } = true;
    public int CountdownSeconds { get; set; } = 3;
    public bool FullScreen { get; set; } = true;
    public bool StageTopmost { get; set; } = true;
    public string SelectedMonitor { get; set; } = string.Empty;
    /// <summary>
    /// Colors are kept as "#AARRGGBB" strings; NormalizeColor also accepts "#RRGGBB" and adds an
    /// opaque "FF" alpha.
    /// </summary>
    public string PromptForeground { get; set; } = "#FFF6F3EA";
    public string PromptBackground { get; set; } = "#FF07090C";
    public int ReadingWordsPerMinute { get; set; } = 150;
    public bool RestoreLastSession { get; set; } = true;
    public string LastFilePath { get; set; } = string.Empty;
    public DateTimeOffset IgnoreAutosaveBeforeUtc { get; set; }
    public double MainWindowWidth { get; set; } = 1420;
    public double MainWindowHeight { get; set; } = 900;
    /// <summary>
    /// Null means no saved position; Normalize also turns a non-finite stored value into null.
    /// </summary>
    public double? MainWindowLeft { get; set; }
    public double? MainWindowTop { get; set; }
    public bool MainWindowMaximized { get; set; }

    public void Normalize()
    {
        if (SchemaVersion <= 0) SchemaVersion = 1;
        PresentationMode = PresentationMode is PresentationModeScroll or PresentationModeWordFocus
            ? PresentationMode
            : PresentationModeScroll;
        // Doubles go through ClampFinite, so 500 becomes 320, 5 becomes 15, and NaN or infinity
        // becomes the default 82.
        ScrollSpeed = ClampFinite(ScrollSpeed, 15, 320, 82);
        // Integers cannot be non-finite, so plain Math.Clamp is enough: 100 becomes 120 and 900
        // becomes 720.
        FocusBeatsPerMinute = Math.Clamp(FocusBeatsPerMinute, 120, 720);
        StageFontSize = ClampFinite(StageFontSize, 28, 160, 68);
        LineSpacing = ClampFinite(LineSpacing, 1.05, 2.2, 1.38);
        TextWidthPercent = ClampFinite(TextWidthPercent, 35, 92, 66);
        CountdownSeconds = Math.Clamp(CountdownSeconds, 0, 10);
        ReadingWordsPerMinute = Math.Clamp(ReadingWordsPerMinute, 60, 320);
        MainWindowWidth = ClampFinite(MainWindowWidth, 980, 3840, 1420);
        MainWindowHeight = ClampFinite(MainWindowHeight, 680, 2160, 900);
        StageFontFamily = CleanString(StageFontFamily, "Segoe UI Semibold", 100);
        SelectedMonitor = CleanString(SelectedMonitor, string.Empty, 260);
        LastFilePath = CleanString(LastFilePath, string.Empty, 32_000);
        // A timestamp more than five minutes ahead of the current clock is pulled back to now;
        // values up to five minutes ahead are kept.
        if (IgnoreAutosaveBeforeUtc > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            IgnoreAutosaveBeforeUtc = DateTimeOffset.UtcNow;
        }
        // The comparison is case-sensitive, so "left" is replaced with "Center".
        TextAlignment = TextAlignment is "Left" or "Center" or "Right" ? TextAlignment : "Center";
        PromptForeground = NormalizeColor(PromptForeground, "#FFF6F3EA");
        PromptBackground = NormalizeColor(PromptBackground, "#FF07090C");
        // The pattern matches only when a value is present, so a null position is left as it is.
        if (MainWindowLeft is { } left && !double.IsFinite(left)) MainWindowLeft = null;
        if (MainWindowTop is { } top && !double.IsFinite(top)) MainWindowTop = null;
    }

    private static double ClampFinite(double value, double min, double max, double fallback)
    {
        // A non-finite input takes the fallback instead of a bound, so positive infinity gives the
        // default rather than the maximum.
        return double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }

    private static string CleanString(string value, string fallback, int maxLength)
    {
        // Null, empty or whitespace-only input gives the fallback; otherwise a 120-character
        // trimmed value keeps its first 100 characters when maxLength is 100.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        string trimmed = value.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }

    private static string NormalizeColor(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Upper-casing means "#abcdef" is stored as "#FFABCDEF" after the alpha prefix is added.
        string input = value.Trim().ToUpperInvariant();
        if (input.Length == 7 && input[0] == '#') input = "#FF" + input[1..];
        // Only '#' followed by eight hex digits passes; "FF000000" without a '#' or a three-digit
        // short form falls back.
        return input.Length == 9
            && input[0] == '#'
            && input[1..].All(Uri.IsHexDigit)
            ? input
            : fallback;
    }
}
