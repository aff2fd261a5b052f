namespace Pelnovo.ViewModels;

/// <summary>One finding in the Metadata report.</summary>
public sealed class MetadataReportRow
{
    /// <summary>Finding name, e.g. Author / Device / Time / Embedded-Hidden.</summary>
    public required string Title { get; init; }
    /// <summary>Why it's sensitive.</summary>
    public required string Description { get; init; }
    /// <summary>The current value, e.g. the PDF Author.</summary>
    public required string Value { get; init; }
    /// <summary>Risk tone key: High | Mid | Low.</summary>
    public required string Severity { get; init; }
    /// <summary>Localized severity label.</summary>
    public required string SeverityText { get; init; }
    /// <summary>Full right Tag text: <c>Clean</c> when found, <c>NoNeed</c> when empty.</summary>
    public required string TagText { get; init; }
}
