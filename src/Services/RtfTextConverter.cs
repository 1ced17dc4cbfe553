using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MayoPrompt.Services;

/// <summary>
/// Reads RTF as the editor shows it, through a small tokenizer of groups, destinations, control
/// words and control symbols, so services and tests need no WPF.
/// </summary>
public static class RtfTextConverter
{
    // Text past the 2,000,000-character editing limit is rejected anyway, so reading stops there;
    // the margin keeps a stopped text over the limit even without a final paragraph break.
    private const long StopAfterEditorCharacters = DocumentService.MaximumEditorCharacters + 2L;
    private const char ParagraphMark = '\0';

    private static readonly Dictionary<string, char>.AlternateLookup<ReadOnlySpan<char>> _wordCharacters = new Dictionary<string, char>
    {
        ["par"] = ParagraphMark, ["sect"] = ParagraphMark, ["page"] = ParagraphMark, ["row"] = ParagraphMark,
        ["nestrow"] = ParagraphMark, ["dptxbxtext"] = ParagraphMark, ["line"] = '\n',
        ["tab"] = '\t', ["cell"] = '\t', ["nestcell"] = '\t',
        ["emdash"] = '\u2014', ["endash"] = '\u2013', ["bullet"] = '\u2022',
        ["lquote"] = '\u2018', ["rquote"] = '\u2019', ["ldblquote"] = '\u201C', ["rdblquote"] = '\u201D',
        ["enspace"] = '\u2002', ["emspace"] = '\u2003', ["qmspace"] = '\u2005',
        ["zwbo"] = '\u200B', ["zwnbo"] = '\u2060', ["zwj"] = '\u200D', ["zwnj"] = '\u200C',
        ["ltrmark"] = '\u200E', ["rtlmark"] = '\u200F',
    }.GetAlternateLookup<ReadOnlySpan<char>>();

    // Tables, metadata, page furniture, data and field instructions that a RichTextBox never shows.
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> _hiddenDestinations = Words(
        "fonttbl colortbl stylesheet listtable listoverridetable info header headerl headerr headerf " +
        "footer footerl footerr footerf footnote annotation atnid atnauthor pict shppict nonshppict " +
        "objdata objclass objname fldinst datafield themedata colorschememapping latentstyles rsidtbl " +
        "generator listtext pntext pntxta pntxtb nonesttables shpinst bkmkstart bkmkend htmltag mhtmltag " +
        "xmlopen xmlclose xmlattrname xmlattrvalue xmlnstbl revtbl filetbl userprops docvar template");

    // Destinations whose text a RichTextBox shows, so \* does not hide them.
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> _shownDestinations = Words(
        "field fldrslt object result shptxt nesttableprops");

    // Words that bring objects, pictures, fields, drawings, nested tables or external references.
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> _unsupportedWords = Words(
        "object objdata objemb objlink objautlink objsub objpub objicemb objhtml objocx pict shppict " +
        "nonshppict bin field fldinst fldrslt datafield shp shpgrp shpinst shprslt shptxt htmltag " +
        "mhtmltag xmlopen xmlclose xmlattr xmlattrname xmlattrvalue do nesttableprops nestcell nestrow nonesttables");

    static RtfTextConverter()
    {
        // \ansicpgN and \'hh need the Windows code pages, which .NET Core only has through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string ToPlainText(string rtf)
    {
        return ToPlainText(rtf, out _);
    }

    /// <summary>
    /// Reads the text and notes unsupported embedded content in the same pass, so a document is
    /// not parsed twice when it is normalized.
    /// </summary>
    internal static string ToPlainText(string rtf, out bool containsUnsupportedEmbeddedContent)
    {
        var reader = new Reader(rtf, detectOnly: false);
        reader.Run();
        containsUnsupportedEmbeddedContent = reader.FoundUnsupported;
        return reader.Text;
    }

    public static bool ContainsUnsupportedEmbeddedContent(string rtf)
    {
        var reader = new Reader(rtf, detectOnly: true);
        reader.Run();
        return reader.FoundUnsupported;
    }

    /// <summary>
    /// Writes 7-bit RTF that reads back as <paramref name="text"/>, each line break as "\n".
    /// </summary>
    internal static string FromPlainText(string text)
    {
        var rtf = new StringBuilder(text.Length + 32).Append(@"{\rtf1\ansi\deff0\uc1 ");
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            switch (character)
            {
                case '\\' or '{' or '}':
                    rtf.Append('\\').Append(character);
                    break;
                case '\r' or '\n':
                    if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                    rtf.Append(@"\par ");
                    break;
                case '\t':
                    rtf.Append(@"\tab ");
                    break;
                default:
                    if (character is >= ' ' and < '\u007F') rtf.Append(character);
                    else rtf.Append(@"\u").Append((short)character).Append('?');
                    break;
            }
        }

        // Every paragraph ends with \par, as Word writes it, so a final line break survives reading.
        return rtf.Append(@"\par}").ToString();
    }

