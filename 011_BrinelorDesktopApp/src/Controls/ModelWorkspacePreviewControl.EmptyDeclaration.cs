using Avalonia.Controls;
#nullable disable
namespace Brinelor.Desktop.App.Controls;
public sealed partial class ModelWorkspacePreviewControl : Control
{
}
