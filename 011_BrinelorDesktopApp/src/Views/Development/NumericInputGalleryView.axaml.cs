/*
 * Builds a development gallery of numeric editors that work only on in-memory sample values, and
 * counts their begin, draft, commit and cancel events in a text readout. The constructor fills the
 * preset lists, configures each editor declared in markup and wires its events. The Loaded handler
 * then adds fourteen generated dense fields and four frozen popup state samples, forces one commit
 * attempt, and zeroes the counters so the readout starts at zero. Button handlers commit, cancel
 * or reset all editor roots, swap presets, simulate an outside value change, or toggle the app
 * language, which is restored when the view leaves the visual tree.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using System.Linq;

namespace Brinelor.Desktop.App.Views.Development;

/// <summary>开发用数字输入审核页；只操作 View 内存样例，绝不触碰设备。</summary>
public sealed partial class NumericInputGalleryView : UserControl
{
    /// <summary>
    /// Shared by every event handler below; Refresh displays them, and both Loaded and ResetClicked
    /// zero them.
    /// </summary>
    private int _begins, _drafts, _commits, _cancels;
    /// <summary>
    /// Because of the ??= on first load, only the first value is kept, so a repeated Loaded cannot
    /// overwrite the language that was active before any toggle.
    /// </summary>
    private string? _originalLanguage;

    public NumericInputGalleryView()
    {
        InitializeComponent();
        HeightPresets.Presets =
        [
            new("fine", 0.12m, "0.12", true),
            new("standard", 0.20m, "0.20", true),
            new("fast", 0.28m, "0.28", true),
        ];
        NozzlePresets.Presets =
        [
            new("04", .4m, "0.4", true),
            new("06", .6m, "0.6", true),
            new("08", .8m, "0.8", false, "示例配置未启用"),
        ];
        // NarrowPresets gets the same list instance as HeightPresets, not a copy.
        NarrowPresets.Presets = HeightPresets.Presets;
        // Only editors declared in markup exist here; the dense fields created later in Loaded are
        // wired inside AddDenseFields. Mixed editors get no restore capability, and all others can
        // restore a scalar.
        foreach (var editor in this.GetLogicalDescendants().OfType<PpNumericEditor>())
        {
            editor.RestoreCapability = editor.IsMixed
                ? NumericRestoreCapability.None : NumericRestoreCapability.Scalar;
            editor.AllowsInherited = editor.IsInherited;
            editor.BeginEdit += (_, _) => { _begins++; Refresh(); };
            editor.DraftChanged += (_, _) => { _drafts++; Refresh(); };
            editor.CommitEdit += (_, _) => { _commits++; Refresh(); };
            editor.EditCanceled += (_, _) => { _cancels++; Refresh(); };
        }
        // The two preset controls get their own handlers; NozzlePresets counts only commits.
        HeightPresets.CommitEdit += (_, _) => { _commits++; Refresh(); };
        HeightPresets.DraftChanged += (_, _) => { _drafts++; Refresh(); };
        NozzlePresets.CommitEdit += (_, _) => { _commits++; Refresh(); };
        Loaded += (_, _) =>
        {
            _originalLanguage ??= (Avalonia.Application.Current as App)?.LanguageContext.Texts.LanguageCode;
            AddDenseFields();
            AddStateSamples();
            DisplayInfo.Text = $"实际窗口 RenderScaling：{TopLevel.GetTopLevel(this)?.RenderScaling:0.##}；应用内 100%；浅色；无设备服务";
            // Committing "-" puts the Invalid sample in its post-commit state, and the counts this
            // raises are cleared on the next line.
            Invalid.Text = "-";
            Invalid.TryCommit();
            _begins = _drafts = _commits = _cancels = 0;
            Refresh();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Undoes any LanguageClicked toggles by returning to the language captured on first
            // load.
            if (_originalLanguage is not null) (Avalonia.Application.Current as App)?.LanguageContext.Texts.SetLanguage(_originalLanguage);
        };
        Refresh();
    }

    private void Refresh() => Counters.Text = $"Begin={_begins}  Draft={_drafts}  Commit={_commits}  Cancel={_cancels}  Temperature={Temperature.Value}  Cost={Cost.ExactValue}  Preset={HeightPresets.Value}";
    /// <summary>
    /// ToArray takes a fixed snapshot of the roots before any TryCommit runs.
    /// </summary>
    private void CommitClicked(object? sender, RoutedEventArgs e) { foreach (var editor in NumericEditorScope.Roots(this).ToArray()) editor.TryCommit(); Refresh(); }
    private void CancelClicked(object? sender, RoutedEventArgs e) { foreach (var editor in NumericEditorScope.Roots(this).ToArray()) editor.CancelEdit(); Refresh(); }
    private void ResetClicked(object? sender, RoutedEventArgs e)
    {
        // Pending edits are canceled before the sample values are reassigned.
        CancelClicked(sender, e);
        // Cost is assigned a decimal with 28 fractional digits through ExactValue rather than
        // Value.
        Temperature.Value = 217; LayerHeight.Value = .18; Count.Value = 3; Cost.ExactValue = 0.1234567890123456789012345678m;
        HeightPresets.Value = .2m; _begins = _drafts = _commits = _cancels = 0; Refresh();
    }
    private void ChangePresetsClicked(object? sender, RoutedEventArgs e) => NozzlePresets.Presets = [new("06", .6m, "0.6", true), new("10", 1m, "1.0", true)];
    /// <summary>
    /// A fresh EditContextKey is assigned before Value is set, so the new value arrives under a new
    /// edit context.
    /// </summary>
    private void ExternalSyncClicked(object? sender, RoutedEventArgs e) { Temperature.EditContextKey = new(); Temperature.Value = 230; Refresh(); }
    private void LanguageClicked(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current is not App app) return;
        // Any code other than en-US switches to en-US, so the toggle always lands on one of the
        // two.
        app.LanguageContext.Texts.SetLanguage(app.LanguageContext.Texts.LanguageCode == "en-US" ? "zh-CN" : "en-US");
    }
    /// <summary>
    /// Scrolls back to the top before focusing. First() relies on AddDenseFields having run on
    /// Loaded.
    /// </summary>
    private void DenseFocusClicked(object? sender, RoutedEventArgs e) { DenseScroll.Offset = default; DenseFields.Children.OfType<PpNumericEditor>().First().FocusInput(); }

    private void AddDenseFields()
    {
        // Guard against a repeated Loaded duplicating the fields.
        if (DenseFields.Children.Count > 0) return;
        // Field i starts at 20 + i. For example, i = 13 gives label 14 and value 33, inside the 0
        // to 100 range.
        for (var i = 0; i < 14; i++)
        {
            var editor = new PpNumericEditor
            {
                RestoreCapability = NumericRestoreCapability.Scalar,
                Label = $"内存参数 {i + 1}", Value = 20 + i, Minimum = 0, Maximum = 100,
                Theme = (ControlTheme)this.FindResource("Pp.Theme.NumericEditor.Axis")!
            };
            AutomationProperties.SetAutomationId(editor, $"NumericGallery.Dense.{i}");
            AutomationProperties.SetName(editor, $"密集数字字段 {i + 1}");
            editor.BeginEdit += (_, _) => { _begins++; Refresh(); };
            editor.DraftChanged += (_, _) => { _drafts++; Refresh(); };
            editor.CommitEdit += (_, _) => { _commits++; Refresh(); };
            editor.EditCanceled += (_, _) => { _cancels++; Refresh(); };
            DenseFields.Children.Add(editor);
        }
    }

    private void AddStateSamples()
    {
        if (StateSamples.Children.Count > 0) return;
        var i = 0;
        foreach (var state in new[] { "Hover", "Pressed", "拖动中", "长按中" })
        {
            var editor = new PpNumericEditor { Value = 217, Maximum = 300 };
            // i++ assigns IDs 0 to 3 in the order of the state array.
            AutomationProperties.SetAutomationId(editor, $"NumericGallery.State.{i++}");
            var popup = new PpNumericAdjustmentPopup(editor) { Theme = (ControlTheme)this.FindResource("Pp.Theme.NumericAdjustmentPopup.Default")! };
            var row = new StackPanel { Spacing = (double)this.FindResource("Pp.Space.8")!, Margin = (Avalonia.Thickness)this.FindResource("Pp.Thickness.WorkbenchPanel")! };
            row.Children.Add(new TextBlock { Text = $"{state}（模拟）", Theme = (ControlTheme)this.FindResource("Pp.TextTheme.Caption")! });
            row.Children.Add(popup);
            StateSamples.Children.Add(row);
            // Applying the template now creates the PART_ buttons, so they can be found before
            // layout.
            popup.ApplyTemplate();
            // The drag sample marks PART_Scrub; every other state marks PART_Increase.
            var button = popup.GetVisualDescendants().OfType<PpButton>().First(b => b.Name == (state == "拖动中" ? "PART_Scrub" : "PART_Increase"));
            // Disabling hit testing and focus, and using the Raw accessibility view, keeps these
            // samples static and out of keyboard and control-view automation.
            popup.IsHitTestVisible = false;
            foreach (var part in popup.GetVisualDescendants().OfType<PpButton>()) { part.Focusable = false; AutomationProperties.SetAccessibilityView(part, AccessibilityView.Raw); }
            ((IPseudoClasses)button.Classes).Set(state == "Hover" ? ":pointerover" : ":pressed", true);
            // The pseudo-class is set both now and on Loaded so the simulated state holds once the
            // button is in the tree.
            button.Loaded += (_, _) => ((IPseudoClasses)button.Classes).Set(state == "Hover" ? ":pointerover" : ":pressed", true);
            // Only the drag and long-press samples also show the button as selected.
            if (state is "拖动中" or "长按中") button.IsSelected = true;
        }
    }
}