    private static HashSet<string>.AlternateLookup<ReadOnlySpan<char>> Words(string words)
    {
        return new HashSet<string>(words.Split(' ')).GetAlternateLookup<ReadOnlySpan<char>>();
    }

    private static bool IsUnsupported(ReadOnlySpan<char> word)
    {
        // Every legacy drawing-object word starts with "dp" (\dptxbx, \dprect, \dpline and so on).
        return _unsupportedWords.Contains(word) || word.StartsWith("dp", StringComparison.Ordinal);
    }

    private sealed class Reader
    {
        private readonly string _rtf;
        private readonly bool _detectOnly;
        private readonly StringBuilder _text = new();
        private readonly Stack<(bool Hidden, int FallbackLength)> _groups = new();
        private Decoder _decoder = Encoding.GetEncoding(1252).GetDecoder();
        private int _position;
        private bool _hidden;
        private int _fallbackLength = 1;
        private int _fallbackToSkip;
        private bool _star;
        private bool _decoderUsed;
        private long _editorCharacters;
        private bool _endsWithParagraph;
        private bool _ended;
        private bool _stopped;

        public Reader(string rtf, bool detectOnly)
        {
            _rtf = rtf;
            _detectOnly = detectOnly;
        }

        public bool FoundUnsupported { get; private set; }

        public string Text => _text.ToString();

        public void Run()
        {
            while (_position < _rtf.Length && !_ended && !_stopped)
            {
                char character = Next();
                switch (character)
                {
                    case '{':
                        OpenGroup();
                        break;
                    case '}':
                        CloseGroup();
                        break;
                    case '\\':
                        ReadControl();
                        break;
                    case '\r' or '\n':
                        // Physical line breaks are only source layout.
                        break;
                    default:
                        Literal(character);
                        break;
                }
            }

            FlushDecoder();
            // WPF's text has no break for the last paragraph mark.
            if (!_stopped && _endsWithParagraph) _text.Length--;
        }

        private char Next()
        {
            // The editor loads the RTF as Latin-1 bytes, so a character beyond U+00FF arrives as '?'.
            char character = _rtf[_position++];
            return character > '\u00FF' ? '?' : character;
        }

        private void OpenGroup()
        {
            EndToken();
            _fallbackToSkip = 0;
            _groups.Push((_hidden, _fallbackLength));
        }

        private void CloseGroup()
        {
            EndToken();
            _fallbackToSkip = 0;
            if (_groups.Count > 0) (_hidden, _fallbackLength) = _groups.Pop();
            // Whatever follows the document's outer group is not part of the document.
            _ended = _groups.Count == 0;
        }

        private void ReadControl()
        {
            if (_position >= _rtf.Length) return;
            char symbol = Next();
            if (char.IsAsciiLetter(symbol))
            {
                ReadWord();
                return;
            }

            switch (symbol)
            {
                case '\'':
                    if (_position + 1 < _rtf.Length && byte.TryParse(_rtf.AsSpan(_position, 2), NumberStyles.AllowHexSpecifier, null, out byte value))
                    {
                        _position += 2;
                        if (Shows()) AppendByte(value);
                    }
                    break;
                case '*':
                    if (_fallbackToSkip > 0) _fallbackToSkip--;
                    else _star = true;
                    break;
                case '\r' or '\n':
                    // An escaped physical line break is a paragraph mark.
                    if (Shows()) Append('\n', paragraph: true);
                    break;
                case '~':
                    if (Shows()) Append('\u00A0');
                    break;
                case '_':
                    if (Shows()) Append('\u2011');
                    break;
                case '-':
                    // An optional hyphen is only shown where a line wraps.
                    Shows();
                    break;
                default:
                    // \\, \{, \} and every other symbol stand for their own character.
                    Literal(symbol);
                    break;
            }
        }

