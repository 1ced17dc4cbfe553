using System.Globalization;
using System.Text;

namespace MayoPrompt.Services;

/// <summary>
/// Splits a script into word-focus cues timed in beats: one per syllable plus breathing pauses.
/// </summary>
public static class BeatTimingService
{
    private const int MaxCueLength = 64;
    private const double CommaPause = 0.5;
    private const double SentencePause = 1;
    private const double ParagraphPause = 2;

    // Syllables of the number words zero..nineteen, and of twenty..ninety by tens digit.
    private const string SmallNumberSyllables = "21111112111312222322";
    private const string TensSyllables = "0022222322";

    // AppSettings.Normalize keeps FocusBeatsPerMinute in this range, and 300 is its default.
    private const double MinimumBpm = 120;
    private const double MaximumBpm = 720;
    private const double DefaultBpm = 300;

    public static int CountSyllables(string word)
    {
        if (string.IsNullOrEmpty(word)) return 0;
        string s = Compose(word);
        int total = 0;
        for (int i = 0; i < s.Length;)
        {
            if (char.IsDigit(s[i]))
            {
                i = ReadNumber(s, i, out int syllables);
                total += syllables;
                continue;
            }
            if (char.IsLetter(s[i]))
            {
                int start = i;
                while (i < s.Length && (char.IsLetter(s[i]) || IsMark(s[i])
                    || (IsApostrophe(s[i]) && i + 1 < s.Length && char.IsLetter(s[i + 1]))))
                {
                    i++;
                }
                total += CountLetterRun(s[start..i]);
            }
            else
            {
                // Hyphens, dots and other separators split the word into parts that are summed.
                i++;
            }
        }
        return total;
    }

    public static IReadOnlyList<PromptBeatToken> Tokenize(string text)
    {
        var tokens = new List<PromptBeatToken>();
        if (string.IsNullOrEmpty(text)) return tokens;
        int i = 0;
        while (i < text.Length)
        {
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            string piece = text[start..i];
            int lineBreaks = 0;
            for (; i < text.Length && char.IsWhiteSpace(text[i]); i++)
            {
                // CRLF, LF and CR each end one line.
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n'))) lineBreaks++;
            }
            // A blank line is a paragraph break, and only the piece's last cue stands before it.
            double endPause = lineBreaks >= 2 ? ParagraphPause : GetPunctuationPause(piece);
            if (CountWordChars(piece) == 0) continue;
            // Every cue of a spoken piece is kept, even one holding only an emoji, so nothing is lost.
            List<string> cues = SplitCue(piece).ToList();
            for (int c = 0; c < cues.Count; c++)
            {
                double pause = c == cues.Count - 1 ? endPause : GetPunctuationPause(cues[c]);
                tokens.Add(new PromptBeatToken(cues[c], CountSyllables(cues[c]), pause, GetOrpIndex(cues[c])));
            }
        }
        return tokens;
    }

    public static TimeSpan GetDuration(PromptBeatToken token, double beatsPerMinute)
    {
        double bpm = double.IsFinite(beatsPerMinute)
            ? Math.Clamp(beatsPerMinute, MinimumBpm, MaximumBpm)
            : DefaultBpm;
        return TimeSpan.FromMilliseconds(token.TotalBeats * 60_000 / bpm);
    }

    private static IEnumerable<string> SplitCue(string piece)
    {
        // Cuts fall between text elements so no accent or surrogate pair is torn from its letter.
        int start = 0;
        int position = 0;
        while (position < piece.Length && piece.Length > MaxCueLength)
        {
            int length = StringInfo.GetNextTextElementLength(piece, position);
            if (position + length - start > MaxCueLength && position > start)
            {
                yield return piece[start..position];
                start = position;
            }
            if (length > MaxCueLength)
            {
                // One element too long for any cue is clipped rather than left to overflow the stage.
                int cut = MaxCueLength - 1;
                if (char.IsHighSurrogate(piece[position + cut - 1])) cut--;
                yield return piece.Substring(position, cut) + "…";
                start = position + length;
            }
            position += length;
        }
        if (start < piece.Length) yield return piece[start..];
    }

    private static double GetPunctuationPause(string cue)
    {
        // Closing quotes and brackets sit after the punctuation that ends the phrase.
        int end = cue.Length;
        while (end > 0 && IsCloser(cue[end - 1])) end--;
        if (end == 0) return 0;
        return cue[end - 1] switch
        {
            '.' => IsAbbreviation(cue[..(end - 1)]) ? 0 : SentencePause,
            '!' or '?' or '…' => SentencePause,
            ',' or ';' or ':' => CommaPause,
            _ => 0
        };
    }

    private static bool IsAbbreviation(string beforeDot)
    {
        // Opening quotes and brackets are skipped: "(U.S." is still an initialism.
        string body = new(beforeDot.SkipWhile(c => !char.IsLetterOrDigit(c)).ToArray());
        if (body.Length == 0) return false;
        // "U.S." and "e.g." are dotted initialisms: every part is a single letter.
        if (body.Contains('.')) return body.Split('.').All(part => part.Length == 1 && char.IsLetter(part[0]));
        if (!body.All(char.IsLetter)) return false;
        // A lone capital is a name initial. English words carry a vowel, so a vowelless word that
        // is not an all-caps initialism ("Dr", "Mrs", "St", "vs") is an abbreviation.
        if (body.Length == 1) return char.IsUpper(body[0]);
        return !body.Any(IsVowel) && !body.All(char.IsUpper);
    }

