/*
 * A development view that runs nameplate template flows in the CAD editor, using a throwaway
 * project folder, and reports each outcome as status text. The constructor builds a session, a
 * mesh compiler and an editor view model that shares that session. It then wires the view cube,
 * load, detach and window-close events. Button handlers start a nameplate, save to one fixed
 * project file, reopen it, build a project whose font content hash is replaced, and time GPU
 * frames while the nameplate text changes. Exceptions from the handlers are shown in the status
 * text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using System.Text.Json;

namespace Brinelor.Desktop.App.Views.Development;

public sealed partial class NameplateGalleryView : UserControl
{
    /// <summary>
    /// The editor and the button handlers share this session, so the handlers read
    /// `_session.Document` to inspect what the editor loaded or saved.
    /// </summary>
    private readonly CadDesignSession _session = new();
    private readonly DesktopCadMeshCompiler _compiler = new();
    private readonly CadEditorViewModel _editor;
    private readonly string _project;
    /// <summary>
    /// Each instance gets its own temp subfolder, named by a GUID in "N" format (32 hex digits with
    /// no hyphens), so two views never share project files.
    /// </summary>
    public NameplateGalleryView() : this(Path.Combine(Path.GetTempPath(), "BrinelorNameplate", Guid.NewGuid().ToString("N"))) { }
    public NameplateGalleryView(string directory)
    {
        InitializeComponent();
        // The path is made absolute so that later file paths built from it do not depend on the
        // working directory.
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        _project = Path.Combine(directory, "ui-project.selritiax");
        // The session needs an empty project before the editor view model is created around it.
        _session.NewEmptyProject("姓名牌");
        _editor = new CadEditorViewModel(_session, _compiler, customShapeStore: new CustomShapeStore(Path.Combine(directory, "shapes")));
        DataContext = _editor;
        // Order matters: the preview turns its camera first, then the cube is synced to the camera
        // heading and attitude that result.
        ViewCube.ViewRequested += (_, e) =>
        {
            Preview.ShowViewCubeDirection(e.ViewDirection);
            ViewCube.UpdateCameraOrientation(Preview.CameraHeading, Preview.CameraAttitude);
        };
        Loaded += async (_, _) =>
        {
            try { await _editor.InitializeAsync(); ProbeStatus.Text = "READY"; }
            catch (Exception ex) { ProbeStatus.Text = ex.Message; }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // On detach, any unapplied draft is dropped; the compiler is kept for a later attach.
            _editor.DiscardNameplateDraftCommand.Execute(null);
        };
        AttachedToVisualTree += (_, _) =>
        {
            // The compiler is disposed once the hosting window closes.
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                // Removing the handler before adding it keeps repeated attaches from subscribing
                // twice, which would run the close logic more than once.
                window.Closed -= HostWindow_Closed;
                window.Closed += HostWindow_Closed;
            }
        };
    }
    /// <summary>
    /// Drops any draft and then disposes the compiler; the compiler field is readonly and is never
    /// recreated.
    /// </summary>
    private void HostWindow_Closed(object? sender, EventArgs e)
    {
        _editor.DiscardNameplateDraftCommand.Execute(null);
        _compiler.Dispose();
    }
    private async void Start_Click(object? sender, RoutedEventArgs e)
    {
        try { await _editor.StartNameplateAsync(null); ProbeStatus.Text = "STARTED"; }
        catch (Exception ex) { ProbeStatus.Text = ex.Message; }
    }
    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        // The status text shows the document revision after the save.
        try { await _editor.SaveProjectAsync(_project); ProbeStatus.Text = "SAVED " + _session.Document.Revision; }
        catch (Exception ex) { ProbeStatus.Text = ex.Message; }
    }
    private async void Reopen_Click(object? sender, RoutedEventArgs e)
    {
        // The draft is discarded before loading so it cannot outlive the reload. `First` throws if
        // no node has a template, and that error becomes the status text.
        try { _editor.DiscardNameplateDraftCommand.Execute(null); await _editor.LoadProjectAsync(_project); var instance = _session.Document.Procedural.Program.Nodes.First(n => n.Template is not null).Template!; await _editor.StartNameplateAsync(instance); ProbeStatus.Text = "REOPENED " + instance.TextOutline.Text; }
        catch (Exception ex) { ProbeStatus.Text = ex.Message; }
    }
    private void Fit_Click(object? sender, RoutedEventArgs e)
    {
        Preview.FitCamera();
    }
    private void ClearSelection_Click(object? sender, RoutedEventArgs e)
    {
        _editor.ClearSelection();
    }
    private async void MissingFont_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            _editor.DiscardNameplateDraftCommand.Execute(null);
            await _editor.LoadProjectAsync(_project);
            var instance = _session.Document.Procedural.Program.Nodes.First(n => n.Template is not null).Template!;
            // The with-expressions copy the outline and font, changing only the content hash to 64
            // '0' characters.
            var outline = instance.TextOutline with { Font = instance.TextOutline.Font with { ContentSha256 = new string('0', 64) } };
            // The parameters are copied into a new dictionary, so `fontIdentity` is set on the
            // copy and not on the loaded instance's map.
            var values = instance.Parameters.ToDictionary(p => p.Key, p => p.Value);
            values["fontIdentity"] = new TemplateTextValue(outline.Font.Key);
            // The fingerprint is recomputed from the new values, outline and pattern so it
            // reflects the changed inputs.
            var missing = instance with
            {
                TextOutline = outline,
                Parameters = values,
                InputFingerprint = CadTemplateInstance.ComputeInputFingerprint(values, outline, instance.Pattern),
            };
            var prepared = await _session.PrepareTemplateInstanceAsync(missing);
            // The commit gets a fresh GUID and a predicate that always returns true.
            _session.CommitTemplateInstance(missing, prepared, Guid.NewGuid(), () => true);
            var path = Path.Combine(Path.GetDirectoryName(_project)!, "missing-font.selritiax");
            // The gallery's small test project never needs the large-project confirmation.
            await _session.SaveCompressedAsync(path, (_, _) => System.Threading.Tasks.Task.FromResult(true));
            await _editor.LoadProjectAsync(path);
            // `Single` throws unless the loaded program has exactly one node.
            await _editor.StartNameplateAsync(_session.Document.Procedural.Program.Nodes.Single().Template!);
            _editor.TemplateSettings.SelectedTab = _editor.TemplateSettings.Tabs.Single(t => t.Id == "text");
            ProbeStatus.Text = "MISSING FONT PROJECT LOADED";
        }
        catch (Exception ex) { ProbeStatus.Text = ex.Message; }
    }
    private async void Performance_Click(object? sender, RoutedEventArgs e)
    {
        var rows = new List<object>();
        var path = Path.Combine(Path.GetDirectoryName(_project)!, "gpu-performance.json");
        try
        {
            var panel = _editor.TemplateSettings;
            // Timing only runs on a nameplate that has been applied while the preview GPU is
            // ready.
            if (panel is null || !panel.IsApplied || !Preview.IsGpuReady) throw new InvalidOperationException("需要已应用且 GPU 就绪的姓名牌。");
            foreach (var scenario in new[] { "normal", "complex" })
            {
                // The complex scenario changes five fields and rebuilds before timing. It stops
                // with the panel status if the result cannot be applied.
                if (scenario == "complex")
                {
                    panel.Fields["shape"].Parameter.SelectedOption = "heart";
                    panel.Fields["width"].Parameter.NumericValue = 110;
                    panel.Fields["height"].Parameter.NumericValue = 65;
                    panel.Fields["border"].Parameter.SelectedOption = "double";
                    panel.Fields["pattern"].Parameter.SelectedOption = "flower";
                    if (panel.RebuildCommand is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand rebuild) await rebuild.ExecuteAsync(null);
                    if (!panel.CanApply) throw new InvalidOperationException(panel.Status);
                }
                // Starts at -1, so each scenario runs 31 times. The first pass, named e.g.
                // "Alex00", is a warm-up that is not recorded; "Alex01" through "Alex30" are.
                for (var i = -1; i < 30; i++)
                {
                    var name = (scenario == "normal" ? "Alex" : "Alexander") + (i + 1).ToString("00");
                    // Continuations run asynchronously, so the awaiting code does not run inline
                    // inside the `FrameRendered` event.
                    var frame = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    void Frame(object? source, WorkspaceFrameEventArgs args)
                    {
                        // Only a frame showing this iteration's name, both in the rendered
                        // snapshot and in the document's template text, completes the wait; frames
                        // still showing the previous name are ignored.
                        if (!Preview.IsGpuReady || args.DisplayTriangles is not > 0 || !args.Snapshot.Objects.Any(o => o.Name == "姓名牌 · " + name) || !_session.Document.Procedural.Program.Nodes.Any(n => n.Template?.TextOutline.Text == name)) return;
                        frame.TrySetResult(timer.Elapsed.TotalMilliseconds);
                    }
                    // The handler is removed in `finally`, so it never outlives its iteration,
                    // even on timeout.
                    Preview.FrameRendered += Frame;
                    try
                    {
                        // The timer is restarted right before the text changes, so the time
                        // measured runs from the edit to the first matching frame.
                        timer.Restart();
                        panel.Fields["text"].Parameter.TextValue = name;
                        // After 45 seconds `WaitAsync` throws a `TimeoutException`, and the catch
                        // block writes it as the error.
                        var value = await frame.Task.WaitAsync(TimeSpan.FromSeconds(45));
                        if (i >= 0) rows.Add(new { scenario, iteration = i, total_ms = value, phase_ms = _editor.LastTemplateBuildTimings, first_frame = true, evidence = "GPU SceneRendered" });
                        // The file is rewritten after every iteration with `complete = false`, so
                        // partial results survive a failure or a crash.
                        File.WriteAllText(path, JsonSerializer.Serialize(new { rows, complete = false }, new JsonSerializerOptions { WriteIndented = true }));
                        ProbeStatus.Text = $"PERF {scenario} {i + 1}/30";
                    }
                    finally { Preview.FrameRendered -= Frame; }
                }
            }
            File.WriteAllText(path, JsonSerializer.Serialize(new { rows, complete = true }, new JsonSerializerOptions { WriteIndented = true }));
            ProbeStatus.Text = "PERF COMPLETE";
        }
        catch (Exception ex)
        {
            // On failure, the rows gathered so far are saved together with the exception message.
            File.WriteAllText(path, JsonSerializer.Serialize(new { rows, complete = false, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true }));
            ProbeStatus.Text = "PERF FAILED " + ex.Message;
        }
    }
}
