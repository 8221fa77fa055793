/*
 * Lets the user edit a printer or filament profile in a window and manage the saved user profile
 * configurations kept by a configuration store. Most button handlers follow the same path: push
 * pending numeric editor text into the view model, check that the settings are valid, call the
 * store to add, overwrite, import or export, then reload the list and hand the stored name,
 * overrides and id back to the view model. A name clash within the same domain opens a modal
 * choice between overwrite, rename and cancel. Apply closes the window with the view model's
 * result and Cancel closes it with null. Failures of the caught exception types are traced and
 * shown in a small message window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Views.Dialogs;

public sealed partial class OrcaProfileSettingsDialog : Window
{
    /// <summary>
    /// Set to a default store in the parameterless constructor and replaced when a caller passes
    /// its own store.
    /// </summary>
    private readonly OrcaUserProfileConfigurationStore _configurationStore;
    /// <summary>
    /// Supplies the localized text table that UiText and UiFormat read, and calls
    /// RefreshLocalizedText when it fires.
    /// </summary>
    private readonly Services.ControlLanguageSubscription _language;

    /// <summary>
    /// Looks up a localized string by key through the indexer on the current language texts.
    /// </summary>
    private string UiText(string key)
    {
        return _language.Texts[key];
    }

    /// <summary>
    /// Formats a localized template with the given arguments, such as a copy name built from a
    /// profile name.
    /// </summary>
    private string UiFormat(string key, params object[] arguments)
    {
        return _language.Texts.Format(key, arguments);
    }

    public OrcaProfileSettingsDialog()
    {
        _language = new Services.ControlLanguageSubscription(this, RefreshLocalizedText);
        InitializeComponent();
        // Installs an empty draft registry so numeric editors have a scope even when no view model
        // is given; the view-model constructor replaces it.
        Controls.NumericEditorScope.SetRegistry(this, new Controls.NumericDraftRegistry());
        _configurationStore = new OrcaUserProfileConfigurationStore();
    }

    /// <summary>
    /// Chaining to the parameterless constructor runs first, so language, XAML, registry and
    /// default store all exist before the overrides below.
    /// </summary>
    public OrcaProfileSettingsDialog(
        OrcaProfileSettingsDialogViewModel viewModel,
        OrcaUserProfileConfigurationStore? configurationStore = null)
        : this()
    {
        // A null argument keeps the default store created by the chained constructor.
        _configurationStore = configurationStore ?? _configurationStore;
        DataContext = viewModel;
        // Points numeric editors at the view model's own edit registry, so a later TryCommit
        // writes into this view model.
        Controls.NumericEditorScope.SetRegistry(this, viewModel.NumericEdits);
    }

    /// <summary>
    /// Runs when the language subscription fires, and does nothing until DataContext holds the
    /// settings view model.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (DataContext is OrcaProfileSettingsDialogViewModel viewModel)
            viewModel.RefreshLocalizedText(_language.Texts);
    }

    /// <summary>
    /// Shrinks the window to fit the work area of its screen once it opens.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Uses the window's own screen and falls back to the primary one; with neither, the size
        // stays as set.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;

        // The margin must be a theme resource holding a double; if it is missing or another type,
        // the size is left unchanged.
        if (Application.Current?.TryGetResource(
                "Pp.Dialog.WorkAreaMargin",
                Application.Current.RequestedThemeVariant,
                out var margin) != true
            || margin is not double workAreaMargin)
            return;

        // Work area pixels are divided by scaling to get device-independent units. For example,
        // width 3840 at scaling 2.0 is 1920; with a margin of 48 the limit is 1872, so a Width of
        // 2000 becomes 1872. Math.Max keeps the limit at least 1 when the margin exceeds the area.
        var workingWidth = Math.Max(1, screen.WorkingArea.Width / screen.Scaling - workAreaMargin);
        var workingHeight = Math.Max(1, screen.WorkingArea.Height / screen.Scaling - workAreaMargin);
        Width = Math.Min(Width, workingWidth);
        Height = Math.Min(Height, workingHeight);
    }

    /// <summary>
    /// Lets the custom header drag the window.
    /// </summary>
    private void HeaderDragRegion_OnPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        // Only a left-button press starts a drag.
        if (!eventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // A press whose source has a Button, TextBox or ComboBox among its visual ancestors is
        // left to that control.
        if (eventArgs.Source is Visual source
            && source.GetVisualAncestors().Any(ancestor => ancestor is Button or TextBox or ComboBox))
            return;

        BeginMoveDrag(eventArgs);
        // Marking the event handled stops it from routing further once the move drag has begun.
        eventArgs.Handled = true;
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // A null result tells the caller of ShowDialog that nothing was applied.
        Close(null);
    }

    private void ApplyButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Pushes pending numeric text into the view model first. If that fails, the window stays
        // open.
        if (!Controls.NumericEditorScope.TryCommit(this))
            return;
        // With invalid settings the window also stays open, and no message is shown.
        if (DataContext is OrcaProfileSettingsDialogViewModel viewModel
            && !viewModel.HasInvalidSettings)
            Close(viewModel.CreateDialogResult());
    }

    private void CategoryButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Category buttons carry their SettingCategoryOption as DataContext, which is taken from
        // the item they render.
        if (DataContext is OrcaProfileSettingsDialogViewModel viewModel
            && sender is Button { DataContext: SettingCategoryOption option })
            viewModel.SelectCategory(option);
    }

    /// <summary>
    /// Imports one JSON profile file, stores it (resolving any name clash), then selects it and
    /// loads it into the editor.
    /// </summary>
    private async void ImportButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not OrcaProfileSettingsDialogViewModel viewModel)
            return;

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = UiText(viewModel.Domain == OrcaSettingDomain.Printer
                    ? "OrcaProfile.ImportPrinterTitle"
                    : "OrcaProfile.ImportFilamentTitle"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(UiText("OrcaProfile.FileType"))
                    {
                        Patterns = new[] { "*.json" },
                        MimeTypes = new[] { "application/json" }
                    }
                }
            });
            // Returns quietly when the picker is dismissed or the chosen item has no local file
            // path.
            if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path || string.IsNullOrWhiteSpace(path))
                return;

            // The import context passes the current domain, base profile, compatible printer and
            // setting definitions, so the draft is built against what the dialog is editing.
            var draft = await _configurationStore.ImportAsync(
                path,
                new OrcaUserProfileImportContext(
                    viewModel.Domain,
                    viewModel.BaseProfile,
                    viewModel.CompatiblePrinter,
                    viewModel.Definitions));
            var configurations = await _configurationStore.LoadAsync();
            // A clash means the same domain and a name equal apart from letter case; for example,
            // "PLA Fast" clashes with an existing "pla fast" filament profile.
            var conflict = configurations.FirstOrDefault(item => item.Domain == draft.Domain
                                                              && string.Equals(
                                                                  item.Name,
                                                                  draft.Name,
                                                                  StringComparison.OrdinalIgnoreCase));
            OrcaUserProfileConfiguration imported;
            if (conflict is null)
                imported = await _configurationStore.AddAsync(draft);
            else
            {
                // Cancel returns before any Add or Overwrite call is made for the draft.
                var choice = await ShowConflictChoiceAsync(draft.Name, isImport: true);
                if (choice == ProfileConflictChoice.Cancel)
                    return;
                if (choice == ProfileConflictChoice.Overwrite)
                    imported = await _configurationStore.OverwriteAsync(conflict.Id, draft);
                else
                {
                    // The rename prompt starts with the localized copy-name form of the draft's
                    // name; a blank or dismissed prompt ends the import.
                    var name = await PromptForNameAsync(
                        UiText("OrcaProfile.RenameImport"),
                        UiFormat("OrcaProfile.CopyName", draft.Name),
                        "OrcaProfileImportRenameInput");
                    if (string.IsNullOrWhiteSpace(name))
                        return;
                    imported = await _configurationStore.AddAsync(draft with { Name = name });
                }
            }

            // Reloads the list with the new id selected, then loads the stored name and overrides
            // so the editor matches what was saved.
            await RefreshConfigurationsAsync(viewModel, imported.Id);
            viewModel.ReplaceDraft(imported.Name, imported.Overrides, imported.Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or System.Text.Json.JsonException
                                              or InvalidDataException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            // The filter also catches JsonException and InvalidDataException, which come from
            // reading the imported file; other exception types are not caught here.
            await ShowMessageAsync(
                UiText("OrcaProfile.ImportFailedTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileImportErrorDialog");
        }
    }

    /// <summary>
    /// Writes the current edits, under the current profile name, to a chosen JSON file; the stored
    /// configuration list is not reloaded.
    /// </summary>
    private async void ExportButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (!Controls.NumericEditorScope.TryCommit(this))
            return;

        if (DataContext is not OrcaProfileSettingsDialogViewModel viewModel || viewModel.HasInvalidSettings)
            return;

        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = UiText(viewModel.Domain == OrcaSettingDomain.Printer
                    ? "OrcaProfile.ExportPrinterTitle"
                    : "OrcaProfile.ExportFilamentTitle"),
                SuggestedFileName = $"{SanitizeFileName(viewModel.ProfileName, UiText("OrcaProfile.DefaultName"))}.json",
                DefaultExtension = "json",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType(UiText("OrcaProfile.FileType"))
                    {
                        Patterns = new[] { "*.json" },
                        MimeTypes = new[] { "application/json" }
                    }
                }
            });
            // A dismissed picker gives a null file, and a non-local item gives no path; both end
            // the export quietly.
            if (file?.TryGetLocalPath() is not { } path || string.IsNullOrWhiteSpace(path))
                return;

            await _configurationStore.ExportAsync(
                viewModel.CreateConfigurationDraft(viewModel.ProfileName),
                path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            await ShowMessageAsync(
                UiText("OrcaProfile.ExportFailedTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileExportErrorDialog");
        }
    }

    /// <summary>
    /// Replaces a blank or whitespace name with the fallback before passing it to SafeFileName, so
    /// the suggested name is never just ".json".
    /// </summary>
    private static string SanitizeFileName(string value, string fallbackName)
    {
        return Cad.DesktopMultiItemOutput.SafeFileName(
            string.IsNullOrWhiteSpace(value) ? fallbackName : value,
            string.Empty);
    }

    /// <summary>
    /// Saves the current edits as a new user configuration under a name the user enters, using the
    /// same clash handling as import.
    /// </summary>
    private async void SaveAsButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (!Controls.NumericEditorScope.TryCommit(this))
            return;

        if (DataContext is not OrcaProfileSettingsDialogViewModel viewModel || viewModel.HasInvalidSettings)
            return;

        // The prompt runs before the try block and starts with the copy-name form of the current
        // profile name; a blank or dismissed prompt ends the handler.
        var name = await PromptForNameAsync(
            UiText("OrcaProfile.SaveAsTitle"),
            UiFormat("OrcaProfile.CopyName", viewModel.ProfileName),
            "OrcaProfileSaveAsNameInput");
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            var draft = viewModel.CreateConfigurationDraft(name);
            var configurations = await _configurationStore.LoadAsync();
            var conflict = configurations.FirstOrDefault(item => item.Domain == draft.Domain
                                                              && string.Equals(
                                                                  item.Name,
                                                                  draft.Name,
                                                                  StringComparison.OrdinalIgnoreCase));
            OrcaUserProfileConfiguration saved;
            if (conflict is null)
                saved = await _configurationStore.AddAsync(draft);
            else
            {
                // isImport false picks the save wording for the message and the rename button.
                var choice = await ShowConflictChoiceAsync(draft.Name, isImport: false);
                if (choice == ProfileConflictChoice.Cancel)
                    return;
                if (choice == ProfileConflictChoice.Overwrite)
                    saved = await _configurationStore.OverwriteAsync(conflict.Id, draft);
                else
                {
                    var renamed = await PromptForNameAsync(
                        UiText("OrcaProfile.RenameSave"),
                        UiFormat("OrcaProfile.CopyName", draft.Name),
                        "OrcaProfileSaveAsRenameInput");
                    if (string.IsNullOrWhiteSpace(renamed))
                        return;
                    saved = await _configurationStore.AddAsync(draft with { Name = renamed });
                }
            }

            await RefreshConfigurationsAsync(viewModel, saved.Id);
            viewModel.ReplaceDraft(saved.Name, saved.Overrides, saved.Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            await ShowMessageAsync(
                UiText("OrcaProfile.SaveAsFailedTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileSaveAsErrorDialog");
        }
    }

    /// <summary>
    /// Overwrites the selected user configuration in place with the current edits and keeps its id.
    /// </summary>
    private async void SaveButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (!Controls.NumericEditorScope.TryCommit(this))
            return;

        // Requires the view model to allow saving and to have a selected user configuration;
        // otherwise the click does nothing.
        if (DataContext is not OrcaProfileSettingsDialogViewModel viewModel
            || !viewModel.CanSaveSelectedConfiguration
            || viewModel.GetSelectedUserConfiguration() is not { } selected)
            return;

        try
        {
            // No OperationCanceledException handler is present here, so only the filtered types
            // below are shown to the user.
            var saved = await _configurationStore.OverwriteAsync(
                selected.Id,
                viewModel.CreateConfigurationDraft(viewModel.ProfileName));
            await RefreshConfigurationsAsync(viewModel, saved.Id);
            viewModel.ReplaceDraft(saved.Name, saved.Overrides, saved.Id);
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            await ShowMessageAsync(
                UiText("OrcaProfile.SaveFailedTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileSaveErrorDialog");
        }
    }

    /// <summary>
    /// Renames the selected user configuration, or, when none is selected, stores the current edits
    /// as a new configuration under the entered name.
    /// </summary>
    private async void RenameButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not OrcaProfileSettingsDialogViewModel viewModel || viewModel.HasInvalidSettings)
            return;

        var selected = viewModel.GetSelectedUserConfiguration();
        var name = await PromptForNameAsync(
            UiText(selected is null ? "OrcaProfile.CreateRenameCopyTitle" : "OrcaProfile.RenameTitle"),
            viewModel.ProfileName,
            "OrcaProfileRenameInput");
        // A name equal to the current one after trimming and ignoring case counts as no change;
        // for example, "My PLA " against "my pla" returns without a store call.
        if (string.IsNullOrWhiteSpace(name)
            || string.Equals(name.Trim(), viewModel.ProfileName.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            // The result is captured before the store call and passed to ReplaceDraft, so the
            // editor keeps these values rather than the stored overrides.
            var currentDraft = viewModel.CreateResult();
            var renamed = selected is null
                ? await _configurationStore.AddAsync(viewModel.CreateConfigurationDraft(name))
                : await _configurationStore.OverwriteAsync(
                    selected.Id,
                    viewModel.CreateConfigurationDraft(name));
            await RefreshConfigurationsAsync(viewModel, renamed.Id);
            viewModel.ReplaceDraft(renamed.Name, currentDraft, renamed.Id);
        }
        catch (OrcaUserProfileNameConflictException exception)
        {
            // Name conflicts reported by the store get their own title. This catch comes first, so
            // it takes these exceptions even if their type also matches the general filter.
            await ShowMessageAsync(
                UiText("OrcaProfile.NameConflictTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileRenameConflictDialog");
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or ArgumentException
                                              or InvalidOperationException)
        {
            await ShowMessageAsync(
                UiText("OrcaProfile.RenameFailedTitle"),
                FormatFailureForDisplay(exception),
                "OrcaProfileRenameErrorDialog");
        }
    }

    /// <summary>
    /// Reloads every configuration from the store and asks the view model to select the given id;
    /// it runs after each successful add or overwrite.
    /// </summary>
    private async Task RefreshConfigurationsAsync(
        OrcaProfileSettingsDialogViewModel viewModel,
        Guid selectedId)
    {
        var configurations = await _configurationStore.LoadAsync();
        viewModel.SetConfigurations(configurations, selectedId);
    }

    /// <summary>
    /// Shows a modal window and returns the user's choice for a name clash.
    /// </summary>
    private async Task<ProfileConflictChoice> ShowConflictChoiceAsync(string name, bool isImport)
    {
        var title = UiText("OrcaProfile.NameConflictTitle");
        var message = UiFormat(
            isImport ? "OrcaProfile.ConflictImportMessage" : "OrcaProfile.ConflictSaveMessage",
            name);
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold
        };
        var bodyText = DesktopPageDialogs.CreateBodyText(message);
        var overwriteButton = CreateActionButton(
            UiText("OrcaProfile.Overwrite"),
            "Pp.Theme.Button.Danger",
            "OrcaProfileConflictOverwriteButton");
        var renameButton = CreateActionButton(
            UiText(isImport ? "OrcaProfile.RenameImport" : "OrcaProfile.RenameSave"),
            "Pp.Theme.Button.Primary",
            "OrcaProfileConflictRenameButton");
        var cancelButton = CreateActionButton(
            UiText("Common.Cancel"),
            "Pp.Theme.Button.Ghost",
            "OrcaProfileConflictCancelButton");

        // Columns "*,*,Auto" give overwrite (in the default column 0) and rename equal widths,
        // while cancel is sized to its content.
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(renameButton, 1);
        Grid.SetColumn(cancelButton, 2);
        buttons.Children.Add(overwriteButton);
        buttons.Children.Add(renameButton);
        buttons.Children.Add(cancelButton);

        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 16,
            Children = { titleText, bodyText, buttons }
        };
        var dialog = DesktopPageDialogs.CreateDialogWindow(title, width: 520, height: 250, content: panel);
        Avalonia.Automation.AutomationProperties.SetAutomationId(dialog, "OrcaProfileConflictDialog");
        Avalonia.Automation.AutomationProperties.SetName(dialog, title);
        overwriteButton.Click += (_, _) => dialog.Close(ProfileConflictChoice.Overwrite);
        renameButton.Click += (_, _) => dialog.Close(ProfileConflictChoice.RenameAndImport);
        cancelButton.Click += (_, _) => dialog.Close(ProfileConflictChoice.Cancel);
        // Closing the window without a button returns default(ProfileConflictChoice), which is
        // Cancel because Cancel is 0.
        return await dialog.ShowDialog<ProfileConflictChoice>(this);
    }

    /// <summary>
    /// Returns the trimmed entered name, or null on cancel or on a window close without a result.
    /// Confirming an empty field returns an empty string, which callers treat as cancel.
    /// </summary>
    private async Task<string?> PromptForNameAsync(string titleText, string value, string automationId)
    {
        var title = new TextBlock
        {
            Text = titleText,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold
        };
        // MaxLength 80 limits the name length, and SelectAllOnFocus lets typing replace the
        // suggested name at once.
        var input = new Controls.PpTextField
        {
            Text = value,
            Label = UiText("OrcaProfile.NameLabel"),
            IsRequired = true,
            MaxLength = 80,
            SelectAllOnFocus = true,
            InputAutomationId = automationId
        };
        // The text field theme is applied only when the resource exists and is a ControlTheme;
        // otherwise the control's default look is kept.
        if (Application.Current?.TryGetResource(
                "Pp.Theme.TextField.Default",
                Application.Current.RequestedThemeVariant,
                out var textFieldTheme) == true
            && textFieldTheme is Avalonia.Styling.ControlTheme controlTheme)
            input.Theme = controlTheme;
        var confirmButton = CreateActionButton(
            UiText("OrcaProfile.Confirm"),
            "Pp.Theme.Button.Primary",
            "OrcaProfileNameConfirmButton");
        var cancelButton = CreateActionButton(
            UiText("Common.Cancel"),
            "Pp.Theme.Button.Ghost",
            "OrcaProfileNameCancelButton");
        var buttonBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(cancelButton, 1);
        buttonBar.Children.Add(confirmButton);
        buttonBar.Children.Add(cancelButton);
        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 14,
            Children = { title, input, buttonBar }
        };
        var dialog = DesktopPageDialogs.CreateDialogWindow(titleText, width: 480, height: 260, content: panel);
        Avalonia.Automation.AutomationProperties.SetAutomationId(dialog, "OrcaProfileNameDialog");
        Avalonia.Automation.AutomationProperties.SetName(dialog, titleText);
        // Text?.Trim() gives null when the field has no text, so the caller sees the same result
        // as a cancel.
        confirmButton.Click += (_, _) => dialog.Close(input.Text?.Trim());
        cancelButton.Click += (_, _) => dialog.Close(null);
        return await dialog.ShowDialog<string?>(this);
    }

    /// <summary>
    /// Shows a modal message with one close button and completes only after the user closes it.
    /// </summary>
    private async Task ShowMessageAsync(string titleText, string message, string automationId)
    {
        var title = new TextBlock
        {
            Text = titleText,
            FontSize = 18,
            FontWeight = Avalonia.Media.FontWeight.Bold
        };
        var body = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // The button id is built from the dialog id; for example, "OrcaProfileSaveErrorDialog"
        // gives "OrcaProfileSaveErrorDialogCloseButton".
        var closeButton = CreateActionButton(
            UiText("Common.Close"),
            "Pp.Theme.Button.Primary",
            $"{automationId}CloseButton");
        closeButton.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 14,
            Children = { title, body, closeButton }
        };
        var dialog = DesktopPageDialogs.CreateDialogWindow(titleText, width: 500, height: 260, content: panel);
        Avalonia.Automation.AutomationProperties.SetAutomationId(dialog, automationId);
        Avalonia.Automation.AutomationProperties.SetName(dialog, titleText);
        closeButton.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Writes the exception type name and message as a trace warning, then returns the localized
    /// text built by OrcaProfileRuntimePresentation. Each shown failure is therefore also traced.
    /// </summary>
    private string FormatFailureForDisplay(Exception exception)
    {
        System.Diagnostics.Trace.TraceWarning(
            "Orca profile operation failed ({0}): {1}",
            exception.GetType().Name,
            exception.Message);
        return Services.OrcaProfileRuntimePresentation.FormatFailure(exception, _language.Texts);
    }

    private static Controls.PpButton CreateActionButton(
        string text,
        string themeKey,
        string automationId)
    {
        var button = DesktopPageDialogs.CreateButton(text, themeKey, automationId);
        // A minimum width of 96 keeps short labels such as Cancel from making narrow buttons.
        button.MinWidth = 96;
        return button;
    }

    /// <summary>
    /// Result of the clash dialog. RenameAndImport also means "rename and save" when the dialog is
    /// raised from Save As.
    /// </summary>
    private enum ProfileConflictChoice
    {
        /// <summary>
        /// Zero, so a dialog closed without a choice reads as Cancel.
        /// </summary>
        Cancel = 0,
        Overwrite = 1,
        RenameAndImport = 2
    }
}
