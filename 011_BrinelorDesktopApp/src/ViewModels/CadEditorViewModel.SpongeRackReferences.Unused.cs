/*
 * Rebuilds the sponge-rack part of one role from its template, then brings the matching printee's
 * template geometry in line with the new parameters. The printee is looked up first and handed to
 * the sync, and the sync runs only after a successful rebuild.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Brinelor.Desktop.Localization;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.HostContracts;
using TorviNia.Importing;
using PriraFen.Core;
using PriraFen.Modeling;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.SpongeRackReferences.cs; called nowhere, written
// against a printee/quote service (SlicingQuoteCalculatorService, CadPartSetModelTemplateService, CadPartGeometryService) no part has.
public sealed partial class CadEditorViewModel {
	#region SPONGE_RACK_CAD
	public async Task TryRebuildSpongeRackTemplateAsync(string role, CancellationToken token, Dictionary<string, TemplateParameterValue>? initial = null) {
		// The printee is taken before the rebuild and passed to the sync as the existing entry.
		var existing = SlicingQuoteCalculatorService.FindPrintee(SelectedDocument, role);
		// A false result from the rebuild returns at once, so no sync runs.
		if (!await TryRebuildCadPartTemplateAsync(CadPartSetModelTemplateService.SpongeRackDefinition, role, token, initial)) return;
		// The parameters come from the document's template instance stored under the role's
		// property key.
		await SlicingQuoteCalculatorService.SyncPrinteeTemplateGeometryAsync(SelectedDocument, role, SlicingQuoteCalculatorService.SpongeRackParameters(Document.TemplateInstances[CadPartGeometryService.CadRoleProperty(role)]), existing);
	}
	#endregion
}
