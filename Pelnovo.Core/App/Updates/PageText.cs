namespace App.Updates;

/// <summary>
/// The text of one page as shown by its content streams: runs in content order, and the page
/// rotation (0/90/180/270).
/// </summary>
internal sealed class PageText
{
    public required int PageNumber { get; init; }

    public required int Rotate { get; init; }

    public required IReadOnlyList<TextRun> Runs { get; init; }
}

/// <summary>
/// Glyphs that follow each other on one baseline, possibly over several show operations.
/// X/Y is the start of the run on the baseline and FontSize its size, both in page user space.
/// </summary>
internal sealed class TextRun
{
    public List<TextGlyph> Glyphs { get; } = [];

    /// <summary>Always the glyphs' chars in order.</summary>
    public string Text => string.Concat(Glyphs.Select(glyph => glyph.Chars));

    public double X { get; init; }

    public double Y { get; init; }

    public double FontSize { get; init; }

    /// <summary>False when the text matrix is degenerate, so the position means nothing.</summary>
    public bool PositionReliable { get; init; }

    /// <summary>Where the next glyph would start (after the last advance).</summary>
    internal double EndX { get; set; }

    internal double EndY { get; set; }
}

/// <summary>
/// One character code of a string operand: the text it stands for and where its bytes lie in the
/// operand's decoded bytes.
/// </summary>
internal sealed class TextGlyph
{
    public required string Chars { get; init; }

    public required ContentSource Source { get; init; }

    /// <summary>The string operand token the code was read from.</summary>
    public required PdfToken Token { get; init; }

    public required int ByteOffset { get; init; }

    public required int ByteLength { get; init; }

    /// <summary>Where the glyph starts on the baseline, in page user space.</summary>
    public double X { get; init; }

    /// <summary>Set once a keyword has claimed the glyph.</summary>
    public bool Removed { get; set; }
}
