/*
 * Immutable display row for one invoice. Every field must be set at creation, and amount, date,
 * seller and status arrive already formatted as text.
 */
namespace Pelnovo.ViewModels;

public sealed class InvoiceRowModel
{
    public required string FileName { get; init; }
    public required string InvoiceNumber { get; init; }
    public required string AmountText { get; init; }
    public required string DateText { get; init; }
    public required string SellerText { get; init; }
    public required string StatusText { get; init; }
    public required bool IsDuplicate { get; init; }
    public required bool ShowRecognized { get; init; }
    public required bool ShowUnrecognized { get; init; }
}
