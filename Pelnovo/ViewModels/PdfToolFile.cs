/*
 * Holds one file's fixed path and name plus two bindable display strings that raise change
 * notifications when reassigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelnovo.ViewModels;

public sealed partial class PdfToolFile : ObservableObject
{
    public required string FilePath { get; init; }

    public required string FileName { get; init; }

    [ObservableProperty]
    private string _indexText = string.Empty;

    [ObservableProperty]
    private string _metaText = string.Empty;
}