        private void ReadWord()
        {
            int start = _position - 1;
            while (_position < _rtf.Length && char.IsAsciiLetter(_rtf[_position])) _position++;
            ReadOnlySpan<char> word = _rtf.AsSpan(start, _position - start);

            bool negative = _position + 1 < _rtf.Length && _rtf[_position] == '-' && char.IsAsciiDigit(_rtf[_position + 1]);
            if (negative) _position++;
            long parameter = 0;
            bool hasParameter = false;
            while (_position < _rtf.Length && char.IsAsciiDigit(_rtf[_position]))
            {
                // Clamping keeps absurdly long numbers from overflowing.
                parameter = Math.Min(parameter * 10 + _rtf[_position++] - '0', int.MaxValue);
                hasParameter = true;
            }

            if (negative) parameter = -parameter;
            if (_position < _rtf.Length && _rtf[_position] == ' ') _position++;

            if (IsUnsupported(word))
            {
                FoundUnsupported = true;
                if (_detectOnly)
                {
                    _ended = true;
                    return;
                }
            }

            bool star = _star;
            _star = false;
            if (word is "bin")
            {
                // Binary data is skipped whole, even inside hidden groups, so its bytes are never read as RTF.
                EndToken();
                _position += (int)Math.Min(Math.Max(parameter, 0), _rtf.Length - _position);
                if (_fallbackToSkip > 0) _fallbackToSkip--;
                return;
            }

            if (_fallbackToSkip > 0)
            {
                _fallbackToSkip--;
                return;
            }

            switch (word)
            {
                case "u":
                    if (Shows()) Append((char)(short)parameter);
                    _fallbackToSkip = _fallbackLength;
                    return;
                case "uc":
                    // A fallback is a few characters; an absurd \ucN must not swallow the text after it.
                    _fallbackLength = (int)Math.Clamp(parameter, 0, 16);
                    return;
                case "ansi":
                    SetCodePage(1252);
                    return;
                case "ansicpg":
                    if (hasParameter && parameter > 0) SetCodePage((int)parameter);
                    return;
                case "mac":
                    SetCodePage(10000);
                    return;
                case "pc":
                    SetCodePage(437);
                    return;
                case "pca":
                    SetCodePage(850);
                    return;
            }

            bool known = _wordCharacters.TryGetValue(word, out char character);
            // \* marks a destination that a reader which does not know it must skip.
            if (_hiddenDestinations.Contains(word) || (star && !known && !_shownDestinations.Contains(word)))
            {
                _hidden = true;
            }
            else if (known && Shows())
            {
                Append(character == ParagraphMark ? '\n' : character, paragraph: character == ParagraphMark);
            }
        }

        private void Literal(char character)
        {
            if (!Shows()) return;
            if (character >= '\u0080') AppendByte((byte)character);
            else Append(character);
        }

        private bool Shows()
        {
            _star = false;
            if (_fallbackToSkip > 0)
            {
                _fallbackToSkip--;
                return false;
            }

            return !_hidden && !_detectOnly;
        }

        private void EndToken()
        {
            _star = false;
            FlushDecoder();
        }

        private void AppendByte(byte value)
        {
            // A stateful decoder joins double-byte characters written as two \'hh escapes.
            Span<char> characters = stackalloc char[16];
            int count = _decoder.GetChars(new ReadOnlySpan<byte>(in value), characters, flush: false);
            _decoderUsed = true;
            for (int index = 0; index < count; index++) AppendText(characters[index]);
        }

        private void FlushDecoder()
        {
            if (!_decoderUsed) return;
            _decoderUsed = false;
            Span<char> characters = stackalloc char[16];
            int count = _decoder.GetChars(ReadOnlySpan<byte>.Empty, characters, flush: true);
            for (int index = 0; index < count; index++) AppendText(characters[index]);
        }

        private void SetCodePage(int codePage)
        {
            FlushDecoder();
            try
            {
                _decoder = Encoding.GetEncoding(codePage).GetDecoder();
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                // An unknown code page keeps the current one.
            }
        }

        private void Append(char character, bool paragraph = false)
        {
            FlushDecoder();
            AppendText(character, paragraph);
        }

        private void AppendText(char character, bool paragraph = false)
        {
            // Other control characters are not text the editor keeps.
            if (character < ' ' && character is not '\t' and not '\n') return;
            _text.Append(character);
            _editorCharacters += character == '\n' ? 2 : 1;
            _endsWithParagraph = paragraph;
            _stopped = _editorCharacters > StopAfterEditorCharacters;
        }
    }
}
