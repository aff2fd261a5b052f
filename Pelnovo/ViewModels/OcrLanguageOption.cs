using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelnovo.ViewModels;

public sealed partial class OcrLanguageOption : ObservableObject
{
    public required string Tag { get; init; }

    /// <summary>
    /// New options start selected, so every language the PDF service offers is used until the user clears
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;
}
