/*
 * Wraps one vault entry snapshot as a read-only history list row. It forwards most fields and
 * joins the page count and the creation time into one localized meta line.
 */
using Pelnovo.Application.Contracts;

namespace Shell;

/// <summary>
/// 加密历史列表的一行：包装一条记录快照，供列表展示。
/// </summary>
public sealed class VaultEntryViewModel
{
    public VaultEntryViewModel(VaultEntryView entry) => Entry = entry;

    public VaultEntryView Entry { get; }

    /// <summary>原始文件名。</summary>
    public string FileName => Entry.FileName;

    /// <summary>页数 · 记录时间。</summary>
    public string MetaText => $"{Entry.PageCount} {Localization.Localize("Common.Pages")} · {Entry.CreatedAt:yyyy-MM-dd HH:mm}";

    /// <summary>打码后的密码。</summary>
    public string MaskedSecret => Entry.MaskedSecret;

    public bool HasOwnerSecret => Entry.HasOwnerSecret;
    public string MaskedOwnerSecret => Entry.MaskedOwnerSecret;

    /// <summary>
    /// A note made only of whitespace counts as no note here, but Note still returns it unchanged.
    /// </summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Entry.Note);

    /// <summary>备注原文。</summary>
    public string Note => Entry.Note;
}
