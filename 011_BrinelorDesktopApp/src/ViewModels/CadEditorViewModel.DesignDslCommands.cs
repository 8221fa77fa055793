/*
 * Lets the professional editor view the design as text in its own design language, check a draft
 * against the session, and apply the result. Opening loads the text from the session. Validation
 * stores a preview of the changes, but only if the draft did not change while the check ran. Apply
 * needs a preview that has changes and a text that still matches it. Closing cancels any running
 * check and drops the preview.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    public bool CanOpenDesignDsl => IsProfessionalEditor && CanModifyFormalDocument;

    /// <summary>
    /// Comparing the preview's text with the current text turns Apply off as soon as the user edits
    /// after checking, until the draft is checked again.
    /// </summary>
    public bool CanApplyDesignDsl => _dslPreview?.Changes is { Count: > 0 } && !IsBusy
        && _dslPreview.Text == DesignDslText;

    [RelayCommand]
    private void OpenDesignDsl()
    {
        if (!CanOpenDesignDsl)
            return;
        DesignDslText = _session.ReadDesignDsl();
        DesignDslError = string.Empty;
        DesignDslChanges = string.Empty;
        IsDesignDslOpen = true;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ValidateDesignDslAsync(CancellationToken cancellationToken)
    {
        if (!IsDesignDslOpen || IsBusy)
            return;
        IsBusy = true;
        DesignDslError = string.Empty;
        _dslPreview = null;
        var draft = DesignDslText;
        try
        {
            var preview = await _session.ValidateDesignDslAsync(draft, cancellationToken);
            // The draft was captured before the await. If the user typed or closed the panel
            // meanwhile, the result is dropped and the preview stays null.
            if (draft == DesignDslText && IsDesignDslOpen)
            {
                _dslPreview = preview;
                DesignDslChanges = preview.Changes.Count == 0 ? CadTexts["Design.Dsl.Unchanged"] : string.Join("\n", preview.Changes);
            }
        }
        catch (OperationCanceledException)
        {
            DesignDslChanges = CadTexts["Design.Dsl.Cancelled"];
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or System.Text.Json.JsonException)
        {
            DesignDslError = ex.Message;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(CanApplyDesignDsl));
        }
    }

    [RelayCommand]
    private void ApplyDesignDsl()
    {
        if (!CanApplyDesignDsl || _dslPreview is null)
            return;
        try
        {
            _session.ApplyDesignDsl(_dslPreview, DesignDslText);
            CloseDesignDsl();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            DesignDslError = ex.Message;
            // A failed apply discards the preview, so the text must be checked again before Apply
            // turns back on.
            _dslPreview = null;
            OnPropertyChanged(nameof(CanApplyDesignDsl));
        }
        finally
        {
            NotifyStateProperties();
        }
    }

    [RelayCommand]
    private void CloseDesignDsl()
    {
        ValidateDesignDslCommand.Cancel();
        _dslPreview = null;
        IsDesignDslOpen = false;
        OnPropertyChanged(nameof(CanApplyDesignDsl));
    }
}
