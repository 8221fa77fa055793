/*
 * A modal window for parameter presets. Import and Export run through delegates passed in by its
 * creator, and Apply runs through a confirmation flow. Before reset, apply or export, it ends
 * in-progress numeric edits so the view model holds the values the user sees. Apply opens a second
 * dialog, built in code, where the user can save the current settings under a name, skip saving,
 * or cancel. The static apply method returns true only when the view model's active preset key
 * matches the key that was selected before applying.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Localization;
using System.Windows.Input;

namespace Brinelor.Desktop.App.Views.Dialogs;

public sealed partial class ParameterPresetDialog : Window
{
    /// <summary>
    /// The parameterless constructor sets these to already-completed no-op tasks, so Import and
    /// Export clicks do nothing in the designer or in tests.
    /// </summary>
    private readonly Func<Task> _importAsync;
    private readonly Func<Task> _exportAsync;
    /// <summary>
    /// Stays null when the parameterless constructor is used. Handlers that need it either return
    /// early or use a null-conditional call.
    /// </summary>
    private MainWindowViewModel? _viewModel;

    private static string UiText(string key)
    {
        // Texts are resolved on every call rather than cached, so each dialog built later uses the
        // language active at that moment.
        return ControlLanguageSubscription.ResolveTexts()[key];
    }

    /// <summary>
    /// Designer and unit-test compatibility. The desktop navigation surface should
    /// use the production overload so Import/Export wire to the existing services.
    /// </summary>
    public ParameterPresetDialog()
    {
        _importAsync = static () => Task.CompletedTask;
        _exportAsync = static () => Task.CompletedTask;
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent runs first. The no-op delegates are then replaced by
    /// the supplied ones.
    /// </summary>
    public ParameterPresetDialog(
        MainWindowViewModel viewModel,
        Func<Task> importAsync,
        Func<Task> exportAsync)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _importAsync = importAsync ?? throw new ArgumentNullException(nameof(importAsync));
        _exportAsync = exportAsync ?? throw new ArgumentNullException(nameof(exportAsync));
        _viewModel = viewModel;
        // Setting DataContext makes the markup bindings resolve against this view model.
        DataContext = viewModel;
    }

    private void ResetCura_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Clear edit mode first: a successful binding write would otherwise be
        // immediately overwritten by the numeric editor's unchanged draft.
        foreach (var editor in NumericEditorScope.Roots(this))
        {
            editor.CancelEdit();
        }

        // Does nothing when no view model was supplied.
        _viewModel?.ResetCuraDualExtrusionCommand.Execute(null);
    }

    private async void ApplyButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The command consumes only the committed ViewModel. Close editors before
        // reading the selected preset so an in-progress draft cannot race the apply.
        if (!NumericEditorScope.TryCommit(this)) return;
        if (_viewModel is null) return;
        // The result is discarded, and this window stays open whether the apply succeeds or not.
        _ = await ConfirmAndApplySelectedAsync(this, _viewModel);
    }

    /// <summary>
    /// Confirms whether the selected preset should replace the current settings and,
    /// when requested, first saves the current settings under the entered name.
    /// </summary>
    public static async Task<bool> ConfirmAndApplySelectedAsync(Window owner, MainWindowViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(viewModel);
        // Returns false without showing any confirmation when the view model reports that no apply
        // is possible.
        if (!viewModel.CanApplyParameterPreset) return false;

        var (choice, replacementName) = await ShowReplacementConfirmationAsync(owner, viewModel);
        if (choice == PresetReplacementChoice.Cancel) return false;

        // A Skip choice passes this check and goes straight to applying.
        if (choice == PresetReplacementChoice.Save &&
            !await viewModel.SaveCurrentParameterPresetAsync(replacementName))
        {
            // A failed save keeps the current settings.
            return false;
        }

        // The key is captured before applying so the result compares against what was requested.
        // For example, if A is selected and the active key is A afterwards, the result is true. If
        // the active key is still B, it is false. With no selection the key is null and the result
        // is false.
        var requestedKey = viewModel.SelectedParameterPresetOption?.Key;
        viewModel.ApplySelectedParameterPresetAndArchive();

        // A failed apply must not look successful.
        return requestedKey is not null &&
            string.Equals(viewModel.ActiveParameterPresetKey, requestedKey, StringComparison.Ordinal);
    }

    private static async Task<(PresetReplacementChoice Choice, string ReplacementName)> ShowReplacementConfirmationAsync(Window owner, MainWindowViewModel viewModel)
    {
        // This suggested name is returned unchanged unless Save is clicked.
        var replacementName = viewModel.CurrentParameterPresetSuggestedName;
        var nameField = new PpTextField
        {
            Text = replacementName,
            Watermark = UiText("Preset.CurrentName"),
            MaxLength = 80,
            InputAutomationId = "ParameterPresetReplacementNameInput"
        };
        AutomationProperties.SetAutomationId(nameField, "ParameterPresetReplacementNameField");

        var title = new TextBlock
        {
            Text = UiText("Preset.SaveCurrentQuestion"),
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        AutomationProperties.SetAutomationId(title, "ParameterPresetReplacementTitle");

        var description = DesktopPageDialogs.CreateBodyText(UiText("Preset.ReplaceArchiveQuestion"));
        AutomationProperties.SetAutomationId(description, "ParameterPresetReplacementDescription");

        // Column zero is star-sized, so the save button fills the spare width while skip and
        // cancel take only their content width on the right.
        var actions = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto"),
            ColumnSpacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        var saveButton = DesktopPageDialogs.CreateButton(UiText("Preset.SaveApply"), "Pp.Theme.Button.Primary", "ParameterPresetReplacementSaveButton");
        var skipButton = DesktopPageDialogs.CreateButton(UiText("Preset.ApplyWithoutSave"), "Pp.Theme.Button.Soft", "ParameterPresetReplacementSkipButton");
        var cancelButton = DesktopPageDialogs.CreateButton(UiText("Common.Cancel"), "Pp.Theme.Button.Ghost", "ParameterPresetReplacementCancelButton");
        saveButton.MinWidth = 112;
        skipButton.MinWidth = 132;
        cancelButton.MinWidth = 72;
        Grid.SetColumn(skipButton, 1);
        Grid.SetColumn(cancelButton, 2);
        actions.Children.Add(saveButton);
        actions.Children.Add(skipButton);
        actions.Children.Add(cancelButton);

        var content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 14,
            Children = { title, description, nameField, actions }
        };
        var confirmation = DesktopPageDialogs.CreateDialogWindow(UiText("Preset.Apply"), 460, 270, content);
        AutomationProperties.SetAutomationId(confirmation, "ParameterPresetReplacementDialog");
        AutomationProperties.SetName(confirmation, UiText("Preset.Apply"));

        saveButton.Click += (_, _) =>
        {
            // The lambda writes to the captured local, so the trimmed text reaches the return
            // below. A null field becomes an empty string.
            replacementName = nameField.Text?.Trim() ?? string.Empty;
            confirmation.Close(PresetReplacementChoice.Save);
        };
        skipButton.Click += (_, _) => confirmation.Close(PresetReplacementChoice.Skip);
        cancelButton.Click += (_, _) => confirmation.Close(PresetReplacementChoice.Cancel);
        // Awaits until one of the three buttons, or the window itself, closes the dialog.
        var choice = await confirmation.ShowDialog<PresetReplacementChoice>(owner);
        return (choice, replacementName);
    }

    /// <summary>
    /// Imports a preset and keeps the modal open so the operator
    /// can keep adjusting values before applying.
    /// </summary>
    private async void ImportButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Unlike export, no numeric edit is committed first, and the dialog is not closed
        // afterwards.
        await _importAsync();
    }

    private async void ExportButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Export runs only when every open numeric editor commits. Otherwise the click does
        // nothing.
        if (NumericEditorScope.TryCommit(this))
            await _exportAsync();
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private enum PresetReplacementChoice
    {
        /// <summary>
        /// Cancel is the zero value, which is what ShowDialog yields when the window closes without
        /// a result, so dismissing the dialog counts as a cancel.
        /// </summary>
        Cancel,
        Save,
        Skip
    }
}
