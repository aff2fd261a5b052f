/*
 * Represents one PDF lexical token: its kind, start and end positions, content span, and its text
 * or bytes.
 */
using System.Globalization;

namespace App.Updates;

internal sealed class PdfToken
{
    public PdfTokenKind Kind { get; init; }

    public int Start { get; init; }

    public int End { get; init; }

    public int ContentStart { get; init; }

    public int ContentLength { get; init; }

    public string Text { get; init; } = string.Empty;

    public byte[] Bytes { get; init; } = [];

    public bool IsString => Kind is PdfTokenKind.LiteralString or PdfTokenKind.HexString;

    /// <summary>
    /// Invariant culture makes "1.5" parse on any locale; text that is not a number yields 0.
    /// </summary>
    public double ParseNumber()
    {
        return double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }
}
