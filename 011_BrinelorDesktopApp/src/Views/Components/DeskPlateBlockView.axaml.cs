/*
 * Code-behind that links numeric editors and image controls in the block to their view-model
 * items. Editor report, end-edit and load events all pass through ReportNumber, which gives a
 * DeskPlateNumber the editor's draft and error text; loading first restores a stored draft.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components
{
    public partial class DeskPlateBlockView : UserControl
    {
        public DeskPlateBlockView() => InitializeComponent();

        private void Number_Report(object? sender, System.EventArgs args) => ReportNumber(sender as PpNumericEditor);

        private void Number_EndEdit(object? sender, RoutedEventArgs args)
        {
            if (sender is PpNumericEditor editor)
            {
                // Posted to the dispatcher so the editor's state is read after the current
                // end-edit event has finished.
                Dispatcher.UIThread.Post(() => ReportNumber(editor), DispatcherPriority.Input);
            }
        }

        private void Number_Loaded(object? sender, RoutedEventArgs args)
        {
            // Restores only when no text has been typed, so live input is never overwritten.
            if (sender is PpNumericEditor editor && DataContext is DeskPlateNumber number &&
                number.RawDraftText is { } raw && !editor.HasUncommittedText)
            {
                editor.DraftText = raw;
                editor.TryCommit();
                ReportNumber(editor);
            }
        }

        private void Image_Click(object? sender, RoutedEventArgs args)
        {
            if (sender is Control { DataContext: DeskPlateImage image, } &&
                image.Command is { } command && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private static void ReportNumber(PpNumericEditor? editor)
        {
            if (editor?.DataContext is not DeskPlateNumber number)
            {
                return;
            }

            // Draft is null once committed; error text is sent only while the session has an
            // error.
            number.ReportDraft(editor.HasUncommittedText ? editor.DraftText : null,
                editor.Session.Error is null ? null : editor.ErrorText);
        }
    }
}
