using Avalonia.Controls;

namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// Visual shell for the queue-delete confirmation.
/// </summary>
public sealed partial class QueueDeleteConfirmationContent : UserControl
{
    /// <summary>
    /// Only loads the markup; the overlay binds to its view model.
    /// </summary>
    public QueueDeleteConfirmationContent() => InitializeComponent();
}
