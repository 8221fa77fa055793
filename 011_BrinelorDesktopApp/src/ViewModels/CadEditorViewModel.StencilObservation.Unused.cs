// Left out of the build (011_remove.txt): the earlier StartStorageBoxCoreAsync, moved unchanged from
// CadEditorViewModel.StencilObservation.cs. It opens the box through an editor-host API no part has
// (StorageBoxTemplateSession.Create/Edit/Validate, StorageBoxEditorHost/EditHost, edit.Draft/Preview,
// TemplateExampleText.OpenStorageBoxAsync/TemplateStatus, LocalizedException, EditStatus/ResourceKeys,
// StatusMessage, panel StatusLocator/ValuesChanged); StartStorageBoxAsync/EditStorageBoxAsync now open it
// through the built LaunchStorageBoxAsync (CadEditorViewModel.cs.StorageBox.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	/// <summary>
	/// Opens a storage-box edit session, either fresh from initial values or over an existing
	/// instance, and wires its panel; any failure only sets a status message and returns.
	/// </summary>
	private async Task StartStorageBoxCoreAsync(
		Dictionary<string, TemplateParameterValue>? initial,
		CadPartSetTemplateInstance? existing,
		string? tab,
		CancellationToken token)
	{
		TemplateEditSession<CadPartSetTemplateInstance> edit;
		try
		{
			// When existing is null, initial is asserted non-null with !, and the new or edited
			// session is validated before anything else is opened.
			edit = existing is null ? StorageBoxTemplateSession.Create(initial!) : StorageBoxTemplateSession.Edit(existing);
			StorageBoxTemplateSession.Validate(edit);
			_boxFace = await TemplateExampleText.OpenStorageBoxAsync(edit.Draft, token);
			// With no existing instance, the session's committed instance is checked for a missing
			// font instead.
			var missingFont = StorageBoxMissingFontStatus(existing ?? edit.Committed);
			if (missingFont is not null) EditStatus = ResourceKeys.TemplateStatusMissingFont;
			var localization = EditHost(new StorageBoxEditorHost(), out var panel);
			edit.Preview(localization);
			// An exception thrown before this point leaves the earlier _boxEdit, region and
			// _boxPanel untouched.
			_boxEdit = edit;
			_boxRegion = StorageBoxTemplateGeometry.RegionIdentity.Outside;
			_boxPanel = panel;
			if (_boxPanel is not null && missingFont is not null) _boxPanel.StatusLocator = missingFont;
			// From here on, each panel value change calls UpdateStorageBoxPanel.
			if (_boxPanel is not null) _boxPanel.ValuesChanged += UpdateStorageBoxPanel;
			SelectStorageBoxTab(tab);
			SchedulePreviewRefresh();
			RefreshViewportDimensions();
		}
		catch (LocalizedException exception)
		{
			// Localized failures report their own resource key and arguments; every other
			// exception gets the generic internal-failure status below.
			StatusMessage = TemplateExampleText.TemplateStatus(exception.ResourceKey, exception.Arguments);
			return;
		}
		catch (Exception)
		{
			StatusMessage = TemplateExampleText.TemplateStatus(TemplateExampleText.InternalFailureResource);
			return;
		}
		// Reached only on success: the status is cleared and the visibility and instance-id
		// bindings are told to re-read.
		StatusMessage = null;
		OnPropertyChanged(nameof(IsNoSelectionPanelVisible));
		OnPropertyChanged(nameof(IsObjectPanelVisible));
		OnPropertyChanged(nameof(StorageBoxInstanceId));
	}
}
