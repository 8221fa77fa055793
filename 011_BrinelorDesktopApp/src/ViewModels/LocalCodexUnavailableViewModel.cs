/*
 * A view model whose every member is constant: never busy, with empty texts, no comparison image
 * and null commands.
 */
using Avalonia.Media.Imaging;
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class LocalCodexUnavailableViewModel
{
    public bool Busy => false;
    public string Status => "";
    public string ElapsedText => "";
    public bool ComparisonOpen => false;
    public string ComparisonLabel => "";
    public Bitmap? ComparisonImage => null;
    /// <summary>
    /// Each command getter returns null, and the null-forgiving operator hides the nullable
    /// warning.
    /// </summary>
    public ICommand CompareBeforeCommand => null!;
    public ICommand CompareAfterCommand => null!;
    public ICommand CloseComparisonCommand => null!;
}
