// Moved unchanged from CadEditorViewModel.CloseDesignTemplate.cs: ApplySystemTextAsync, the system-text editor's apply command (editor unreached, see CadEditorViewModel.StorageLabelConfirm.Unused.cs);
// written against a document/system-text API no part has (CadSystemTextGeometry.Create, CadDocument.Metadata, CadFeatureNode.Target/Source).
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Engine;
using Brinelor.Desktop.App.Platform;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Geometry;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Printability;
using TorviNia.Core.Procedural;
using TorviNia.Core.Processing;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Ai.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Applies the system-text draft in one of two ways: when the draft already has an object, the
    /// imported-mesh source of that object's feature is replaced in place; otherwise a new extruded
    /// region item is created. Both paths end by closing the editor and posting a status.
    /// InvalidDataException or InvalidOperationException from either path is shown in the editor's
    /// status and is not rethrown.
    /// </summary>
    private async Task ApplySystemTextAsync()
    {
        var editor = SystemTextEditor;
        // Nothing happens without a draft, or while the editor reports that it cannot apply.
        if (_systemTextDraft is not { } source || !editor.CanApply) return;
        try
        {
            // The rings are built before the branch, so a failure here stops both paths. Only the
            // new-item path uses them.
            var rings = CadSystemTextGeometry.Rings(source);
            // The object name is taken from the first text line, so the draft needs at least one
            // line.
            var objectName = CadTexts.Format("Design.SystemText.ObjectName", source.LineTexts[0]);
            var generated = new CadGeneratedSource { Kind = CadGeneratedSourceKind.SystemText, SystemText = source };
            // A known object id means the draft edits an existing object. The mesh is built on a
            // worker thread through Task.Run.
            if (_systemTextObjectId is { } objectId)
            {
                var mesh = await Task.Run(() => CadSystemTextGeometry.Create(source));
                var imported = ImportedMeshFactory.Create(mesh, objectName, "#36C6D3", null, null, CancellationToken.None) with { GeneratedSource = generated };
                // The replaced feature is the first one that targets the object and has an
                // imported-mesh source. If none exists, an InvalidOperationException is thrown,
                // and the catch below turns it into status text.
                var feature = _session.Document.Procedural?.Program.Nodes.FirstOrDefault(node => node.Target == objectId && node.Source is CadImportedMeshSource) ?? throw new InvalidOperationException(CadTexts["Design.SystemText.NoSource"]);
                await _session.ReplaceFeatureSourceAsync(feature.Id, imported, CancellationToken.None, Array.Empty<CadProceduralInputAsset>(), true);
                // The tree and then the preview are refreshed, so both show the replaced source.
                RefreshObjectTree();
                await RefreshPreviewAsync(CancellationToken.None, false, true, null);
            }
            else
            {
                // The new item is extruded from the rings to the draft's thickness, and the draft
                // is stored as its metadata.
                await CreateExtrudedRegionItemAsync(rings, objectName, "SystemText", true, document => document with
                {
                    Metadata = source.ToMetadata()
                }, CancellationToken.None, source.Thickness, false);
            }
            // The editor closes and the created-status message is set only when one of the two
            // paths succeeded.
            CloseSystemText();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.SystemText.Created", objectName), false);
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException) { editor.Status = exception.Message; }
    }
}
