/*
 * Splits a PDF content byte stream into a flat token list in one forward pass. Tokenize dispatches
 * on the current byte, skips whitespace and comments, and hands strings, hex strings, names and
 * inline image data to reader methods that take the position by ref and leave it just past what
 * they consumed. Tokens keep byte offsets into the input, so callers can map back to the raw
 * bytes, plus decoded Bytes or Text where a reader produces them. Unterminated constructs end at
 * the end of data.
 */
using System.Text;

namespace App.Updates;

/// <summary>
/// PDF content tokenizer. Operates on raw bytes so multi-byte encodings
/// (UTF-8/UTF-16 strings, binary inline images) pass through untouched.
/// Unknown bytes degrade to a single-character token rather than throwing.
/// </summary>
internal static class PdfLexer
{
    private const byte OpenParen = (byte)'(';
    private const byte CloseParen = (byte)')';
    private const byte LessThan = (byte)'<';
    private const byte GreaterThan = (byte)'>';
    private const byte OpenBracket = (byte)'[';
    private const byte CloseBracket = (byte)']';
    private const byte Slash = (byte)'/';
    private const byte Percent = (byte)'%';
    private const byte Backslash = (byte)'\\';

    public static List<PdfToken> Tokenize(byte[] bytes)
    {
        // Capacity guesses one token per eight bytes, never below 16; empty input returns an empty
        // list.
        List<PdfToken> tokens = new List<PdfToken>(Math.Max(16, bytes.Length / 8));
        int pos = 0;
        int length = bytes.Length;
        while (pos < length)
        {
            switch (bytes[pos])
            {
                case byte b when IsWhitespace(b):
                    pos++;
                    continue;
                // A comment runs up to the next line-feed or carriage-return byte; that byte is
                // left for the whitespace case, and no token is emitted.
                case Percent:
                    while (pos < length && bytes[pos] != 10 && bytes[pos] != 13)
                    {
                        pos++;
                    }
                    continue;
                case OpenParen:
                    tokens.Add(ReadLiteralString(bytes, ref pos));
                    continue;
                // Two '<' bytes open a dictionary; a single '<' starts a hex string, so this
                // guarded case must stay ahead of the plain LessThan case.
                case LessThan when pos + 1 < length && bytes[pos + 1] == LessThan:
                    tokens.Add(new PdfToken
                    {
                        Kind = PdfTokenKind.DictionaryStart,
                        Start = pos,
                        End = pos + 2
                    });
                    pos += 2;
                    continue;
                case LessThan:
                    tokens.Add(ReadHexString(bytes, ref pos));
                    continue;
                // Both '>>' and a lone '>' become DictionaryEnd; a '>' closing a hex string never
                // gets here because ReadHexString consumes it. The width of 1 or 2 keeps End
                // exact.
                case GreaterThan:
                    {
                        int width = ((pos + 1 < length && bytes[pos + 1] == GreaterThan) ? 2 : 1);
                        tokens.Add(new PdfToken
                        {
                            Kind = PdfTokenKind.DictionaryEnd,
                            Start = pos,
                            End = pos + width
                        });
                        pos += width;
                        continue;
                    }
                case OpenBracket:
                    tokens.Add(new PdfToken
                    {
                        Kind = PdfTokenKind.ArrayStart,
                        Start = pos,
                        End = pos + 1
                    });
                    pos++;
                    continue;
                case CloseBracket:
                    tokens.Add(new PdfToken
                    {
                        Kind = PdfTokenKind.ArrayEnd,
                        Start = pos,
                        End = pos + 1
                    });
                    pos++;
                    continue;
                case Slash:
                    tokens.Add(ReadName(bytes, ref pos));
                    continue;
                // The two remaining delimiter bytes from IsDelimiter become one-byte Other tokens
                // whose Text is that single character.
                case 123:
                case 125:
                    tokens.Add(new PdfToken
                    {
                        Kind = PdfTokenKind.Other,
                        Start = pos,
                        End = pos + 1,
                        Text = ((char)bytes[pos]).ToString()
                    });
                    pos++;
                    continue;
            }
            // A run of regular bytes, ending at whitespace or any delimiter, becomes a Number when
            // IsNumber accepts it and an Operator otherwise; e.g. '12.5' is a Number, 'Tj' an
            // Operator.
            if (IsRegular(bytes[pos]))
            {
                int start = pos;
                while (pos < length && IsRegular(bytes[pos]))
                {
                    pos++;
                }
                string text = Encoding.ASCII.GetString(bytes, start, pos - start);
                bool isNumber = IsNumber(text);
                tokens.Add(new PdfToken
                {
                    Kind = (isNumber ? PdfTokenKind.Number : PdfTokenKind.Operator),
                    Start = start,
                    End = pos,
                    Text = text
                });
                // The bytes after the ID operator are binary image data that must not be
                // tokenized, so they are taken as one token up to and including the closing EI.
                if (!isNumber && text == "ID")
                {
                    tokens.Add(ReadInlineImageData(bytes, ref pos));
                }
            }
            else
            {
                tokens.Add(new PdfToken
                {
                    Kind = PdfTokenKind.Other,
                    Start = pos,
                    End = pos + 1,
                    Text = ((char)bytes[pos]).ToString()
                });
                pos++;
            }
        }
        return tokens;
    }

