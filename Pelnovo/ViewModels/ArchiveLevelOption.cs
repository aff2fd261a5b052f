using CommunityToolkit.Mvvm.ComponentModel;
using Pelnovo.Domain.Enums;

namespace Pelnovo.ViewModels;

/// <summary>
/// One radio-style toggle in the archive pane's level group. When
/// <see cref="IsSelected"/> becomes true, the selection callback is invoked
/// with this option.
/// </summary>
public sealed partial class ArchiveLevelOption(
    PdfAConformance conformance,
    Action<ArchiveLevelOption> onSelected) : ObservableObject
{
    public PdfAConformance Conformance { get; } = conformance;

    /// <summary>Localization key: "Archive.Level." followed by the conformance name.</summary>
    public string LabelKey => "Archive.Level." + Conformance;

    /// <summary>
    /// Starts empty so bindings never see null before a translated label is assigned.
    /// </summary>
    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a change to true reports the option, so unchecking a sibling never fires the
        // callback; setting true on an already selected option raises nothing.
        if (value) onSelected(this);
    }
}
