using System.Collections.Generic;
using PdfSharp.Pdf;

namespace App.Updates;

/// <summary>
/// One selectable unit: a page's content stream or a Form XObject.
/// </summary>
internal sealed class ContentSource
{
    private IReadOnlyList<PdfToken>? tokens;

    private ContentSource()
    {
    }

    public PdfDictionary Owner { get; private init; }

    /// <summary>Decoded stream bytes.</summary>
    public byte[] Bytes { get; private init; } = Array.Empty<byte>();

    public PdfDictionary Resources { get; private init; }

    public double[] Matrix { get; private init; } = PdfMatrix.Identity;

    /// <summary>
    /// Tokens are produced lazily on first access and cached.
    /// </summary>
    public IReadOnlyList<PdfToken> Tokens => tokens ??= PdfLexer.Tokenize(Bytes);

    public static ContentSource? Create(PdfDictionary? owner, PdfDictionary? resources, double[]? matrix)
    {
        if (owner?.Stream == null) return null;

        byte[] bytes;
        try
        {
            bytes = owner.Stream.UnfilteredValue;
        }
        catch
        {
            return null;
        }

        // An owner with no stream, an unreadable stream or empty bytes yields null, so callers
        // skip it.
        if (bytes == null || bytes.Length == 0) return null;
        return new ContentSource { Owner = owner, Bytes = bytes, Resources = resources, Matrix = matrix ?? PdfMatrix.Identity };
    }

    public void ReplaceBytes(byte[] data)
    {
        // Without a stream there is nothing to write to.
        if (Owner?.Stream == null) return;

        // The bytes are stored unfiltered, so the dictionary drops /Filter and carries the new length
        Owner.Elements.Remove("/Filter");
        Owner.Elements.SetInteger("/Length", data.Length);
        Owner.Stream.Value = data;
    }
}