    /// <summary>
    /// Bytes holds the decoded string, while ContentStart and ContentLength give the raw span
    /// between the outer parentheses. Depth counts unescaped parentheses, so '(a(b)c)' is one token
    /// whose Bytes are 'a(b)c'.
    /// </summary>
    private static PdfToken ReadLiteralString(byte[] bytes, ref int pos)
    {
        int start = pos;
        pos++;
        int contentStart = pos;
        List<byte> buffer = new List<byte>(32);
        int depth = 1;
        while (pos < bytes.Length)
        {
            byte b = bytes[pos];
            if (b == Backslash)
            {
                pos++;
                // A backslash as the very last byte ends the loop and yields an unterminated
                // token.
                if (pos >= bytes.Length)
                {
                    break;
                }
                byte escaped = bytes[pos];
                // Named escapes become control bytes, e.g. byte 110 after a backslash adds byte
                // 10; escaped parentheses and backslash add themselves.
                switch (escaped)
                {
                    case 110:
                        buffer.Add(10);
                        pos++;
                        continue;
                    case 114:
                        buffer.Add(13);
                        pos++;
                        continue;
                    case 116:
                        buffer.Add(9);
                        pos++;
                        continue;
                    case 98:
                        buffer.Add(8);
                        pos++;
                        continue;
                    case 102:
                        buffer.Add(12);
                        pos++;
                        continue;
                    case OpenParen:
                        buffer.Add(OpenParen);
                        pos++;
                        continue;
                    case CloseParen:
                        buffer.Add(CloseParen);
                        pos++;
                        continue;
                    case Backslash:
                        buffer.Add(Backslash);
                        pos++;
                        continue;
                    // A backslash before CR, CRLF or LF is a line continuation: the line break is
                    // dropped and nothing is added.
                    case 13:
                        pos++;
                        if (pos < bytes.Length && bytes[pos] == 10)
                        {
                            pos++;
                        }
                        continue;
                    case 10:
                        pos++;
                        continue;
                }
                // Up to three octal digits are read, starting with the escaped byte itself; '\101'
                // gives 65, and '\777' (511) keeps only the low byte, 255.
                if (IsOctalDigit(escaped))
                {
                    int value = 0;
                    for (int digits = 0; digits < 3 && pos < bytes.Length && IsOctalDigit(bytes[pos]); digits++)
                    {
                        value = value * 8 + (bytes[pos] - 48);
                        pos++;
                    }
                    buffer.Add((byte)(value & 0xFF));
                    continue;
                }
                // Any other escaped byte is kept and its backslash dropped, so '\q' adds 'q'.
                buffer.Add(escaped);
                pos++;
                continue;
            }
            // Unescaped nested parentheses stay in Bytes; only the one that brings depth back to
            // zero closes the string, and it is left out of Bytes.
            if (b == OpenParen)
            {
                depth++;
            }
            else if (b == CloseParen)
            {
                depth--;
                if (depth == 0)
                {
                    int end = pos + 1;
                    pos = end;
                    return new PdfToken
                    {
                        Kind = PdfTokenKind.LiteralString,
                        Start = start,
                        End = end,
                        ContentStart = contentStart,
                        ContentLength = end - 1 - contentStart,
                        Bytes = buffer.ToArray()
                    };
                }
            }
            buffer.Add(b);
            pos++;
        }
        // Reaching the end of data without a balancing ')' returns what was collected, with End
        // and the content span running to the end of the input.
        return new PdfToken
        {
            Kind = PdfTokenKind.LiteralString,
            Start = start,
            End = bytes.Length,
            ContentStart = contentStart,
            ContentLength = Math.Max(0, bytes.Length - contentStart),
            Bytes = buffer.ToArray()
        };
    }

    /// <summary>
    /// Collects hex digit values and skips every other byte, whitespace included, until '&gt;' or
    /// the end of data. An odd digit count pads the last byte with a zero low nibble: '&lt;ABC&gt;'
    /// gives 0xAB, 0xC0.
    /// </summary>
    private static PdfToken ReadHexString(byte[] bytes, ref int pos)
    {
        int start = pos;
        pos++;
        int contentStart = pos;
        List<int> nibbles = new List<int>(32);
        while (pos < bytes.Length && bytes[pos] != GreaterThan)
        {
            int nibble = HexValue(bytes[pos]);
            if (nibble >= 0)
            {
                nibbles.Add(nibble);
            }
            pos++;
        }
        // ContentLength covers the raw bytes between the brackets, before decoding; when there is
        // no '>', it runs to the end.
        int contentEnd = pos;
        if (pos < bytes.Length && bytes[pos] == GreaterThan)
        {
            pos++;
        }
        byte[] decoded = new byte[(nibbles.Count + 1) / 2];
        for (int i = 0; i < nibbles.Count; i += 2)
        {
            int high = nibbles[i];
            int low = ((i + 1 < nibbles.Count) ? nibbles[i + 1] : 0);
            decoded[i / 2] = (byte)((high << 4) | low);
        }
        return new PdfToken
        {
            Kind = PdfTokenKind.HexString,
            Start = start,
            End = pos,
            ContentStart = contentStart,
            ContentLength = contentEnd - contentStart,
            Bytes = decoded
        };
    }

