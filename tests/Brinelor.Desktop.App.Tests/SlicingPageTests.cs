/*
 * Headless UI tests of the slicing page, driven the way a user drives it. Each test starts from
 * the shared started window, closes the sign-in dialog if it is open and navigates to "slice". It
 * then clicks buttons found by automation id, types into setting boxes with simulated keys, and
 * waits on view-model flags. Models are written as files under the app's root, either the demo
 * cylinder asset or a box that BoxStl builds in memory. The workspace-preview test renders the
 * preview control into a bitmap, locates the cube's orange pixels and clicks inside their outline.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.App.Views.Pages;
using Brinelor.Desktop.Slicing;
using static Brinelor.Desktop.App.Tests.AppStartTests;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The slicing page of the started app, as a user reaches it.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class SlicingPageTests(HeadlessApp app)
{
    [Fact]
    public void OpenedModel_IsListedOnThePage_AndSliceIsEnabled() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        // The start's sign-in dialog is closed, as a user closes it, so the pages show.
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
        SlicingPage? page = null;
        // Only a visible SlicingPage is taken, so a hidden instance elsewhere in the window's
        // visual tree is never the page under test.
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<SlicingPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        // The fixed file name gives the object the name "opened-part", which is the file name
        // without its extension and is what the button check below matches.
        var model = Path.Combine(Directory.CreateDirectory(app.Root).FullName, "opened-part.stl");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl"), model, overwrite: true);

        RunUntilDone(viewModel.ImportModelsAsync([model]));

        RunUntil(() =>
        {
            // A render tick is forced on every poll, so the headless platform lays out and renders
            // the object list between checks.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            return page!.GetVisualDescendants().OfType<Button>().Any(button =>
                AutomationProperties.GetAutomationId(button) == "SliceObjectSelectButton"
                && Equals(button.Content, "opened-part")
                && button.IsEffectivelyVisible);
        });
        // The Slice button is found by its bound command rather than by an automation id, and
        // Single fails the test if the page binds that command to more than one button.
        var slice = page!.GetVisualDescendants().OfType<Button>().Single(button => button.Command == viewModel.SliceCommand);
        Assert.True(slice.IsEffectivelyVisible && slice.IsEffectivelyEnabled);
    });

    [Fact]
    public void LayerHeightTyped_KeepsEveryKeystroke() => app.Run(() =>
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
        // The layer_height row's number box, as the page shows it.
        TextBox? box = null;
        // The box is the visible TextBox whose DataContext is the layer_height setting, searched
        // only within visible slicing pages.
        RunUntil(() => (box = app.Window.GetVisualDescendants().OfType<SlicingPage>().Where(p => p.IsEffectivelyVisible)
            .SelectMany(p => p.GetVisualDescendants()).OfType<TextBox>().FirstOrDefault(b => b.IsEffectivelyVisible
                && b.DataContext is EditableEngineSetting { NativeKey: "layer_height" })) is not null);

        box!.Focus();
        // Ctrl+A selects the box's current text, so the typed characters replace it instead of
        // appending. Each character is sent as its own text input, so every keystroke goes through
        // the box, and Enter commits the value.
        app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        foreach (var key in "0.16")
            app.Window.KeyTextInput(key.ToString());
        app.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Queued dispatcher work is run so the committed value reaches the view model before the
        // assert.
        Dispatcher.UIThread.RunJobs();

        // The check is on the decimal ExactNumericValue, so the typed 0.16 must arrive exactly and
        // not as a rounded double.
        Assert.Equal(0.16m, viewModel.Settings.Single(setting => setting.NativeKey == "layer_height").ExactNumericValue);
    });

    [Fact]
    public void ToolStripArray_LinearArrayOfThree_AddsTwoCopies() => app.Run(() =>
    {
        var (viewModel, page) = OpenSlicePageWith("arrayed-part.stl", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl")));
        // Counting first makes the expectation relative: an array of 3 keeps the original and adds
        // 2 copies.
        var before = viewModel.WorkspaceObjects.Count;

        // The tool strip's Array opens the array editor in the special-editor panel; its default is a
        // linear array of 3 along X.
        Click(page, "SliceToolArray");
        Assert.Equal(3, viewModel.WorkspaceArrayCount);
        Click(page, "SliceArrayApplyButton");

        RunUntil(() => viewModel.WorkspaceObjects.Count == before + 2);
        // The original and its two copies all carry names that start with the imported file's
        // name.
        Assert.Equal(3, viewModel.WorkspaceObjects.Count(item => item.Name.StartsWith("arrayed-part", StringComparison.Ordinal)));
    });

    [Fact]
    public void BrokenModel_AnalysedAndRepaired_IsWatertight() => app.Run(() =>
    {
        // With holed set, one square of the box's top face is missing, so the first analysis must
        // report issues.
        var (viewModel, page) = OpenSlicePageWith("holed-box.stl", BoxStl(holed: true));

        Click(page, "SliceToolAnalyzeMesh");
        RunUntil(() => viewModel.HasMeshDiagnosisResult);
        Assert.True(viewModel.HasMeshDiagnosisIssues);
        Click(page, "SliceMeshRepairButton");
        Click(page, "SliceMeshRepairConfirmButton");
        // The second analysis is started only after the repair confirmation has closed.
        RunUntil(() => !viewModel.IsMeshRepairConfirmationOpen);
        Click(page, "SliceToolAnalyzeMesh");

        RunUntil(() => viewModel.HasMeshDiagnosisResult);
        Assert.False(viewModel.HasMeshDiagnosisIssues);
    });

    [Fact]
    public void PlateStrip_PlatesAddedRenamedSlicedOpenedDuplicatedAndDeleted() => app.Run(() =>
    {
        var cylinder = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "demo-cylinder.stl"));
        var (viewModel, page) = OpenSlicePageWith("plate-part.stl", cylinder);
        // Plate counts are checked relative to the starting count, because the shared app may
        // already hold plates.
        var before = viewModel.WorkspacePlates.Count;

        // A plate, renamed in the strip's name box, with a model on it; then another plate with a model.
        Click(page, "SlicePlateAdd");
        RunUntil(() => viewModel.WorkspacePlates.Count == before + 1);
        // Exactly one plate-name box is expected on the page. After the add it edits the new
        // plate, as the later name check on SelectedWorkspacePlate shows.
        var name = page.GetVisualDescendants().OfType<TextBox>().Single(box => AutomationProperties.GetAutomationId(box) == "SlicePlateName");
        name.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        foreach (var key in "Second")
            app.Window.KeyTextInput(key.ToString());
        Click(page, "SlicePlateRename");
        RunUntil(() => viewModel.SelectedWorkspacePlate?.Name == "Second");
        // The renamed plate's id is kept, so the test can later check that opening its slice
        // result makes it the active plate.
        var second = viewModel.SelectedWorkspacePlate!.Id;
        ImportOnActivePlate(viewModel, "second-part.stl", cylinder);
        Click(page, "SlicePlateAdd");
        RunUntil(() => viewModel.WorkspacePlates.Count == before + 2);
        ImportOnActivePlate(viewModel, "third-part.stl", cylinder);

        // All plates sliced; the renamed plate's result, picked in the results strip, opens into the preview.
        Click(page, "SlicePlateSliceAll");
        RunUntil(() => viewModel.HasPlateBatchSliceResults && !viewModel.IsBusy);
        // The result row for the plate named "Second" is found through its PlateBatchSliceItem
        // context. It is clicked with a real mouse down and up at its centre, so the list selects
        // it before Open Result is pressed.
        var result = page.GetVisualDescendants().OfType<ListBox>().Single(list => AutomationProperties.GetAutomationId(list) == "SlicePlateBatchResults")
            .GetVisualDescendants().OfType<ListBoxItem>().Single(item => item.DataContext is PlateBatchSliceItem { Target.PlateName: "Second" });
        var point = result.TranslatePoint(new Point(result.Bounds.Width / 2, result.Bounds.Height / 2), app.Window)!.Value;
        app.Window.MouseDown(point, MouseButton.Left);
        app.Window.MouseUp(point, MouseButton.Left);
        Click(page, "SlicePlateOpenResult");
        // Opening is complete once the renamed plate is active, the artifact is ready and nothing
        // is busy; only then are preview mode and the preview document checked.
        RunUntil(() => viewModel.WorkspaceSnapshot?.ActivePlateId == second && viewModel.IsArtifactReady && !viewModel.IsBusy);
        Assert.True(viewModel.IsPreviewMode);
        Assert.NotNull(viewModel.PreviewDocument);

        // The renamed plate duplicated with its model, and the copy deleted.
        Click(page, "SlicePlateDuplicate");
        RunUntil(() => viewModel.WorkspacePlates.Count == before + 3);
        // After the duplicate, WorkspaceObjects holds exactly one object, matching the single
        // model the duplicated plate carries.
        Assert.Single(viewModel.WorkspaceObjects);
        Click(page, "SlicePlateDelete");
        RunUntil(() => viewModel.WorkspacePlates.Count == before + 2);
        // The plate that remains after the delete must still include the renamed one, so the
        // delete removed the copy.
        Assert.Contains(viewModel.WorkspacePlates, plate => plate.Name == "Second");
    });

    [Fact]
    public void WorkspacePreview_ClickOnTheDrawnCube_PicksIt() => app.Run(() =>
    {
        // This test builds its own ModelWorkspaceService and preview control outside the app's
        // page, loaded with a closed box.
        var path = Path.Combine(Directory.CreateDirectory(app.Root).FullName, "picked-cube.stl");
        File.WriteAllBytes(path, BoxStl(holed: false));
        var workspace = new Brinelor.Desktop.Workspace.ModelWorkspaceService();
        RunUntilDone(workspace.LoadAsync([path]));
        // The selection is cleared before the snapshot is taken, so the snapshot holds no selected
        // object.
        workspace.ClearSelection();
        var snapshot = workspace.CreateSnapshot();
        var cube = snapshot.Objects.Single().Id;
        // The page's workspace preview, laid out; the camera focused on the cube, whose refresh draws the
        // frame (with the control not yet on screen, no other frame is drawn).
        var preview = new ModelWorkspacePreviewControl { Snapshot = snapshot };
        var size = new Size(900, 500);
        preview.Measure(size);
        preview.Arrange(new Rect(size));
        // The software geometry is built for the snapshot before FocusObjects moves the camera, so
        // the refresh has triangles to draw.
        RunUntilDone(preview.EnsureSoftwareGeometryAsync(snapshot));
        preview.FocusObjects([cube]);
        // For one second of wall time, queued dispatcher jobs run every 5 ms, letting the focus
        // and its refresh complete before the frame is captured.
        for (var settled = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < settled; Thread.Sleep(5))
            Dispatcher.UIThread.RunJobs();

        // The cube as drawn: the pixels of its orange shades, in blocks (not the coloured fringes of text).
        using var frame = new RenderTargetBitmap(new PixelSize((int)size.Width, (int)size.Height));
        frame.Render(preview);
        // The buffer uses four bytes per pixel with rows of width × 4 bytes and no padding, so 900
        // × 500 × 4 = 1,800,000 bytes, which matches the stride passed to CopyPixels.
        var bytes = new byte[(int)size.Width * (int)size.Height * 4];
        // The array is pinned so CopyPixels can write to it through a raw address, and the handle
        // is freed right after the copy.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        frame.CopyPixels(new PixelRect(frame.PixelSize), handle.AddrOfPinnedObject(), bytes.Length, (int)size.Width * 4);
        handle.Free();
        // The red and blue byte offsets depend on the pixel format: Bgra8888 keeps blue at byte 0
        // and red at byte 2, any other format is read the other way round, and green is byte 1
        // either way.
        var (red, blue) = frame.Format == Avalonia.Platform.PixelFormat.Bgra8888 ? (2, 0) : (0, 2);
        // A pixel is orange when red exceeds green by more than 40 and green exceeds blue by more
        // than 25. For example, (230, 140, 60) passes and grey (128, 128, 128) fails.
        bool Orange(int x, int y) => (y * (int)size.Width + x) * 4 is var pixel
            && bytes[pixel + red] > bytes[pixel + 1] + 40 && bytes[pixel + 1] > bytes[pixel + blue] + 25;
        // A pixel is kept only if its whole 2×2 block is orange, which drops one-pixel colour
        // fringes. The ranges stop one short of the width and height, so x+1 and y+1 stay inside
        // the image.
        List<Point> drawn = [.. from y in Enumerable.Range(0, (int)size.Height - 1)
                                from x in Enumerable.Range(0, (int)size.Width - 1)
                                where Orange(x, y) && Orange(x + 1, y) && Orange(x, y + 1) && Orange(x + 1, y + 1)
                                select new Point(x, y)];
        Assert.NotEmpty(drawn);
        // The centre is the mean of the kept pixels. The corners are the leftmost, rightmost,
        // topmost and bottommost of them, in that order, which the failure message reads as X and
        // Y ranges.
        var centre = new Point(drawn.Average(point => point.X), drawn.Average(point => point.Y));
        Point[] corners = [drawn.MinBy(point => point.X), drawn.MaxBy(point => point.X), drawn.MinBy(point => point.Y), drawn.MaxBy(point => point.Y)];

        // On screen, each click 3 px inside the drawn outline picks the cube.
        var window = new Window { Width = size.Width, Height = size.Height, Content = preview };
        window.Show();
        Guid? picked = null;
        preview.ObjectSelected += (_, selected) => picked = selected.ObjectId;
        // Each corner moves exactly 3 px toward the centre, because the centre-minus-corner vector
        // is scaled by 3 over its length. With a corner at (300, 250) and the centre at (450,
        // 250), the click lands at (303, 250). The centre itself is clicked first.
        foreach (var point in corners.Select(corner => corner + (centre - corner) * (3 / Point.Distance(centre, corner))).Prepend(centre))
        {
            // picked is reset before each click, so a selection left by the previous click cannot
            // satisfy the assert.
            picked = null;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Assert.True(picked == cube, $"a click at {point} on the cube drawn at {corners[0].X}-{corners[1].X}, {corners[2].Y}-{corners[3].Y} missed it");
        }
        window.Close();
    });

    [Fact]
    public void ObjectLayerHeight_IsSlicedForThatObject() => app.Run(() =>
    {
        // The second box goes onto a newly added plate and becomes the selected object, whose
        // object scope is edited next.
        var (viewModel, page) = OpenSlicePageWith("first-layered-cube.stl", BoxStl(holed: false));
        Click(page, "SlicePlateAdd");
        ImportOnActivePlate(viewModel, "layered-cube.stl", BoxStl(holed: false));

        // The object's own layer height, typed in the object scope's layer_height row.
        Click(page, "SliceScopeObject");
        TextBox? box = null;
        RunUntil(() => (box = page.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(b => b.IsEffectivelyVisible
            && b.DataContext is EditableEngineSetting { NativeKey: "layer_height" })) is not null);
        box!.Focus();
        app.Window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        foreach (var key in "0.1")
            app.Window.KeyTextInput(key.ToString());
        app.Window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Click(page, "SliceScopeGlobal");
        var slice = page.GetVisualDescendants().OfType<Button>().Single(button => button.Command == viewModel.SliceCommand);
        var point = slice.TranslatePoint(new Point(slice.Bounds.Width / 2, slice.Bounds.Height / 2), app.Window)!.Value;
        app.Window.MouseDown(point, MouseButton.Left);
        app.Window.MouseUp(point, MouseButton.Left);

        // Its layers follow the first layer's 0.2 mm at 0.1 mm.
        RunUntil(() => viewModel is { IsArtifactReady: true, IsBusy: false, PreviewDocument: not null });
        // With a 0.2 mm first layer and the object's 0.1 mm layer height, the first three layer
        // heights are 0.2, 0.3 and 0.4. Rounding to three places removes floating-point noise such
        // as 0.30000000000000004.
        Assert.Equal([0.2, 0.3, 0.4], viewModel.PreviewDocument!.Layers.Take(3).Select(layer => Math.Round(layer.Z, 3)));
    });

    // The G-code editor's last-layer jump lands on the last layer marker when no shutdown line follows.
    [Fact]
    public void GCodeEditor_LastLayerJump_LandsOnTheLastLayerMarker()
    {
        // The text has two layer markers and no shutdown line. Asking for layer int.MaxValue must
        // return the index of ";LAYER:1", which is 15: 9 characters for ";LAYER:0\n" plus 6 for
        // "G1 X1\n".
        const string gcode = ";LAYER:0\nG1 X1\n;LAYER:1\nG1 X2\n";

        Assert.Equal(gcode.IndexOf(";LAYER:1", StringComparison.Ordinal),
            GCodeEditorViewModel.FindLayerOffset(gcode, int.MaxValue, CancellationToken.None));
    }

    // A model imported onto the active plate, as the page's import does.
    private void ImportOnActivePlate(MainWindowViewModel viewModel, string name, byte[] stl)
    {
        // The file is written under the app root, which is created if needed. The wait ends only
        // when the selected object bears the file's name without its extension and the app is
        // idle, so the import has landed before the caller moves on.
        var model = Path.Combine(Directory.CreateDirectory(app.Root).FullName, name);
        File.WriteAllBytes(model, stl);
        RunUntilDone(viewModel.ImportModelsAsync([model]));
        RunUntil(() => viewModel.WorkspaceSnapshot?.SelectedObject?.Name == Path.GetFileNameWithoutExtension(name) && !viewModel.IsBusy);
    }

    // The Slice page with a model imported and selected.
    private (MainWindowViewModel ViewModel, SlicingPage Page) OpenSlicePageWith(string name, byte[] stl)
    {
        var viewModel = Assert.IsType<MainWindowViewModel>(app.Window.DataContext);
        RunUntil(() => !viewModel.IsBusy);
        if (viewModel.IsLoginDialogOpen)
            viewModel.CloseLoginDialogCommand.Execute(null);
        RunUntilDone(viewModel.NavigateCommand.ExecuteAsync("slice"));
        SlicingPage? page = null;
        RunUntil(() => (page = app.Window.GetVisualDescendants().OfType<SlicingPage>().FirstOrDefault(p => p.IsEffectivelyVisible)) is not null);
        ImportOnActivePlate(viewModel, name, stl);
        return (viewModel, page!);
    }

    // A mouse click in the middle of the page's button with this automation id, once it shows.
    private void Click(SlicingPage page, string automationId)
    {
        // Each poll forces a render tick, looks the button up again and brings it into view,
        // because layout may create or move it. The click waits until the button is both visible
        // and enabled.
        Button? button = null;
        RunUntil(() =>
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            button = page.GetVisualDescendants().OfType<Button>().FirstOrDefault(candidate =>
                AutomationProperties.GetAutomationId(candidate) == automationId);
            button?.BringIntoView();
            return button is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true };
        });
        var target = button!;
        // The button's centre is mapped into window coordinates, which is where the headless mouse
        // events are delivered.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), app.Window)!.Value;
        app.Window.MouseDown(point, MouseButton.Left);
        app.Window.MouseUp(point, MouseButton.Left);
        // Dispatcher jobs are run after the click, so the command's first effects are applied
        // before the caller's next step.
        Dispatcher.UIThread.RunJobs();
    }

    // A closed 20 mm box of 5 mm squares, when holed with one square of its top left open: a hole the
    // default repair fills.
    private static byte[] BoxStl(bool holed)
    {
        var triangles = new List<float[]>();
        // Each face is a 4×4 grid of 5 mm squares spanned from origin by the unit vectors u and v,
        // with two triangles per square. When holed is set, the square at i=1, j=2 is skipped.
        void Face(float[] origin, float[] u, float[] v, bool holed)
        {
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                {
                    if (holed && (i, j) == (1, 2))
                        continue;
                    // At maps grid corner (a, b) to origin + 5·(a·u + b·v). For the top face, from
                    // (0,0,20) with u=(1,0,0) and v=(0,1,0), corner (1,2) is (5,10,20).
                    float[] At(int a, int b) => [.. Enumerable.Range(0, 3).Select(k => origin[k] + (u[k] * a + v[k] * b) * 5)];
                    triangles.Add([.. At(i, j), .. At(i + 1, j), .. At(i + 1, j + 1)]);
                    triangles.Add([.. At(i, j), .. At(i + 1, j + 1), .. At(i, j + 1)]);
                }
        }
        // On every face u×v points out of the box, so the triangles wind outward. The six faces
        // give 6 × 16 × 2 = 192 triangles, or 190 for the holed box.
        Face([0, 0, 0], [0, 1, 0], [1, 0, 0], false);
        Face([0, 0, 20], [1, 0, 0], [0, 1, 0], holed);
        Face([0, 0, 0], [1, 0, 0], [0, 0, 1], false);
        Face([0, 20, 0], [0, 0, 1], [1, 0, 0], false);
        Face([0, 0, 0], [0, 0, 1], [0, 1, 0], false);
        Face([20, 0, 0], [0, 1, 0], [0, 0, 1], false);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The binary STL layout is an 80-byte header and a 32-bit triangle count. Each triangle
        // then has a 12-byte normal (left zero), nine little-endian floats for its vertices and a
        // 2-byte attribute count.
        writer.Write(new byte[80]);
        writer.Write(triangles.Count);
        foreach (var triangle in triangles)
        {
            writer.Write(new byte[12]);
            foreach (var coordinate in triangle)
                writer.Write(coordinate);
            writer.Write((ushort)0);
        }
        writer.Flush();
        return stream.ToArray();
    }
}
