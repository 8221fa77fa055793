using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using System.IO;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): first forms of OpenAdvancedCommandAsync and RefreshAdvancedFieldVisibility
// (copied unchanged from CadEditorViewModel.cs, which builds them without the text-extrusion capture that no part has).
public sealed partial class CadEditorViewModel
{
    [RelayCommand]
    private async Task OpenAdvancedCommandAsync(CancellationToken cancellationToken)
    {
        if (!CanEditActiveDocument || IsAdvancedCommandOpen) return;
        var source = _session.Document;
        // Text outlines are captured from a detached snapshot, so the awaits below read a stable
        // copy of the objects and selection.
        var snapshot = source.CreateDetachedSnapshot();
        var assets = snapshot.Procedural?.Program.Inputs.ToList() ?? new List<CadProceduralInputAsset>();
        var textObjects = snapshot.Objects
            .Where(item => snapshot.SelectedObjectIds.Contains(item.Id) && item.ShapeKind == CadShapeKind.Text)
            .ToArray();
        if (textObjects.Length > 0)
        {
            IsBusy = true;
            try
            {
                foreach (var textObject in textObjects)
                {
                    foreach (var asset in await _meshCompiler.CaptureTextContoursAsync(
                        textObject, cancellationToken))
                    {
                        // Assets are deduplicated by Id, so an outline already listed as a program
                        // input is not added twice.
                        if (assets.All(existing => existing.Id != asset.Id)) assets.Add(asset);
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A different CAD document is not the same command source even when a
                // stable object identifier is reused by a newly imported project.
                if (!ReferenceEquals(source, _session.Document))
                    throw new InvalidOperationException("文字来源已变化，请重新打开命令。");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.OperationFailed",
                    GetCadFailureDetail(error)));
                return;
            }
            finally { IsBusy = false; }
        }
        _advancedAvailableAssets = assets;
        AdvancedCommands.Clear();
        foreach (var kind in Enum.GetValues<CadAdvancedGeometryKind>())
        {
            AdvancedCommands.Add(new NativeChoice<CadAdvancedGeometryKind>(kind, CadTexts[$"Advanced.Command.{kind}"]));
        }
        // The first command kind is always selected on open; the list is rebuilt from the enum
        // every time.
        SelectedAdvancedCommand = AdvancedCommands[0];
        IsAdvancedCommandOpen = true;
        NotifyStateProperties();
        ScheduleAdvancedPreflight();
    }


    private void RefreshAdvancedFieldVisibility()
    {
        var values = AdvancedValues();
        foreach (var item in AdvancedParameters)
        {
            // && binds tighter than ||, so this is (text extrusion and a section1 field) or
            // (topology selection and edges/opening).
            bool hideLegacyTextBindings =
                SelectedAdvancedCommand?.Value == CadAdvancedGeometryKind.TextExtrusion
                    && item.Field.Id is "section1.shape" or "section1.origin" or "section1.xAxis" or "section1.yAxis" ||
                _usesTopologySelection
                    && item.Field.Id is "edges" or "opening";
            item.IsVisible = !hideLegacyTextBindings && !IsBoundGeometryField(item.Field.Id) &&
                Brinelor.Desktop.Cad.CadAdvancedCommandInputs.IsActive(item.Field.Id, values);
        }
    }

}