    /// <summary>
    /// Reads up to the next whitespace or delimiter, so a bare '/' gives an empty name; Text is the
    /// name without its slash, with #xx escapes decoded by DecodeName.
    /// </summary>
    private static PdfToken ReadName(byte[] bytes, ref int pos)
    {
        int start = pos;
        pos++;
        int contentStart = pos;
        while (pos < bytes.Length && IsRegular(bytes[pos]))
        {
            pos++;
        }
        return new PdfToken
        {
            Kind = PdfTokenKind.Name,
            Start = start,
            End = pos,
            ContentStart = contentStart,
            ContentLength = pos - contentStart,
            Text = DecodeName(bytes, contentStart, pos - contentStart)
        };
    }

    /// <summary>
    /// Start includes the one whitespace byte skipped after ID, and End lies just past the closing
    /// 'EI', so no separate EI operator token follows; with no match the token runs to the end of
    /// input.
    /// </summary>
    private static PdfToken ReadInlineImageData(byte[] bytes, ref int pos)
    {
        int start = pos;
        if (pos < bytes.Length && IsWhitespace(bytes[pos]))
        {
            pos++;
        }
        // Stops only at an 'EI' preceded by whitespace (or at offset 0) and followed by
        // whitespace, a delimiter or the end of data, so 'EI' bytes inside binary data without
        // such neighbours are passed over.
        while (pos < bytes.Length && (bytes[pos] != 69 || pos + 1 >= bytes.Length || bytes[pos + 1] != 73 || ((pos != 0 && !IsWhitespace(bytes[pos - 1])) || (pos + 2 < bytes.Length && !IsWhitespace(bytes[pos + 2]) && !IsDelimiter(bytes[pos + 2])))))
        {
            pos++;
        }
        pos = Math.Min(pos + 2, bytes.Length);
        return new PdfToken
        {
            Kind = PdfTokenKind.InlineImageData,
            Start = start,
            End = Math.Min(pos, bytes.Length)
        };
    }

    /// <summary>
    /// '#' plus two hex digits becomes one char, e.g. '#20' gives a space; a '#' without two valid
    /// hex digits after it is kept as is. Other bytes map straight to the char with the same code.
    /// </summary>
    private static string DecodeName(byte[] bytes, int offset, int count)
    {
        StringBuilder builder = new StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            byte b = bytes[offset + i];
            if (b == 35 && i + 2 < count)
            {
                int high = HexValue(bytes[offset + i + 1]);
                int low = HexValue(bytes[offset + i + 2]);
                if (high >= 0 && low >= 0)
                {
                    builder.Append((char)((high << 4) | low));
                    i += 2;
                    continue;
                }
            }
            builder.Append((char)b);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns 0 to 15 for ASCII digits and for a to f in either case, and -1 for anything else,
    /// which callers test to skip or reject the byte.
    /// </summary>
    private static int HexValue(byte value)
    {
        if (value >= 48 && value <= 57)
        {
            return value - 48;
        }
        if (value >= 97 && value <= 102)
        {
            return value - 97 + 10;
        }
        if (value >= 65 && value <= 70)
        {
            return value - 65 + 10;
        }
        return -1;
    }

    /// <summary>
    /// Accepts an optional sign, then digits and at most one dot, with at least one digit: '-3',
    /// '+.5' and '4.' pass, while '+', '.', '1.2.3' and '1e5' fail.
    /// </summary>
    private static bool IsNumber(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        int index = (((text[0] == '+' || text[0] == '-') ? 1 : 0));
        int digits = 0;
        int dots = 0;
        for (; index < text.Length; index++)
        {
            char ch = text[index];
            if (char.IsAsciiDigit(ch))
            {
                digits++;
                continue;
            }
            if (ch == '.')
            {
                dots++;
                if (dots > 1)
                {
                    return false;
                }
                continue;
            }
            return false;
        }
        return digits > 0;
    }

    /// <summary>
    /// The six bytes PDF treats as whitespace, NUL included.
    /// </summary>
    private static bool IsWhitespace(byte value)
    {
        switch (value)
        {
            case 0:
            case 9:
            case 10:
            case 12:
            case 13:
            case 32:
                return true;
            default:
                return false;
        }
    }

    private static bool IsDelimiter(byte value)
    {
        switch (value)
        {
            case Percent:
            case OpenParen:
            case CloseParen:
            case Slash:
            case LessThan:
            case GreaterThan:
            case OpenBracket:
            case CloseBracket:
            case 123:
            case 125:
                return true;
            default:
                return false;
        }
    }

    private static bool IsRegular(byte value)
    {
        if (!IsWhitespace(value))
        {
            return !IsDelimiter(value);
        }
        return false;
    }

    private static bool IsOctalDigit(byte value)
    {
        if (value >= 48)
        {
            return value <= 55;
        }
        return false;
    }
}
