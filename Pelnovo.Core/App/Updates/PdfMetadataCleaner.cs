using PdfSharp.Pdf;

namespace App.Updates;

/// <summary>
/// Blanks the document information entries, including /Producer,
/// and resets the creation and modification dates.
/// </summary>
internal static class PdfMetadataCleaner
{
    /// <summary>
    /// Blanks the text entries and sets both dates to the current local time, which reveals when
    /// the save was done.
    /// </summary>
    public static void ClearMetadata(PdfDocument document)
    {
        document.Info.Author = string.Empty;
        document.Info.Creator = string.Empty;
        document.Info.Subject = string.Empty;
        document.Info.Keywords = string.Empty;
        document.Info.Title = string.Empty;
        document.Info.CreationDate = DateTime.Now;
        document.Info.ModificationDate = DateTime.Now;
        document.Info.Elements.SetString("/Producer", string.Empty);
    }
}
