/*
 * Holds one selectable redaction field: a fixed localization key and rule, plus an observable
 * label and checkbox state. The batch page reads IsSelected and Rule to build its rule list and
 * writes Label from LabelKey on each text refresh. CreateDefaults supplies six options in display
 * order.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnovo.Domain.Enums;

namespace Pelnovo.ViewModels;

/// <summary>
/// 批量脱敏可选字段，对应"脱敏字段"区的勾选框。
/// </summary>
public sealed partial class BatchFieldOption : ObservableObject
{
    /// <summary>多语言键，运行时取最新文案。</summary>
    public required string LabelKey { get; init; }

    /// <summary>
    /// The rule sent to the PDF service when this option is selected.
    /// </summary>
    public required SensitiveFieldRule Rule { get; init; }

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Invoice number, tax number and amount start selected; the tax label maps to the TaxIdentifier
    /// rule. The other three start cleared.
    /// </summary>
    public static List<BatchFieldOption> CreateDefaults() =>
    [
        new BatchFieldOption { LabelKey = "Batch.Field.InvoiceNo", Rule = SensitiveFieldRule.InvoiceNumber, IsSelected = true },
        new BatchFieldOption { LabelKey = "Batch.Field.TaxNo", Rule = SensitiveFieldRule.TaxIdentifier, IsSelected = true },
        new BatchFieldOption { LabelKey = "Batch.Field.Amount", Rule = SensitiveFieldRule.MonetaryAmount, IsSelected = true },
        new BatchFieldOption { LabelKey = "Batch.Field.Bank", Rule = SensitiveFieldRule.BankAccountNumber },
        new BatchFieldOption { LabelKey = "Batch.Field.Phone", Rule = SensitiveFieldRule.ContactPhone },
        new BatchFieldOption { LabelKey = "Batch.Field.Address", Rule = SensitiveFieldRule.MailingAddress }
    ];
}
