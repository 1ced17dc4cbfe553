/*
 * Runs an end-to-end set of checks over settings, word-beat timing, document load and save, RTF
 * flattening, editor size limits and autosave or settings quarantine, then writes a JSON report
 * and returns an exit code. Every check works inside a fresh directory under the system temp path,
 * and the finally block deletes it whether or not the run succeeds. Check and CheckAsync wrap each
 * assertion, so a thrown exception becomes a recorded failure and later checks still run. Setup
 * steps outside those wrappers, such as the document saves and loads that feed later checks, abort
 * the remaining checks through the outer catch. The shared failures list sets both the Passed flag
 * and the return value.
 */
using System.IO;
using System.Text.Json;
using MayoPrompt.Models;

namespace MayoPrompt.Services;

public static class SelfTestRunner
{
    /// <summary>
    /// Returns 0 when every recorded check passed and 1 otherwise. The report is opened with
    /// FileMode.CreateNew, so an existing file at outputPath makes the method throw after all
    /// checks have run and the temp directory is gone.
    /// </summary>
    public static async Task<int> RunAsync(string outputPath)
    {
        // One anonymous { name, passed } entry per check, in run order, serialized as the report's
        // Checks array.
        var checks = new List<object>();
        // Holds one message per failed check and at most one for an exception that escapes setup;
        // an empty list means the run passed.
        var failures = new List<string>();
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own root and
        // concurrent runs cannot share or delete each other's files.
        var tempRoot = Path.Combine(Path.GetTempPath(), "MayoPrompt-self-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempRoot);
            // Crash logs go under the temp root, so the finally block removes them with everything
            // else.
            CrashLogger.Initialize(Path.Combine(tempRoot, "logs"));

            // The check expects these exact replacement values; an infinite speed, a negative font
            // size, an oversized width, an unparseable colour and an unknown alignment must each
            // be replaced.
            Check("settings normalization", failures, checks, () =>
            {
                var settings = new AppSettings
                {
                    ScrollSpeed = double.PositiveInfinity,
                    StageFontSize = -40,
                    TextWidthPercent = 500,
                    PromptForeground = "not-a-color",
                    TextAlignment = "Diagonal"
                };
                settings.Normalize();
                return settings.ScrollSpeed == 82 && settings.StageFontSize == 28 &&
                       settings.TextWidthPercent == 92 && settings.PromptForeground == "#FFF6F3EA" &&
                       settings.TextAlignment == "Center";
            });

            // Uses its own subdirectory, so the real user profile is never read or written.
            Check("settings persistence", failures, checks, () =>
            {
                var directory = Path.Combine(tempRoot, "profile");
                var service = new SettingsService(directory);
                var settings = new AppSettings { ScrollSpeed = 123, MirrorHorizontal = true };
                service.Save(settings);
                var loaded = service.Load();
                return loaded.ScrollSpeed == 123 && loaded.MirrorHorizontal;
            });

            // First pass: an unknown mode must fall back to "Scroll" and 999 BPM must become 720.
            // Second pass: 1 BPM must become 120. ScrollSpeed must stay at 123 in both passes,
            // showing the two rates are normalized separately.
            Check("word focus settings normalize independently from scroll speed", failures, checks, () =>
            {
                var settings = new AppSettings
                {
                    PresentationMode = "Unknown",
                    FocusBeatsPerMinute = 999,
                    ScrollSpeed = 123
                };
                settings.Normalize();
                var invalidRejected = settings.PresentationMode == "Scroll" &&
                    settings.FocusBeatsPerMinute == 720 && settings.ScrollSpeed == 123;
                settings.PresentationMode = "WordFocus";
                settings.FocusBeatsPerMinute = 1;
                settings.Normalize();
                return invalidRejected && settings.PresentationMode == "WordFocus" &&
                    settings.FocusBeatsPerMinute == 120 && settings.ScrollSpeed == 123;
            });

            // 370 lies between the 120 and 720 bounds seen above, so it must survive the round
            // trip unchanged rather than being clamped.
            Check("word focus settings persist", failures, checks, () =>
            {
                var service = new SettingsService(Path.Combine(tempRoot, "word-focus-profile"));
                service.Save(new AppSettings
                {
                    PresentationMode = "WordFocus",
                    FocusBeatsPerMinute = 370,
                    ScrollSpeed = 91
                });
                var loaded = service.Load();
                return loaded.PresentationMode == "WordFocus" &&
                    loaded.FocusBeatsPerMinute == 370 && loaded.ScrollSpeed == 91;
            });

            // "hippoponomus" is not a dictionary word, so it checks that an unknown word still
            // gets a plausible estimate of 5 beats.
            Check("requested words receive syllable beats", failures, checks, () =>
                BeatTimingService.CountSyllables("apple") == 2 &&
                BeatTimingService.CountSyllables("grape") == 1 &&
                BeatTimingService.CountSyllables("hippopotamus") == 5 &&
                BeatTimingService.CountSyllables("hippoponomus") == 5);

            // The total for "camera-ready" is the sum of its parts: camera 3 plus ready 2 gives 5.
            // "READY" must be read as a word with 2 beats, not spelled out letter by letter as
            // "FBI" is below.
            Check("beat estimates normalize case, punctuation, contractions, and compounds", failures, checks, () =>
                BeatTimingService.CountSyllables("APPLE,") == 2 &&
                BeatTimingService.CountSyllables("\"grape.\"") == 1 &&
                BeatTimingService.CountSyllables("couldn't") == 2 &&
                BeatTimingService.CountSyllables("camera-ready") == 5 &&
                BeatTimingService.CountSyllables("READY") == 2);

            // Short all-caps tokens such as "FBI" get one beat per spoken letter (3), while "NASA"
            // is read as a word (2). Digits count as spoken numbers, as in "100" getting 3. Mixed
            // forms like "H2O" and "B2B" must give the same fixed counts on every run.
            Check("initialism and number beats remain deterministic", failures, checks, () =>
                BeatTimingService.CountSyllables("AI") == 2 &&
                BeatTimingService.CountSyllables("FBI") == 3 &&
                BeatTimingService.CountSyllables("NASA") == 2 &&
                BeatTimingService.CountSyllables("HTML") == 4 &&
                BeatTimingService.CountSyllables("W") == 3 &&
                BeatTimingService.CountSyllables("100") == 3 &&
                BeatTimingService.CountSyllables("2026") == 5 &&
                BeatTimingService.CountSyllables("H2O") == 3 &&
                BeatTimingService.CountSyllables("B2B") == 3 &&
                BeatTimingService.CountSyllables("COVID-19") == 4 &&
                BeatTimingService.CountSyllables("café") == 2 &&
                BeatTimingService.CountSyllables("isn't") == 2);

            Check("beat tokenization preserves source text and a stable ORP", failures, checks, () =>
            {
                // The blank line made of CRLF pairs must not become a token of its own, which
                // leaves exactly three tokens.
                var tokens = BeatTimingService.Tokenize("\"Apple,\" grape.\r\n\r\nhippopotamus");
                // DisplayText keeps the surrounding quotes and comma, and OrpIndex indexes into
                // that display string, leading quote included; SyllableCount still ignores the
                // punctuation.
                return tokens.Count == 3 && tokens[0].DisplayText == "\"Apple,\"" &&
                       tokens[0].DisplayText[tokens[0].OrpIndex] == 'p' &&
                       tokens[0].SyllableCount == 2 && tokens[1].DisplayText == "grape." &&
                       tokens[2].DisplayText == "hippopotamus";
            });

            Check("punctuation and paragraphs add ordered breathing pauses", failures, checks, () =>
            {
                // Single() throws if tokenizing yields anything other than one token, and Check
                // records that as a failure.
                var comma = BeatTimingService.Tokenize("apple,").Single();
                var sentence = BeatTimingService.Tokenize("grape.").Single();
                // The paragraph break after "grape." belongs to the token before it, so the first
                // token must pause longer than a plain sentence end.
                var paragraphPrefix = BeatTimingService.Tokenize("grape.\r\n\r\nNext")[0];
                return comma.PauseBeats > 0 && sentence.PauseBeats > comma.PauseBeats &&
                       paragraphPrefix.PauseBeats > sentence.PauseBeats;
            });

            Check("internal punctuation does not add false breathing pauses", failures, checks, () =>
            {
                // The dot inside "3.14", the comma inside "1,000", the domain dot, and the
                // trailing dots of "Dr." and "U.S." must all give zero pause. Only the final comma
                // (0.5 beats) and the final period (1 beat) count, which also pins the comma and
                // sentence values used by the ordering check above.
                var tokens = BeatTimingService.Tokenize("3.14 1,000 example.com Dr. U.S. apple, grape.");
                return tokens.Count == 7 &&
                    tokens[0].PauseBeats == 0 &&
                    tokens[1].PauseBeats == 0 &&
                    tokens[2].PauseBeats == 0 &&
                    tokens[3].PauseBeats == 0 &&
                    tokens[4].PauseBeats == 0 &&
                    tokens[5].PauseBeats == 0.5 &&
                    tokens[6].PauseBeats == 1;
            });

            Check("opening quotes and brackets do not turn abbreviations into sentence pauses", failures, checks, () =>
            {
                // Leading quote, parenthesis and apostrophe must be stripped before abbreviation
                // matching, otherwise "Dr.", "U.S." and "Mr." would be treated as sentence ends.
                var tokens = BeatTimingService.Tokenize("\"Dr. (U.S. 'Mr. grape.");
                return tokens.Count == 4 &&
                    tokens[0].PauseBeats == 0 &&
                    tokens[1].PauseBeats == 0 &&
                    tokens[2].PauseBeats == 0 &&
                    tokens[3].PauseBeats == 1;
            });

            Check("very long source tokens are split without clipping or data loss", failures, checks, () =>
            {
                // 150 characters with a 64-character cap need at least three pieces (64 × 2 = 128
                // < 150), and the check requires exactly three. The concatenation test proves
                // nothing was dropped or duplicated at the split points.
                var source = new string('a', 150);
                var tokens = BeatTimingService.Tokenize(source);
                return tokens.Count == 3 &&
                    tokens.All(token => token.DisplayText.Length <= 64) &&
                    string.Concat(tokens.Select(token => token.DisplayText)) == source;
            });

            Check("pathological combining runs remain bounded in one safe display cue", failures, checks, () =>
            {
                // Two hundred combining accents stacked on one base letter cannot be split without
                // breaking the character, so the first cue is allowed to end in an ellipsis while
                // staying within 64 characters. The trailing "b" must still arrive as its own
                // token.
                var tokens = BeatTimingService.Tokenize("a" + new string('\u0301', 200) + "b");
                return tokens.Count == 2 &&
                    tokens.All(token => token.DisplayText.Length <= 64) &&
                    tokens[0].DisplayText.EndsWith('…') &&
                    tokens[1].DisplayText == "b";
            });

            // At 300 BPM one beat lasts 60000 / 300 = 200 ms, so 1, 2 and 5 syllables give 200,
            // 400 and 1000 ms. NaN must fall back to the same 200 ms. 10 BPM must give 500 ms,
            // which equals 120 BPM, the same floor Normalize applies to FocusBeatsPerMinute.
            Check("beat duration follows syllable count and safe BPM limits", failures, checks, () =>
            {
                var grape = BeatTimingService.Tokenize("grape").Single();
                var apple = BeatTimingService.Tokenize("apple").Single();
                var hippo = BeatTimingService.Tokenize("hippopotamus").Single();
                return BeatTimingService.GetDuration(grape, 300).TotalMilliseconds == 200 &&
                       BeatTimingService.GetDuration(apple, 300).TotalMilliseconds == 400 &&
                       BeatTimingService.GetDuration(hippo, 300).TotalMilliseconds == 1000 &&
                       BeatTimingService.GetDuration(grape, double.NaN).TotalMilliseconds == 200 &&
                       BeatTimingService.GetDuration(grape, 10).TotalMilliseconds == 500;
            });

            // Input with only whitespace, dots and a dash must produce zero tokens rather than
            // empty ones.
            Check("empty and punctuation-only beat input stays safely empty", failures, checks, () =>
                BeatTimingService.Tokenize(string.Empty).Count == 0 &&
                BeatTimingService.Tokenize("  ... —  ").Count == 0);

            // One instance is shared by all document and RTF file checks below.
            var documentService = new DocumentService();
            var document = new PromptDocumentData
            {
                Title = "Self-test script",
                PlainText = "Ready for camera.\nSecond line.",
                Rtf = "{\\rtf1\\ansi Ready for camera.\\par Second line.}"
            };

            // The save and load here run outside any Check, so an exception skips every later
            // check and is reported only by the outer catch.
            var mayoPath = Path.Combine(tempRoot, "roundtrip.mayo");
            await documentService.SaveAsync(mayoPath, document);
            var mayoLoaded = await documentService.LoadAsync(mayoPath);
            Check("document round-trip", failures, checks, () =>
                mayoLoaded.Title == document.Title &&
                mayoLoaded.PlainText == document.PlainText &&
                mayoLoaded.Rtf == document.Rtf);

            var malformedMayoPath = Path.Combine(tempRoot, "malformed.mayo");
            // Truncated JSON; the service must report it as InvalidDataException and not let a
            // serializer exception through.
            await File.WriteAllTextAsync(malformedMayoPath, "{\"FormatVersion\":1,\"PlainText\":");
            // ThrowsAsync returns true only for InvalidDataException or a subtype. Any other
            // exception propagates into CheckAsync and is recorded with its type name.
            await CheckAsync("malformed MayoPrompt documents are rejected without escaping the service contract", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(malformedMayoPath)));

            var textPath = Path.Combine(tempRoot, "roundtrip.txt");
            await documentService.SaveAsync(textPath, document);
            var textLoaded = await documentService.LoadAsync(textPath);
            Check("plain-text import/export", failures, checks, () =>
                textLoaded.PlainText == document.PlainText);

            var generatedRtfPath = Path.Combine(tempRoot, "generated.rtf");
            // The document has no Rtf, so saving to .rtf must generate it from the plain text.
            // Reloading must return the accented letter, the em dash and the newline unchanged.
            var plainOnly = new PromptDocumentData { Title = "Plain", PlainText = "Unicode caf\u00E9 — camera\nLine two" };
            await documentService.SaveAsync(generatedRtfPath, plainOnly);
            var rtfRoundTrip = await documentService.LoadAsync(generatedRtfPath);
            Check("RTF/plain conversion", failures, checks, () =>
                rtfRoundTrip.PlainText == plainOnly.PlainText);

            var unsupportedPath = Path.Combine(tempRoot, "unsupported.json");
            // The content is valid JSON; only the unsupported extension should cause the
            // rejection.
            await File.WriteAllTextAsync(unsupportedPath, "{}");
            await CheckAsync("unsupported document paths are rejected", failures, checks, async () =>
                await ThrowsAsync<NotSupportedException>(() => documentService.LoadAsync(unsupportedPath)));

            // Both the server-share form and the \\?\ extended-length form must be refused.
            Check("UNC startup paths are rejected locally", failures, checks, () =>
                !DocumentService.IsSupportedLocalPath(@"\\127.0.0.1\MayoPromptSelfTest\missing.txt") &&
                !DocumentService.IsSupportedLocalPath(@"\\?\C:\MayoPromptSelfTest\missing.txt"));

            // One character past 2,000,000, the bound asserted on the LF-heavy text below.
            var overLimitText = new string('x', 2000001);
            var overLimitDocument = new PromptDocumentData
            {
                Title = "Over editing limit",
                PlainText = overLimitText
            };
            var overLimitSavePath = Path.Combine(tempRoot, "over-limit-save.mayo");
            await CheckAsync("oversized documents are rejected on save", failures, checks, async () =>
                await ThrowsAsync<IOException>(() => documentService.SaveAsync(overLimitSavePath, overLimitDocument)));

            var overLimitLoadPath = Path.Combine(tempRoot, "over-limit-load.txt");
            await File.WriteAllTextAsync(overLimitLoadPath, overLimitText);
            await CheckAsync("oversized documents are rejected on load", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(overLimitLoadPath)));

