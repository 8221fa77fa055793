/*
 * Serves the shim-wedge dimension overlay. It picks the design item the overlay measures, either
 * the item in an open shim-wedge edit or a single selected item built from the shim-wedge
 * template, and it picks the banner text from the edit session's state. It also offers a wait that
 * settles three background task fields, and a word wrapper for long labels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Importing;

using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.AiClient;
using TorviNia.Core;
using Point = Avalonia.Point;
using Vector = Avalonia.Vector;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Runs up to 8 rounds. Each round snapshots the three task fields and waits for all of them.
    /// It returns once none of the fields was replaced during the wait. After the eighth round it
    /// returns anyway, even if tasks are still being swapped.
    /// </summary>
    internal async Task WaitShimWedgeBackgroundAsync()
    {
        for (var round = 0; round < 8; round++)
        {
            var evaluation = _shwEvaluation;
            var fixes = _shwFixTask;
            var styles = _shwStyleWarm;
            // The empty continuation completes whether the tasks succeed, fault or cancel, so a
            // failed background task never throws here.
            await Task.WhenAll(evaluation, fixes, styles).ContinueWith(
                static _ => { }, TaskScheduler.Default);
            // Yielding lets queued continuations run, including ones that may assign new tasks,
            // before the fields are compared.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _shwEvaluation)
                && ReferenceEquals(fixes, _shwFixTask)
                && ReferenceEquals(styles, _shwStyleWarm))
            {
                return;
            }
        }
    }

    private TorviNia.Core.Templates.CadPartSetTemplateInstance? _shwResult;

    private static ViewportDimensionGroupOption[] ShimWedgeDimensionGroups =>
        DimensionGroups("shimwedge", ("auto", "Template.Dim.Group.AutoShort"),
            ("overall", "ShimWedge.Dim.Group.Overall"),
            ("height", "ShimWedge.Dim.Group.Height"),
            ("contact", "ShimWedge.Dim.Group.Contact"),
            ("groove", "ShimWedge.Dim.Group.Groove"),
            ("path", "ShimWedge.Dim.Group.Path"));

    /// <summary>
    /// Outside a shim-wedge edit, a target exists only when no other template editor is open and
    /// exactly one item is selected.
    /// </summary>
    private Guid? ShimWedgeDimensionTarget()
    {
        if (_shwEdit is not null)
        {
            return _shwItemId;
        }

        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null
            && _tcapEdit is null && _kplEdit is null && _lhkEdit is null && _bgcEdit is null
            && _tbrEdit is null && _srkEdit is null && _sdhEdit is null && _hphEdit is null
            && _windEdit is null && _clipEdit is null && _standEdit is null && _lidEdit is null
            && _penEdit is null && _trayEdit is null && _boxEdit is null && _doorEdit is null
            && _labelEdit is null && _deskEdit is null && _nameplateEdit is null
            && _selectedDesignItemIds is [var selectedItemId])
        {
            // When the item has no part set, the null-conditional yields null, the template id
            // match fails, and null is returned.
            return _session.FindPartSetByItem(selectedItemId, true)?.Instance.TemplateId
                is "home-hardware.shim-wedge"
                ? selectedItemId
                : null;
        }

        return null;
    }

    /// <summary>
    /// While editing, the last field group is read with the null-forgiving operator, so it is
    /// expected to be set whenever an edit session exists.
    /// </summary>
    private string ShimWedgeAutoGroup => _shwEdit is not null ? _shwLastFieldGroup! : "overall";

    /// <summary>
    /// The checks run in order of precedence: an await state first, then a usable result (no
    /// banner), then a diagnostic conflict. A non-invalid state shows a committed version or a
    /// preview. An invalid state shows the building text.
    /// </summary>
    private string? ShimWedgeDimensionBanner()
    {
        var session = _shwEdit;
        if (session is null)
        {
            return null;
        }
        if (_shwAwait.HasValue)
        {
            return CadTexts["ShimWedge.Dim.Banner.Await"];
        }
        if (session.CanUseCurrentResult)
        {
            return null;
        }
        if (_shwDiagnostic.HasValue)
        {
            return CadTexts["ShimWedge.Dim.Banner.Conflict"];
        }
        if (session.State != TemplateEditState.Invalid)
        {
            return session.Committed is { } committed
                ? CadTexts.Format("ShimWedge.Dim.Banner.Committed", committed.ResultVersion)
                : _shwResult is null
                    ? null
                    : CadTexts["ShimWedge.Dim.Banner.Preview"];
        }
        return CadTexts["ShimWedge.Dim.Banner.Building"];
    }

    /// <summary>
    /// Text within the limit is returned unchanged.
    /// </summary>
    internal static string ShimWedgeWrapLabel(string text, int maxChars = 40)
    {
        if (text.Length <= maxChars)
        {
            return text;
        }

        var lines = new System.Collections.Generic.List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var word in SpacedSpans(text))
        {
            // A line is flushed only if it already holds text, so the first piece on a line is
            // never dropped.
            if (current.Length > 0 && current.Length + word.Length > maxChars)
            {
                lines.Add(current.ToString().TrimEnd());
                current.Clear();
            }
            var towrite = word.TrimStart();
            // A piece longer than the limit is cut into hard chunks. With a limit of 40, a
            // 95-character piece emits 40 and 40 characters as their own lines, and the last 15
            // start the next line.
            while (towrite.Length > maxChars)
            {
                lines.Add(towrite[..maxChars]);
                towrite = towrite[maxChars..];
            }
            // At the start of a line the trimmed text is used, which drops the leading spacing.
            // Mid-line, the piece keeps its original spacing.
            current.Append(current.Length == 0 ? towrite : word);
        }
        if (current.Length > 0)
        {
            lines.Add(current.ToString().TrimEnd());
        }
        return string.Join('\n', lines);
    }
}