    private static int GetOrpIndex(string cue)
    {
        // Common reading-point table: the fixation moves further in as words grow longer.
        int offset = CountWordChars(cue) switch { <= 1 => 0, <= 5 => 1, <= 9 => 2, <= 13 => 3, _ => 4 };
        for (int i = 0, seen = 0; i < cue.Length; i++)
        {
            if (char.IsLetterOrDigit(cue, i) && seen++ == offset) return i;
        }
        return 0;
    }

    private static int CountWordChars(string text) => text.Where((_, i) => char.IsLetterOrDigit(text, i)).Count();

    private static int CountLetterRun(string run)
    {
        string letters = new(run.Where(char.IsLetter).ToArray());
        // Short or vowelless all-caps words are initialisms read letter by letter; "W" is "double-u".
        if (letters.Length == run.Length && letters.All(char.IsUpper)
            && (letters.Length <= 3 || !letters.Any(IsVowel)))
        {
            return letters.Sum(letter => letter == 'W' ? 3 : 1);
        }
        string word = letters.ToLowerInvariant();
        int extra = 0;
        if (word.Length > 3 && word.EndsWith("nt") && IsApostrophe(run[^2]))
        {
            // "n't" is a syllable of its own ("couldn't", "isn't").
            word = word[..^2];
            extra = 1;
        }
        return CountVowelGroups(word) + extra;
    }

    private static int CountVowelGroups(string word)
    {
        int groups = 0;
        bool previousVowel = false;
        foreach (char c in word)
        {
            bool vowel = IsVowel(c);
            if (vowel && !previousVowel) groups++;
            previousVowel = vowel;
        }
        // A final e after a consonant is silent ("grape"), except in a consonant + "le" ending ("apple").
        if (groups > 1 && word.Length > 2 && word[^1] == 'e' && !IsVowel(word[^2])
            && !(word[^2] == 'l' && !IsVowel(word[^3])))
        {
            groups--;
        }
        return Math.Max(1, groups);
    }

    private static int ReadNumber(string s, int i, out int syllables)
    {
        var digits = new StringBuilder();
        bool grouped = false;
        for (; i < s.Length; i++)
        {
            if (char.IsDigit(s[i]))
            {
                digits.Append((char)('0' + (int)char.GetNumericValue(s[i])));
                continue;
            }
            // A thousands separator ("1,000") marks a quantity, never a year.
            if (s[i] != ',' || i + 3 >= s.Length || !s.Skip(i + 1).Take(3).All(char.IsDigit)
                || (i + 4 < s.Length && char.IsDigit(s[i + 4])))
            {
                break;
            }
            grouped = true;
        }
        syllables = CountNumber(digits.ToString(), grouped);
        return i;
    }

    private static int CountNumber(string digits, bool grouped)
    {
        // Leading zeros ("007") and very long runs are read digit by digit.
        if ((digits.Length > 1 && digits[0] == '0') || digits.Length > 15)
        {
            return digits.Sum(d => SmallNumberSyllables[d - '0'] - '0');
        }
        long n = long.Parse(digits, CultureInfo.InvariantCulture);
        if (digits.Length != 4 || grouped || n % 1000 == 0 || (n / 100 % 10 == 0 && n % 100 < 10))
        {
            return CountCardinal(n);
        }
        // A year is read in two pairs: "twenty twenty-six", "nineteen hundred", "nineteen oh five".
        long low = n % 100;
        return CountCardinal(n / 100) + (low == 0 ? 2 : low < 10 ? 1 + CountCardinal(low) : CountCardinal(low));
    }

    private static int CountCardinal(long n)
    {
        if (n < 20) return SmallNumberSyllables[(int)n] - '0';
        if (n < 100) return TensSyllables[(int)(n / 10)] - '0' + (n % 10 == 0 ? 0 : CountCardinal(n % 10));
        // "hundred", "thousand", "million", "billion" and "trillion" all have two syllables.
        long scale = n < 1000 ? 100 : 1000;
        while (n / scale >= 1000) scale *= 1000;
        return CountCardinal(n / scale) + 2 + (n % scale == 0 ? 0 : CountCardinal(n % scale));
    }

    private static bool IsVowel(char c)
    {
        c = char.ToLowerInvariant(c);
        // Accented vowels ("é", "ü") count by their base letter.
        return "aeiouyæøœ".Contains(c)
            || (c > 127 && "aeiouy".Contains(Decompose(c)[0]));
    }

    private static string Decompose(char c) => c.ToString().Normalize(NormalizationForm.FormD);

    private static bool IsApostrophe(char c) => c is '\'' or '\u2019' or '\u02BC';

    private static bool IsMark(char c) => char.GetUnicodeCategory(c)
        is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    private static bool IsCloser(char c) => c is '"' or '\'' || char.GetUnicodeCategory(c)
        is UnicodeCategory.ClosePunctuation or UnicodeCategory.FinalQuotePunctuation
        or UnicodeCategory.InitialQuotePunctuation;

    private static string Compose(string text)
    {
        // Composing turns "e" + combining acute into "é"; malformed UTF-16 is counted as it is.
        try
        {
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }
}
