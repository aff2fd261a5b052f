/*
 * Models one invoice field in a redaction preview: a trimmed raw value, a localized label and
 * value, and the batch field option whose selection decides masking. Create builds rows, and
 * RefreshLabels relabels them in place after a language change. The Option setter or
 * NotifyRedactionChanged makes bindings re-read IsRedacted. The mask width is the length times
 * 7.2, clamped to 44–150; a null value counts as 4 characters, giving 28.8, which is raised to 44.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnovo.Domain.Enums;
using Shell;

namespace Pelnovo.ViewModels;

/// <summary>
/// 发票字段预览行：原始值 + 展示标签 + 是否在打款批次里被勾选。
/// 打款批次页勾了对应字段时，脱敏预览把它显示为遮挡块。
/// </summary>
public sealed partial class InvoicePreviewRow : ObservableObject
{
    /// <summary>稳定标识，用来查找 i18n 的标签名，并在语言切换时重新取译文。</summary>
    public required string LabelKey { get; init; }

    /// <summary>字段原始值（可能为空：OCR 没识别到）。</summary>
    public string RawValue { get; init; }

    /// <summary>它对应的脱敏规则。</summary>
    public SensitiveFieldRule? Rule { get; init; }

    private BatchFieldOption _option;

    /// <summary>这一行对应打款批次里的可勾选字段。</summary>
    public BatchFieldOption Option
    {
        get => _option;
        set
        {
            // Only IsRedacted is raised here, not Option itself, because IsRedacted depends on the
            // option's selection.
            _option = value;
            OnPropertyChanged(nameof(IsRedacted));
        }
    }

    public bool HasValue => !string.IsNullOrWhiteSpace(RawValue);

    /// <summary>这一行最终会被脱敏。</summary>
    public bool IsRedacted => (Option?.IsSelected ?? false) && HasValue;

    /// <summary>选择状态在别处改了（全选/反选），让绑定它的行刷新。</summary>
    public void NotifyRedactionChanged() => OnPropertyChanged(nameof(IsRedacted));

    /// <summary>遮挡块宽度：按原始值的长度折算。</summary>
    public double RedactWidth => Math.Clamp((RawValue?.Length ?? 4) * 7.2, 44, 150);

    /// <summary>用本地化标签和原始值创建一行；没有值时显示“未识别”。</summary>
    public static InvoicePreviewRow Create(string labelKey, string? value, SensitiveFieldRule? rule = null)
    {
        // A whitespace-only value becomes null, so HasValue is false and Value shows the
        // "Common.Unrecognized" text instead.
        var raw = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return new InvoicePreviewRow
        {
            LabelKey = labelKey,
            RawValue = raw,
            Rule = rule,
            Label = Localization.Localize(labelKey),
            Value = raw ?? Localization.Localize("Common.Unrecognized"),
        };
    }

    public static void RefreshLabels(IEnumerable<InvoicePreviewRow> rows)
    {
        foreach (var row in rows)
        {
            row.Label = Localization.Localize(row.LabelKey);
            // Only unrecognized rows get a new Value; recognized rows keep their raw text in every
            // language.
            if (!row.HasValue)
                row.Value = Localization.Localize("Common.Unrecognized");
        }
    }

    /// <summary>本地化标签——跨语言标识由 <see cref="LabelKey"/> 承载，这个只是展示用。</summary>
    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private string _value = string.Empty;
}