            // The raw length is 1,000,001, under the bound, but the editor counts each LF as CRLF,
            // giving 2,000,002 characters.
            var lfHeavyText = new string('\n', 1000001);
            var lfHeavyDocument = new PromptDocumentData
            {
                Title = "Line-ending expansion",
                PlainText = lfHeavyText
            };
            // Worked example for the second string: a(1) + CRLF(2) + b(1) + CR→CRLF(2) + c(1) +
            // LF→CRLF(2) + d(1) = 10.
            Check("editor-normalized line endings are counted without allocation", failures, checks, () =>
                lfHeavyText.Length <= 2000000 &&
                DocumentService.CountEditorNormalizedCharacters(lfHeavyText) == lfHeavyText.Length * 2L &&
                DocumentService.CountEditorNormalizedCharacters("a\r\nb\rc\nd") == 10L);

            var lfHeavySavePath = Path.Combine(tempRoot, "lf-heavy-save.mayo");
            await CheckAsync("LF-heavy documents are rejected on save after editor normalization", failures, checks, async () =>
                await ThrowsAsync<IOException>(() => documentService.SaveAsync(lfHeavySavePath, lfHeavyDocument)));

            var lfHeavyLoadPath = Path.Combine(tempRoot, "lf-heavy-load.txt");
            await File.WriteAllTextAsync(lfHeavyLoadPath, lfHeavyText);
            await CheckAsync("LF-heavy documents are rejected on load after editor normalization", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(lfHeavyLoadPath)));

            var autosaveService = new SettingsService(Path.Combine(tempRoot, "oversized-autosave-profile"));
            // The save must both throw IOException and leave no autosave file; returning without
            // an exception counts as a failure.
            Check("oversized autosaves are rejected on save", failures, checks, () =>
            {
                try
                {
                    autosaveService.SaveAutosave(overLimitDocument);
                    return false;
                }
                catch (IOException)
                {
                    return !File.Exists(autosaveService.AutosavePath);
                }
            });

            // Writes the oversized autosave directly, bypassing the size check in SaveAutosave, to
            // simulate a file that already exists on disk.
            Directory.CreateDirectory(autosaveService.BaseDirectory);
            await File.WriteAllTextAsync(
                autosaveService.AutosavePath,
                JsonSerializer.Serialize(overLimitDocument));
            // Restore must return null, move the file out of the autosave path, and leave a file
            // matching "autosave.mayo.corrupt-*" in the profile directory.
            Check("oversized autosaves are rejected on restore", failures, checks, () =>
                autosaveService.LoadAutosave() is null &&
                !File.Exists(autosaveService.AutosavePath) &&
                Directory.EnumerateFiles(autosaveService.BaseDirectory, "autosave.mayo.corrupt-*").Any());

            var lfAutosaveService = new SettingsService(Path.Combine(tempRoot, "lf-heavy-autosave-profile"));
            Check("LF-heavy autosaves are rejected on save after editor normalization", failures, checks, () =>
            {
                try
                {
                    lfAutosaveService.SaveAutosave(lfHeavyDocument);
                    return false;
                }
                catch (IOException)
                {
                    return !File.Exists(lfAutosaveService.AutosavePath);
                }
            });

            Directory.CreateDirectory(lfAutosaveService.BaseDirectory);
            await File.WriteAllTextAsync(
                lfAutosaveService.AutosavePath,
                JsonSerializer.Serialize(lfHeavyDocument));
            Check("LF-heavy autosaves are rejected on restore after editor normalization", failures, checks, () =>
                lfAutosaveService.LoadAutosave() is null &&
                !File.Exists(lfAutosaveService.AutosavePath) &&
                Directory.EnumerateFiles(lfAutosaveService.BaseDirectory, "autosave.mayo.corrupt-*").Any());

            // PlainText is deliberately out of step with the RTF body to test which one wins.
            var authoritativeRtfDocument = new PromptDocumentData
            {
                Title = "RTF authority",
                PlainText = "stale cached text",
                Rtf = @"{\rtf1\ansi Fresh visible script.}"
            };
            // Called directly rather than through a load, so the check tests only the
            // RTF-over-plain rule.
            DocumentService.NormalizeForEditor(authoritativeRtfDocument);
            Check("visible RTF text replaces stale cached plain text", failures, checks, () =>
                authoritativeRtfDocument.PlainText == "Fresh visible script.");

            // Expected mappings: \page, \sect and \row become newlines; \cell becomes a tab; the
            // space, joiner and direction marks become their matching Unicode characters.
            Check("RTF layout controls preserve WPF-visible text", failures, checks, () =>
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A\page B\sect C\enspace D\emspace E\qmspace F\zwj G\zwnj H\ltrmark I\rtlmark J\cell K\row L}") ==
                    "A\nB\nC\u2002D\u2003E\u2005F\u200DG\u200CH\u200EI\u200FJ\tK\nL");

            // Nested-table controls must be flagged as unsupported yet still flatten: \nestcell to
            // a tab and \nestrow to a newline, while \| and \: keep their literal symbol.
            Check("RTF nested-table and visible control semantics are safely flattened", failures, checks, () =>
                RtfTextConverter.ContainsUnsupportedEmbeddedContent(@"{\rtf1\ansi\nesttableprops A\nestcell B\nestrow C\|D\:E}") &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi\nesttableprops A\nestcell B\nestrow C\|D\:E}") == "A\tB\nC|D:E");

            // \~ becomes a no-break space, \_ a non-breaking hyphen, and \- (optional hyphen)
            // disappears. Escaped digits stay as digits, and \'3f and \'7f decode to their byte
            // values. Each UTF-16 unit after a backslash becomes '?', so the emoji, a surrogate
            // pair, gives "??".
            Check("RTF printable, whitespace, hyphen, digit, and replacement symbols match WPF text", failures, checks, () =>
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi\fcharset0 A\~B\_C\-D\!E\#F\[G\]H\`I\ J\tab K\0L\9M\?N\'3fO\'7fP\ΩQ\→R\😀S}") ==
                    "A\u00A0B‑CD!E#F[G]H`I J\tK0L9M?N?O\u007FP?Q?R??S");

            Check("RTF star marks destinations only before control words", failures, checks, () =>
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A\*Z}") == "AZ" &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A{\*Z}B}") == "AZB" &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A{\* Z}B}") == "A ZB" &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A{\*\unknown hidden}B}") == "AB");

            // Drawing-object text must be flagged as unsupported and also separated from the
            // preceding text by a newline when flattened.
            Check("legacy RTF drawing text is separated and safely flattened", failures, checks, () =>
                RtfTextConverter.ContainsUnsupportedEmbeddedContent(@"{\rtf1\ansi A\dptxbxtext B}") &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi A\dptxbxtext B}") == "A\nB");

            // A backslash before CR, LF or CRLF yields one newline each; a CRLF pair must not
            // count twice.
            Check("escaped physical RTF line breaks match WPF text", failures, checks, () =>
                RtfTextConverter.ToPlainText("{\\rtf1\\ansi A\\\r\nB\\\nC\\\rD}") == "A\nB\nC\nD");

            // Each five-character \page turns into one newline, and each newline counts as 2 under
            // editor normalization: 1,000,001 × 2 = 2,002,002... more exactly 2,000,002, which is
            // over the bound even though the source is only about 5 MB.
            const int repeatedPageCount = 1000001;
            // The capacity covers count × 5 characters plus 24 for the 12-character header and the
            // 3-character tail, so the builder never has to regrow.
            var repeatedPageContent = new System.Text.StringBuilder(repeatedPageCount * 5 + 24)
                .Append(@"{\rtf1\ansi ");
            for (var index = 0; index < repeatedPageCount; index++)
                repeatedPageContent.Append(@"\page");
            repeatedPageContent.Append(" x}");
            var repeatedPagePath = Path.Combine(tempRoot, "repeated-page.rtf");
            // Latin1 stores one byte per character, so the file size is predictable and the RTF
            // stays ASCII.
            await File.WriteAllTextAsync(
                repeatedPagePath,
                repeatedPageContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("repeated RTF page controls cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedPagePath)));

            // A single visible "x" followed by 1,000,001 paragraph marks; the trailing breaks
            // alone must push the normalized length over the bound.
            const int trailingParagraphCount = 1000001;
            var trailingParagraphContent = new System.Text.StringBuilder(trailingParagraphCount * 4 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < trailingParagraphCount; index++)
                trailingParagraphContent.Append(@"\par");
            trailingParagraphContent.Append('}');
            var trailingParagraphPath = Path.Combine(tempRoot, "trailing-paragraphs.rtf");
            await File.WriteAllTextAsync(
                trailingParagraphPath,
                trailingParagraphContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("trailing RTF paragraph controls cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(trailingParagraphPath)));

            // Each eight-character \nestrow becomes a newline worth 2 normalized characters, the
            // same amplification as the \page case.
            const int repeatedNestedRowCount = 1000001;
            var repeatedNestedRowContent = new System.Text.StringBuilder(repeatedNestedRowCount * 8 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < repeatedNestedRowCount; index++)
                repeatedNestedRowContent.Append(@"\nestrow");
            repeatedNestedRowContent.Append('}');
            var repeatedNestedRowPath = Path.Combine(tempRoot, "repeated-nested-row.rtf");
            await File.WriteAllTextAsync(
                repeatedNestedRowPath,
                repeatedNestedRowContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("repeated RTF nested-row controls cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedNestedRowPath)));

            // Each three-character escaped CRLF becomes one newline. This checks that the pair
            // counts toward the limit even though it yields only one line break.
            const int repeatedEscapedBreakCount = 1000001;
            var repeatedEscapedBreakContent = new System.Text.StringBuilder(repeatedEscapedBreakCount * 3 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < repeatedEscapedBreakCount; index++)
                repeatedEscapedBreakContent.Append(@"\" + "\r\n");
            repeatedEscapedBreakContent.Append('}');
            var repeatedEscapedBreakPath = Path.Combine(tempRoot, "repeated-escaped-break.rtf");
            await File.WriteAllTextAsync(
                repeatedEscapedBreakPath,
                repeatedEscapedBreakContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("repeated escaped RTF line breaks cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedEscapedBreakPath)));

            // Each \0 produces one visible digit, so 2,000,001 repetitions exceed the 2,000,000
            // bound without any line-ending doubling.
            const int repeatedPrintableSymbolCount = 2000001;
            var repeatedPrintableSymbolContent = new System.Text.StringBuilder(repeatedPrintableSymbolCount * 2 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < repeatedPrintableSymbolCount; index++)
                repeatedPrintableSymbolContent.Append(@"\0");
            repeatedPrintableSymbolContent.Append('}');
            var repeatedPrintableSymbolPath = Path.Combine(tempRoot, "repeated-printable-symbol.rtf");
            await File.WriteAllTextAsync(
                repeatedPrintableSymbolPath,
                repeatedPrintableSymbolContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("repeated printable RTF control symbols cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedPrintableSymbolPath)));

            // Each \*Z keeps its Z, as the star check above shows, so the 2,000,001 Zs must count
            // against the limit.
            const int repeatedLiteralAfterStarCount = 2000001;
            var repeatedLiteralAfterStarContent = new System.Text.StringBuilder(
                    repeatedLiteralAfterStarCount * 3 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < repeatedLiteralAfterStarCount; index++)
                repeatedLiteralAfterStarContent.Append(@"\*Z");
            repeatedLiteralAfterStarContent.Append('}');
            var repeatedLiteralAfterStarPath = Path.Combine(
                tempRoot,
                "repeated-literal-after-star.rtf");
            await File.WriteAllTextAsync(
                repeatedLiteralAfterStarPath,
                repeatedLiteralAfterStarContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("literal text after repeated RTF stars cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedLiteralAfterStarPath)));

            // Each \dptxbxtext inserts a newline, as the drawing-text check shows, so 1,000,001 of
            // them reach 2,000,002 normalized characters.
            const int repeatedDrawingTextCount = 1000001;
            var repeatedDrawingTextContent = new System.Text.StringBuilder(
                    repeatedDrawingTextCount * 11 + 24)
                .Append(@"{\rtf1\ansi x");
            for (var index = 0; index < repeatedDrawingTextCount; index++)
                repeatedDrawingTextContent.Append(@"\dptxbxtext");
            repeatedDrawingTextContent.Append('}');
            var repeatedDrawingTextPath = Path.Combine(
                tempRoot,
                "repeated-drawing-text.rtf");
            await File.WriteAllTextAsync(
                repeatedDrawingTextPath,
                repeatedDrawingTextContent.ToString(),
                System.Text.Encoding.Latin1);
            await CheckAsync("repeated RTF drawing-text controls cannot bypass the editor limit", failures, checks, async () =>
                await ThrowsAsync<InvalidDataException>(() => documentService.LoadAsync(repeatedDrawingTextPath)));

            // Unlike the files above, this load is expected to succeed and return cleaned content
            // rather than throw.
            var unsafeRtfPath = Path.Combine(tempRoot, "unsafe-embedded.rtf");
            await File.WriteAllTextAsync(
                unsafeRtfPath,
                @"{\rtf1\ansi Visible {\object\objdata 010203} camera text.}",
                System.Text.Encoding.Latin1);
            // Runs outside a Check; if it throws, every remaining check is skipped.
            var normalizedRtf = await documentService.LoadAsync(unsafeRtfPath);
            // Visible text on both sides of the object group must survive, and the returned Rtf
            // must neither be flagged nor contain \object in any letter case.
            Check("unsafe RTF embedded content is normalized", failures, checks, () =>
                normalizedRtf.PlainText.Contains("Visible", StringComparison.Ordinal) &&
                normalizedRtf.PlainText.Contains("camera text.", StringComparison.Ordinal) &&
                !RtfTextConverter.ContainsUnsupportedEmbeddedContent(normalizedRtf.Rtf) &&
                !normalizedRtf.Rtf.Contains(@"\object", StringComparison.OrdinalIgnoreCase));

            // Fonts, styles, list tables, headers, footers and a simple table are ordinary Word
            // output and must not be flagged.
            Check("benign Word RTF structures preserve rich formatting", failures, checks, () =>
                !RtfTextConverter.ContainsUnsupportedEmbeddedContent(
                    @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}{\stylesheet{\s0 Normal;}{\s1\b Heading;}}{\*\listtable{\list\listtemplateid1{\listlevel\levelnfc23\levelstartat1}\listid1}}{\*\listoverridetable{\listoverride\listid1\listoverridecount0\ls1}}{\header Header text}{\footer Footer text}\trowd\cellx1500\cellx3000\intbl First\cell Second\cell\row}"));

            // Each entry must be flagged: object data, pictures, raw binary, fields, shapes, data
            // fields, embedded HTML tags and XML nodes.
            var riskyRtfControls = new[]
            {
                @"{\rtf1{\object\objdata 010203}}",
                @"{\rtf1{\pict\pngblip 89504E47}}",
                @"{\rtf1\bin4 abcd}",
                @"{\rtf1{\field{\*\fldinst HYPERLINK ""https://example.invalid""}{\fldrslt link}}}",
                @"{\rtf1{\shp{\*\shpinst{\sp{\sn shapeType}{\sv 1}}}}}",
                @"{\rtf1{\*\datafield 010203}}",
                @"{\rtf1{\*\htmltag <img src='file:///example'>}}",
                @"{\rtf1{\*\xmlopen node}}"
            };
            // All() stops at the first entry that is not flagged, and that makes the whole check
            // fail.
            Check("embedded, field, drawing, and external RTF controls are rejected", failures, checks, () =>
                riskyRtfControls.All(RtfTextConverter.ContainsUnsupportedEmbeddedContent));

            // A doubled backslash is a literal backslash, so "object" and "pict" here are plain
            // text. They must be neither flagged nor lost.
            Check("escaped literal RTF control words remain safe", failures, checks, () =>
                !RtfTextConverter.ContainsUnsupportedEmbeddedContent(@"{\rtf1\ansi\b Literal \\object and \\pict text.\b0}") &&
                RtfTextConverter.ToPlainText(@"{\rtf1\ansi\b Literal \\object and \\pict text.\b0}").Contains(@"\object and \pict", StringComparison.Ordinal));

            var clearService = new SettingsService(Path.Combine(tempRoot, "clear-autosave-profile"));
            // Runs outside a Check, and creates the profile directory that the following writes
            // depend on.
            clearService.SaveAutosave(document);
            // A name that follows the corrupt-copy pattern used by autosave restore, so
            // ClearAutosave should treat it as recovery data.
            var recoveryCopy = clearService.AutosavePath + ".corrupt-20260720-120000";
            // A name that follows the hidden temporary-file pattern used near the autosave, which
            // cleanup should also remove.
            var transientCopy = Path.Combine(
                clearService.BaseDirectory,
                ".autosave.mayo.0123456789abcdef.tmp");
            var unrelatedFile = Path.Combine(clearService.BaseDirectory, "keep.txt");
            await File.WriteAllTextAsync(recoveryCopy, "recovery");
            await File.WriteAllTextAsync(transientCopy, "transient");
            await File.WriteAllTextAsync(unrelatedFile, "keep");
            // ClearAutosave must return true, delete the autosave, the corrupt copy and the temp
            // file, and leave the unrelated file in place.
            Check("autosave cleanup removes recovery and transient files", failures, checks, () =>
                clearService.ClearAutosave() &&
                !File.Exists(clearService.AutosavePath) &&
                !File.Exists(recoveryCopy) &&
                !File.Exists(transientCopy) &&
                File.Exists(unrelatedFile));

            var futureAutosaveService = new SettingsService(Path.Combine(tempRoot, "future-autosave-profile"));
            Directory.CreateDirectory(futureAutosaveService.BaseDirectory);
            // FormatVersion 2 marks a document newer than this build can read; the check name says
            // its content must not be lost.
            var futureAutosaveDocument = new PromptDocumentData
            {
                FormatVersion = 2,
                Title = "Future-format recovery",
                PlainText = "This content must survive routine cleanup."
            };
            var futureAutosaveJson = JsonSerializer.Serialize(futureAutosaveDocument);
            await File.WriteAllTextAsync(futureAutosaveService.AutosavePath, futureAutosaveJson);
            // Raw bytes are captured so the archived copy can be compared byte for byte, not just
            // parsed.
            var futureAutosaveBytes = await File.ReadAllBytesAsync(futureAutosaveService.AutosavePath);
            // Back-dating the file to 30 days old makes it look stale, so the check covers the
            // case where it could otherwise be pruned by age.
            File.SetLastWriteTimeUtc(futureAutosaveService.AutosavePath, DateTime.UtcNow.AddDays(-30));
            // Loading must refuse the newer document, move it to exactly one
            // "autosave.mayo.newer-*" file with identical bytes, and leave that archive untouched
            // by a later ClearAutosave.
            Check("old future-format autosave preservation survives pruning and routine cleanup", failures, checks, () =>
            {
                var loaded = futureAutosaveService.LoadAutosave();
                var preservedBeforeClear = Directory
                    .EnumerateFiles(futureAutosaveService.BaseDirectory, "autosave.mayo.newer-*")
                    .ToArray();
                if (loaded is not null || File.Exists(futureAutosaveService.AutosavePath) ||
                    preservedBeforeClear.Length != 1)
                {
                    return false;
                }

                return File.ReadAllBytes(preservedBeforeClear[0]).AsSpan().SequenceEqual(futureAutosaveBytes) &&
                    futureAutosaveService.ClearAutosave() && !File.Exists(futureAutosaveService.AutosavePath) &&
                    File.Exists(preservedBeforeClear[0]) &&
                    File.ReadAllBytes(preservedBeforeClear[0]).AsSpan().SequenceEqual(futureAutosaveBytes);
            });

            var blockedAutosaveService = new SettingsService(
                Path.Combine(tempRoot, "blocked-future-autosave-profile"));
            Directory.CreateDirectory(blockedAutosaveService.BaseDirectory);
            await File.WriteAllTextAsync(
                blockedAutosaveService.AutosavePath,
                futureAutosaveJson);
            // An open read handle without FileShare.Delete stops Windows from renaming or deleting
            // the file. Inside that window, load must return null, clear must report false, and
            // the original must stay unchanged with no archive made.
            Check("future autosave remains protected when quarantine is temporarily blocked", failures, checks, () =>
            {
                bool retainedWhileLocked;
                using (new FileStream(
                    blockedAutosaveService.AutosavePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    var loaded = blockedAutosaveService.LoadAutosave();
                    var cleared = blockedAutosaveService.ClearAutosave();
                    retainedWhileLocked = loaded is null && !cleared &&
                        File.Exists(blockedAutosaveService.AutosavePath) &&
                        File.ReadAllBytes(blockedAutosaveService.AutosavePath)
                            .AsSpan().SequenceEqual(futureAutosaveBytes) &&
                        !Directory.EnumerateFiles(
                            blockedAutosaveService.BaseDirectory,
                            "autosave.mayo.newer-*").Any();
                }

                // Once the handle is disposed, the same ClearAutosave call must succeed and
                // archive exactly one byte-identical copy.
                var clearedAfterLockReleased = blockedAutosaveService.ClearAutosave();
                var archived = Directory
                    .EnumerateFiles(blockedAutosaveService.BaseDirectory, "autosave.mayo.newer-*")
                    .ToArray();
                return retainedWhileLocked && clearedAfterLockReleased &&
                    !File.Exists(blockedAutosaveService.AutosavePath) &&
                    archived.Length == 1 && File.ReadAllBytes(archived[0])
                        .AsSpan().SequenceEqual(futureAutosaveBytes);
            });

            var futureSettingsService = new SettingsService(Path.Combine(tempRoot, "future-settings-profile"));
            Directory.CreateDirectory(futureSettingsService.BaseDirectory);
            // SchemaVersion 2 is newer than this build supports, mirroring the future-format
            // autosave above.
            var futureSettings = new AppSettings { SchemaVersion = 2, ScrollSpeed = 141 };
            var futureSettingsJson = JsonSerializer.Serialize(futureSettings);
            await File.WriteAllTextAsync(futureSettingsService.SettingsPath, futureSettingsJson);
            var futureSettingsBytes = await File.ReadAllBytesAsync(futureSettingsService.SettingsPath);
            File.SetLastWriteTimeUtc(futureSettingsService.SettingsPath, DateTime.UtcNow.AddDays(-30));
            // Load must fall back to defaults with SchemaVersion 1, archive the newer file as
            // "settings.json.newer-*" with identical bytes, and a later Save must write fresh
            // settings without touching that archive.
            Check("old future-format settings survive load and older-version save", failures, checks, () =>
            {
                var loaded = futureSettingsService.Load();
                var preservedArchives = Directory
                    .EnumerateFiles(futureSettingsService.BaseDirectory, "settings.json.newer-*")
                    .ToArray();
                if (loaded.SchemaVersion != 1 || File.Exists(futureSettingsService.SettingsPath) ||
                    preservedArchives.Length != 1 ||
                    !File.ReadAllBytes(preservedArchives[0]).AsSpan().SequenceEqual(futureSettingsBytes))
                {
                    return false;
                }

                futureSettingsService.Save(new AppSettings { ScrollSpeed = 101 });
                return File.Exists(futureSettingsService.SettingsPath) &&
                    File.Exists(preservedArchives[0]) &&
                    File.ReadAllBytes(preservedArchives[0]).AsSpan().SequenceEqual(futureSettingsBytes);
            });

            var blockedSettingsService = new SettingsService(
                Path.Combine(tempRoot, "blocked-future-settings-profile"));
            Directory.CreateDirectory(blockedSettingsService.BaseDirectory);
            await File.WriteAllTextAsync(
                blockedSettingsService.SettingsPath,
                futureSettingsJson);
            // While the file is locked, the archive move fails, and Save must then throw
            // IOException rather than overwrite the newer settings in place.
            Check("future settings cannot be overwritten when quarantine is temporarily blocked", failures, checks, () =>
            {
                bool protectedWhileLocked;
                using (new FileStream(
                    blockedSettingsService.SettingsPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    // Load is called only so that it tries, and fails, to archive the locked file;
                    // its result is not needed.
                    _ = blockedSettingsService.Load();
                    try
                    {
                        blockedSettingsService.Save(new AppSettings());
                        protectedWhileLocked = false;
                    }
                    catch (IOException)
                    {
                        protectedWhileLocked = File.Exists(blockedSettingsService.SettingsPath) &&
                            File.ReadAllBytes(blockedSettingsService.SettingsPath)
                                .AsSpan().SequenceEqual(futureSettingsBytes);
                    }
                }

                // After the lock is released, this Save must archive the newer file first and then
                // write; an IOException here lands in Check as a failure.
                blockedSettingsService.Save(new AppSettings());
                var preservedArchives = Directory
                    .EnumerateFiles(blockedSettingsService.BaseDirectory, "settings.json.newer-*")
                    .ToArray();
                return protectedWhileLocked && File.Exists(blockedSettingsService.SettingsPath) &&
                    preservedArchives.Length == 1 && File.ReadAllBytes(preservedArchives[0])
                        .AsSpan().SequenceEqual(futureSettingsBytes);
            });
        }
        catch (Exception ex)
        {
            // Reached only when a step outside Check or CheckAsync throws. The failure records the
            // exception type and HResult, and no further checks run.
            failures.Add($"{ex.GetType().FullName} (0x{ex.HResult:X8})");
        }
        finally
        {
            // Any exception during deletion is swallowed so that the report is still written; a
            // locked leftover file only leaves the temp directory behind.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); }
            catch { /* best-effort cleanup */ }
        }

        // The anonymous object serializes to the report; Passed and the return value both depend
        // only on whether failures is empty.
        var result = new
        {
            Application = "MayoPrompt",
            Version = typeof(SelfTestRunner).Assembly.GetName().Version?.ToString(),
            TestedAtUtc = DateTimeOffset.UtcNow,
            Passed = failures.Count == 0,
            Checks = checks,
            Failures = failures
        };
        var fullOutputPath = Path.GetFullPath(outputPath);
        // GetFullPath makes the directory part non-null for an ordinary file path, and
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);
        // CreateNew refuses to replace an existing report, and the final argument requests
        // asynchronous I/O for SerializeAsync.
        await using var stream = new FileStream(fullOutputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, true);
        await JsonSerializer.SerializeAsync(stream, result, new JsonSerializerOptions { WriteIndented = true });
        return failures.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs one synchronous assertion. It always adds exactly one entry to checks, and adds to
    /// failures when the result is false or an exception is thrown.
    /// </summary>
    private static void Check(string name, ICollection<string> failures, ICollection<object> checks, Func<bool> assertion)
    {
        try
        {
            // Any exception from the assertion, including one from Single() or a file call, is
            // caught below rather than ending the run.
            var passed = assertion();
            checks.Add(new { name, passed });
            if (!passed) failures.Add("Check failed: " + name);
        }
        catch (Exception ex)
        {
            checks.Add(new { name, passed = false });
            // Only the exception type and HResult go into the report, not the message.
            failures.Add($"{name}: {ex.GetType().FullName} (0x{ex.HResult:X8})");
        }
    }

    /// <summary>
    /// Async counterpart of Check with the same recording rules; the assertion is awaited inside
    /// the try, so asynchronous faults are caught too.
    /// </summary>
    private static async Task CheckAsync(string name, ICollection<string> failures, ICollection<object> checks, Func<Task<bool>> assertion)
    {
        try
        {
            var passed = await assertion();
            checks.Add(new { name, passed });
            if (!passed) failures.Add("Check failed: " + name);
        }
        catch (Exception ex)
        {
            checks.Add(new { name, passed = false });
            failures.Add($"{name}: {ex.GetType().FullName} (0x{ex.HResult:X8})");
        }
    }

    /// <summary>
    /// True when the action throws TException or a subtype, and false when it completes normally.
    /// Any other exception type is not caught here and reaches the calling CheckAsync as a failure.
    /// </summary>
    private static async Task<bool> ThrowsAsync<TException>(Func<Task> action) where TException : Exception
    {
        try
        {
            await action();
            return false;
        }
        catch (TException)
        {
            return true;
        }
    }
}
