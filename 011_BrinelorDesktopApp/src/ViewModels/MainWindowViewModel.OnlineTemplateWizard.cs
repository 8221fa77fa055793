/*
 * Runs the online-template wizard of the main window view model, and also opens, saves and removes
 * local CAD projects. Selecting a resource, editing sketch paths and finishing a resource load all
 * end in RefreshOnlineTemplateRealtimePreview, which rebuilds the preview scene from the current
 * parameter values. For the photo family that refresh starts a cancellable background job, and its
 * bitmap is applied only if the job's revision and cancellation source are still current. Loading
 * resources builds option and group lists, restores their selections from parameter values, then
 * downloads images concurrently and counts failures. Opening CAD projects goes through a gate, so
 * only one open runs at a time.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Importing;
using Brinelor.Desktop.Update.Core;
using PriraFen.Modeling;
namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Validates the selected template's parameter values before starting CAD design. The wizard is
    /// closed and its resources are disposed only after StartTemplateCadDesignAsync returns, so a
    /// validation failure or a thrown start leaves the wizard open with its state intact.
    /// </summary>
    public async Task CompleteOnlineTemplateWizardAsync(CancellationToken cancellationToken = default)
    {
        var template = SelectedDesignTemplate ?? throw new InvalidOperationException("当前未选择在线模板。");
        var validation = TorviNia.Core.Templates.TemplateParameterValidator.Validate(
            template.Contract,
            GetDesignTemplateParameterValues());
        if (!validation.IsValid)
        {
            // Issue messages are joined with a full-width semicolon; two issues "A" and "B" give
            // "A；B".
            throw new InvalidOperationException(string.Join("；", validation.Issues.Select(item => item.Message)));
        }
        // Stops any resource download still running so it cannot write status or images once the
        // wizard is torn down.
        CancelOnlineTemplateResourceLoad();
        await StartTemplateCadDesignAsync(template, cancellationToken);
        IsOnlineTemplateWizardOpen = false;
        DisposeOnlineTemplateWizardResources();
    }
    /// <summary>
    /// Makes the selection exclusive among options whose group id is ordinally equal to the chosen
    /// one's, then writes the chosen stable id into the matching parameter.
    /// </summary>
    public void SelectOnlineTemplateResource(OnlineTemplateResourceOptionViewModel selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var groupId = selected.Resource.GroupId;
        foreach (var option in OnlineTemplateResourceOptions.Where(item =>
                     string.Equals(item.Resource.GroupId, groupId, StringComparison.Ordinal)))
        {
            option.IsSelected = ReferenceEquals(option, selected);
        }
        // Options without a group id feed the "sourceMesh" parameter. Grouped options feed the
        // first part selection group with that id, searched across all parameters. If no such
        // target exists, only the visual selection changes.
        if (string.IsNullOrWhiteSpace(groupId))
        {
            var sourceParameter = DesignTemplateParameters.FirstOrDefault(item => item.Id == "sourceMesh");
            if (sourceParameter is not null)
            {
                sourceParameter.SelectedOption = selected.StableId;
            }
        }
        else
        {
            var group = DesignTemplateParameters
                .SelectMany(item => item.PartSelectionGroups)
                .FirstOrDefault(item => item.GroupId == groupId);
            if (group is not null)
            {
                group.SelectedOption = selected.StableId;
            }
        }
        RefreshOnlineTemplateRealtimePreview();
    }
    /// <summary>
    /// Appends the drawn points as one more path. Until _onlineTemplateHasUserSketch is set, the
    /// current value is ignored and an empty set is the base, so the first shape replaces the
    /// template's default paths. A second shape then gives two paths. Fewer than three points, or
    /// no "paths" parameter, throws.
    /// </summary>
    public void SetOnlineTemplateSketchPath(IReadOnlyList<TorviNia.Core.Models.CadVector2> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 3)
        {
            throw new InvalidOperationException("二维轮廓至少需要 3 个点。");
        }
        var pathParameter = DesignTemplateParameters.FirstOrDefault(item => item.Id == "paths")
            ?? throw new InvalidOperationException("当前在线模板没有二维轮廓参数。");
        var current = _onlineTemplateHasUserSketch
            ? pathParameter.ToContractValue() as TorviNia.Core.Templates.TemplatePathSetValue
            : new TorviNia.Core.Templates.TemplatePathSetValue([]);
        // Also covers a parameter whose contract value is not a path set, so that Append always
        // has a list to extend.
        current ??= new TorviNia.Core.Templates.TemplatePathSetValue([]);
        pathParameter.SetExternalValue(new TorviNia.Core.Templates.TemplatePathSetValue(
            current.Paths.Append(new TorviNia.Core.Templates.TemplatePath(points.ToArray(), false)).ToArray()));
        _onlineTemplateHasUserSketch = true;
        ClearOnlineTemplateResourceStatus();
        RefreshOnlineTemplateRealtimePreview();
    }
    /// <summary>
    /// Restores the descriptor's default paths and clears the user-sketch flag, so the next drawn
    /// shape replaces the default again. It does nothing when there is no "paths" parameter or when
    /// its default is not a path set.
    /// </summary>
    public void ResetOnlineTemplateSketchPath()
    {
        var pathParameter = DesignTemplateParameters.FirstOrDefault(item => item.Id == "paths");
        if (pathParameter?.Descriptor.DefaultValue is not TorviNia.Core.Templates.TemplatePathSetValue defaultValue)
        {
            return;
        }
        pathParameter.SetExternalValue(defaultValue);
        _onlineTemplateHasUserSketch = false;
        ClearOnlineTemplateResourceStatus();
        RefreshOnlineTemplateRealtimePreview();
    }
    public void ClearOnlineTemplateSketchPath()
    {
        var pathParameter = DesignTemplateParameters.FirstOrDefault(item => item.Id == "paths");
        if (pathParameter is null)
        {
            return;
        }
        // The flag stays set, so later drawing appends to the cleared, empty value.
        _onlineTemplateHasUserSketch = true;
        pathParameter.SetExternalValue(new TorviNia.Core.Templates.TemplatePathSetValue([]));
        RefreshOnlineTemplateRealtimePreview();
    }
    /// <summary>
    /// Accepts only these four tool names, with exact case; any other value throws.
    /// </summary>
    public void SelectOnlineTemplateDrawingTool(string tool)
    {
        if (tool is not ("Freehand" or "Line" or "Rectangle" or "Ellipse"))
        {
            throw new ArgumentOutOfRangeException(nameof(tool));
        }
        OnlineTemplateDrawingTool = tool;
    }
    /// <summary>
    /// Rebuilds every option, group and image for the given template, starting from a disposed,
    /// empty state. Without a resource service or preview resources it only sets a status and
    /// leaves the lists empty.
    /// </summary>
    private async Task LoadOnlineTemplateWizardResourcesAsync(
        DesignTemplateDefinition template,
        CancellationToken cancellationToken)
    {
        DisposeOnlineTemplateWizardResources();
        var resources = template.Contract.OnlineExecution?.PreviewResources;
        if (_modelingTemplateResourceService is null || resources is null)
        {
            SetOnlineTemplateResourceStatus("Design.Online.Runtime.Resource.MissingClient");
            return;
        }
        foreach (var resource in resources.SourceMeshes)
        {
            OnlineTemplateResourceOptions.Add(new OnlineTemplateResourceOptionViewModel(template.Id, resource));
        }
        foreach (var resource in resources.PartItems)
        {
            OnlineTemplateResourceOptions.Add(new OnlineTemplateResourceOptionViewModel(template.Id, resource));
        }
        // Groups the part options by group id with ordinal comparison. Each group's display name
        // comes from its first option, falling back to the id. For example, three options in
        // "wheels" and two in "body" give two groups of 3 and 2.
        foreach (var group in OnlineTemplateResourceOptions
                     .Where(item => !string.IsNullOrWhiteSpace(item.Resource.GroupId))
                     .GroupBy(item => item.Resource.GroupId!, StringComparer.Ordinal))
        {
            var displayName = group.First().Resource.GroupDisplayText ?? group.Key;
            OnlineTemplateResourceGroups.Add(new OnlineTemplateResourceGroupViewModel(
                group.Key,
                displayName,
                group.ToArray()));
        }
        // Selections are restored from the current parameter values before any image arrives, so
        // the lists show the template's chosen options at once.
        InitializeOnlineTemplateResourceSelections();
        NotifyOnlineTemplateWizardFamily();
        IsOnlineTemplateResourceBusy = true;
        SetOnlineTemplateResourceError(false);
        SetOnlineTemplateResourceStatus("Design.Online.Runtime.Resource.Loading");
        var failures = 0;
        try
        {
            // For canvas-family templates the draw image is optional: its download failure is
            // counted and swallowed. For other families the exception goes to the outer catch.
            var drawImageIsOptional = IsOnlineTemplateCanvasFamily;
            // The cover download starts here and runs alongside the option and draw downloads
            // awaited below.
            var coverTask = _modelingTemplateResourceService.LoadImageAsync(
                resources.ThumbnailUrl,
                cancellationToken);
            async Task<byte[]?> LoadRequiredDrawImageAsync()
            {
                if (string.IsNullOrWhiteSpace(resources.DrawImageUrl))
                {
                    return null;
                }
                try
                {
                    return await _modelingTemplateResourceService.LoadImageAsync(
                        resources.DrawImageUrl,
                        cancellationToken);
                }
                catch when (drawImageIsOptional)
                {
                    failures++;
                    return null;
                }
            }
            var drawTask = LoadRequiredDrawImageAsync();
            // Waits for every option image, the cover and the draw image together. Option image
            // bytes are not kept here. A failure in any option download is not caught per option,
            // so it ends in the outer catch clauses.
            await Task.WhenAll(
                OnlineTemplateResourceOptions
                    .Select(option =>
                        _modelingTemplateResourceService.LoadImageAsync(option.Resource.ImageUrl, cancellationToken))
                    .ToArray()
                    .Append(coverTask)
                    .Append(drawTask));
            // Awaiting the finished tasks just yields their bytes. A null or empty payload decodes
            // to null, and for the cover that counts as a failure.
            OnlineTemplateCoverImage = DecodeOnlineTemplateBitmap(await coverTask);
            OnlineTemplateDrawImage = DecodeOnlineTemplateBitmap(await drawTask);
            if (OnlineTemplateCoverImage is null)
            {
                failures++;
            }
            // A non-optional draw image counts as a failure only when a URL was given. For
            // example, a missing cover plus a missing required draw image gives failures = 2,
            // which is shown through the Partial status.
            if (!drawImageIsOptional &&
                !string.IsNullOrWhiteSpace(resources.DrawImageUrl) &&
                OnlineTemplateDrawImage is null)
            {
                failures++;
            }
            if (failures > 0)
            {
                SetOnlineTemplateResourceStatus(
                    "Design.Online.Runtime.Resource.Partial",
                    failures);
            }
            SetOnlineTemplateResourceError(failures > 0);
            RefreshOnlineTemplateRealtimePreview();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (IsOnlineTemplateWizardOpen)
            {
                SetOnlineTemplateResourceStatus("Design.Online.Runtime.Resource.Cancelled");
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or
                IOException or
                InvalidDataException or
                InvalidOperationException or
                TaskCanceledException)
        {
            SetOnlineTemplateResourceStatus("Design.Online.Runtime.Resource.Unavailable");
            SetOnlineTemplateResourceError(true);
        }
        finally
        {
            // Without the error flag the status is cleared, so the Loading message does not remain
            // after success. A Partial or Unavailable status stays, because both set the flag.
            IsOnlineTemplateResourceBusy = false;
            if (!_hasOnlineTemplateResourceError)
            {
                ClearOnlineTemplateResourceStatus();
            }
            RefreshOnlineTemplateRealtimePreview();
        }
    }
    /// <summary>
    /// An ungrouped option is selected when its stable id equals the "sourceMesh" enum value. A
    /// grouped option is selected when the "parts" selections map its group id to its stable id.
    /// When a value is missing, the option ends up unselected.
    /// </summary>
    private void InitializeOnlineTemplateResourceSelections()
    {
        var values = GetDesignTemplateParameterValues();
        var sourceMesh = values.GetValueOrDefault("sourceMesh") as TorviNia.Core.Templates.TemplateEnumValue;
        var selectedGroups = values.GetValueOrDefault("parts") as TorviNia.Core.Templates.TemplatePartSelectionValue;
        var selections = selectedGroups?.Selections ?? new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var option in OnlineTemplateResourceOptions)
        {
            option.IsSelected = string.IsNullOrWhiteSpace(option.Resource.GroupId)
                ? string.Equals(option.StableId, sourceMesh?.Value, StringComparison.Ordinal)
                : selections.TryGetValue(option.Resource.GroupId!, out var selectedStableId) &&
                  string.Equals(option.StableId, selectedStableId, StringComparison.Ordinal);
        }
    }
    /// <summary>
    /// Without an online execution contract, the scene and summary are cleared and no photo job is
    /// touched.
    /// </summary>
    private void RefreshOnlineTemplateRealtimePreview()
    {
        var template = SelectedDesignTemplate;
        if (template?.Contract.OnlineExecution is null)
        {
            OnlineTemplateRealtimeScene = null;
            OnlineTemplatePreviewSummary = string.Empty;
            return;
        }
        var values = GetDesignTemplateParameterValues();
        var scene = Brinelor.Desktop.Cad.DesignTemplates.Online.OnlineTemplatePreviewComposer.Compose(
            template.Contract,
            values);
        byte[]? photoEncoded = null;
        // The photo family also needs the encoded image from the asset store. If it is missing,
        // the scene gets a NoImage error, and any running photo job and its bitmap are dropped.
        if (scene.Family == "LocalPhotoEmboss")
        {
            var imageValue = values.GetValueOrDefault("image") as TorviNia.Core.Templates.TemplateImageValue;
            if (imageValue is null ||
                !_designTemplateAssetStore.TryGetImageFile(imageValue, out var encodedFile) ||
                encodedFile is null)
            {
                scene = scene with
                {
                    Error = "请选择一张图片。",
                    ErrorKind = Brinelor.Desktop.Cad.DesignTemplates.Online.OnlineTemplatePreviewErrorKind.NoImage
                };
                CancelOnlineTemplatePhotoPreview();
                OnlineTemplatePhotoPreviewImage = null;
            }
            else
            {
                photoEncoded = encodedFile;
            }
        }
        else
        {
            CancelOnlineTemplatePhotoPreview();
            OnlineTemplatePhotoPreviewImage = null;
        }
        // The scene is assigned before the photo job starts, because the job later compares its
        // revision against this scene's.
        OnlineTemplateRealtimeScene = scene;
        if (photoEncoded is not null)
        {
            BeginOnlineTemplatePhotoPreview(photoEncoded, scene.PhotoAdjustments, scene.Revision);
        }
        OnlineTemplatePreviewSummary = CreateOnlineTemplatePreviewSummary(scene);
        // These computed properties derive from the scene, so they are raised explicitly.
        OnPropertyChanged(nameof(OnlineTemplateRealtimeImage));
        OnPropertyChanged(nameof(OnlineTemplatePreviewLayers));
        OnPropertyChanged(nameof(HasOnlineTemplateResourceMessage));
    }
    /// <summary>
    /// Builds the summary text per execution family, falling back to the template name for any
    /// unlisted family. LinkPoints counts every point across all paths, so paths of 3 and 4 points
    /// give 7. Contour families count paths.
    /// </summary>
    private string CreateOnlineTemplatePreviewSummary(
        Brinelor.Desktop.Cad.DesignTemplates.Online.OnlineTemplatePreviewScene scene)
    {
        return scene.Family switch
        {
            "TextEngrave" or "TextEngrave2" => string.IsNullOrWhiteSpace(scene.Text)
                ? Texts["Design.Online.Runtime.Summary.EmptyText"]
                : Texts.Format("Design.Online.Runtime.Summary.Text", scene.Text),
            "QrCode" => string.IsNullOrWhiteSpace(scene.Text)
                ? Texts["Design.Online.Runtime.Summary.EmptyQr"]
                : Texts.Format("Design.Online.Runtime.Summary.Qr", scene.Text),
            "LocalPhotoEmboss" => DesignTemplateParameters.FirstOrDefault(item => item.Id == "image")?.ComplexSummary
                ?? Texts["Design.Online.Runtime.Summary.NoImage"],
            "SimpleAssembly" => CreateOnlineTemplateAssemblySummary(),
            "LinkPoints" => Texts.Format(
                "Design.Online.Runtime.Summary.LinkPoints",
                scene.Paths.SelectMany(path => path.Points).Count()),
            "Cookie" or "Stamp" or "ChristmasOrnaments" => Texts.Format(
                "Design.Online.Runtime.Summary.Contours",
                scene.Paths.Count),
            _ => SelectedDesignTemplate?.Name ?? string.Empty
        };
    }
    /// <summary>
    /// Keeps at most one photo job: the previous one is cancelled, and the new source becomes the
    /// current marker. The task is handed to the observer, so its faults are logged rather than
    /// left unobserved.
    /// </summary>
    private void BeginOnlineTemplatePhotoPreview(
        byte[] encoded,
        Brinelor.Desktop.Cad.DesignTemplates.Online.OnlinePhotoPreviewAdjustments adjustments,
        string revision)
    {
        CancelOnlineTemplatePhotoPreview();
        var cancellation = new CancellationTokenSource();
        _onlineTemplatePhotoPreviewCancellation = cancellation;
        _ = ObserveDesignBackgroundTaskAsync(
            ProcessOnlineTemplatePhotoPreviewAsync(encoded, adjustments, revision, cancellation),
            "OnlineTemplatePhotoPreview");
    }
    private async Task ProcessOnlineTemplatePhotoPreviewAsync(
        byte[] encoded,
        Brinelor.Desktop.Cad.DesignTemplates.Online.OnlinePhotoPreviewAdjustments adjustments,
        string revision,
        CancellationTokenSource cancellation)
    {
        try
        {
            // Image processing runs on the thread pool. The token goes both to Task.Run and to the
            // processor, so either one can stop the work.
            var previewPng = await Task.Run(
                () => Brinelor.Desktop.Cad.DesignTemplates.Online.OnlinePhotoPreviewProcessor.Process(
                    encoded,
                    adjustments,
                    cancellation.Token),
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            using var stream = new MemoryStream(previewPng, writable: false);
            var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
            // The bitmap is applied on the UI thread only if the scene still carries this very
            // revision string instance and this job is still current. Otherwise the bitmap is
            // disposed, so a stale result never replaces a newer preview.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ReferenceEquals(
                        OnlineTemplateRealtimeScene?.Revision,
                        revision) &&
                    ReferenceEquals(_onlineTemplatePhotoPreviewCancellation, cancellation))
                {
                    ReplaceOnlineTemplateBitmap(
                        ref _onlineTemplatePhotoPreviewImage,
                        bitmap,
                        nameof(OnlineTemplatePhotoPreviewImage),
                        nameof(HasOnlineTemplatePhotoPreviewImage));
                    ClearOnlineTemplateResourceStatus();
                    return;
                }
                bitmap.Dispose();
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            // Decode or argument errors show a status only when this job is still the current one.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ReferenceEquals(_onlineTemplatePhotoPreviewCancellation, cancellation))
                {
                    SetOnlineTemplateResourceStatus(
                        "图片预览生成失败，确认时将重新验证原图。");
                }
            });
        }
    }
    /// <summary>
    /// Awaits a background task that nobody else awaits. Cancellations are swallowed, and other
    /// exceptions are logged as a Warning with their type name. The log write uses
    /// CancellationToken.None, so it is not itself cancelled.
    /// </summary>
    private async Task ObserveDesignBackgroundTaskAsync(Task operation, string operationName)
    {
        try
        {
            await operation;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await TryWriteApplicationLogAsync(
                "Warning",
                operationName,
                exception.GetType().Name,
                CancellationToken.None);
        }
    }
    private void CancelOnlineTemplatePhotoPreview()
    {
        // The exchange takes the source and nulls the field in one step, so only one caller
        // cancels and disposes it. A running job then finds itself no longer current.
        var cancellation = Interlocked.Exchange(
            ref _onlineTemplatePhotoPreviewCancellation,
            null);
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
    /// <summary>
    /// Raises the properties that depend on the wizard step.
    /// </summary>
    private void NotifyOnlineTemplateWizardStep()
    {
        OnPropertyChanged(nameof(IsOnlineTemplateConfigurationStep));
        OnPropertyChanged(nameof(IsOnlineTemplateConfirmationStep));
        OnPropertyChanged(nameof(OnlineTemplateWizardNextText));
        OnPropertyChanged(nameof(IsOnlineTemplateDrawingEnabled));
    }
    /// <summary>
    /// Raises the properties that depend on the template family and on the resource lists.
    /// </summary>
    private void NotifyOnlineTemplateWizardFamily()
    {
        OnPropertyChanged(nameof(IsOnlineTemplateTextFamily));
        OnPropertyChanged(nameof(IsOnlineTemplateCanvasFamily));
        OnPropertyChanged(nameof(IsOnlineTemplateImageFamily));
        OnPropertyChanged(nameof(HasOnlineTemplateSourceResources));
        OnPropertyChanged(nameof(OnlineTemplateSourceResourceOptions));
        OnPropertyChanged(nameof(HasOnlineTemplatePartResources));
        OnPropertyChanged(nameof(SupportsOnlineTemplateDrawingTools));
        OnPropertyChanged(nameof(IsOnlineTemplateDrawingEnabled));
    }
    private string GetOnlineExecutionFamily() => SelectedDesignTemplate?.Contract.OnlineExecution?.ExecutionFamily ?? string.Empty;
    /// <summary>
    /// Cancels the photo job, clears the images and scene, and disposes each option before the
    /// lists are cleared, so their resources are released rather than only dropped.
    /// </summary>
    private void DisposeOnlineTemplateWizardResources()
    {
        CancelOnlineTemplatePhotoPreview();
        OnlineTemplateCoverImage = null;
        OnlineTemplateDrawImage = null;
        OnlineTemplatePhotoPreviewImage = null;
        OnlineTemplateRealtimeScene = null;
        OnlineTemplatePreviewSummary = string.Empty;
        foreach (var option in OnlineTemplateResourceOptions)
        {
            option.Dispose();
        }
        OnlineTemplateResourceOptions.Clear();
        OnlineTemplateResourceGroups.Clear();
        NotifyOnlineTemplateWizardFamily();
        OnPropertyChanged(nameof(OnlineTemplateRealtimeImage));
        OnPropertyChanged(nameof(OnlineTemplatePreviewLayers));
    }
    private void CancelOnlineTemplateResourceLoad()
    {
        // Same take-then-cancel pattern as the photo preview, for the resource-load source.
        var cancellation = Interlocked.Exchange(ref _onlineTemplateResourceCancellation, null);
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
    /// <summary>
    /// Raises the dependent properties only when the flag actually flips.
    /// </summary>
    private void SetOnlineTemplateResourceError(bool value)
    {
        if (_hasOnlineTemplateResourceError == value)
        {
            return;
        }
        _hasOnlineTemplateResourceError = value;
        OnPropertyChanged(nameof(CanRetryOnlineTemplateResources));
        OnPropertyChanged(nameof(OnlineTemplateWizardBlockingReason));
        OnPropertyChanged(nameof(HasOnlineTemplateResourceMessage));
    }
    /// <summary>
    /// Cancels and disposes the card preview loader and every filtered card, then stops the
    /// resource load and tears down the wizard.
    /// </summary>
    private void DisposeDesignTemplatePresentationResources()
    {
        _designTemplatePreviewImageCancellation?.Cancel();
        _designTemplatePreviewImageCancellation?.Dispose();
        _designTemplatePreviewImageCancellation = null;
        foreach (var card in FilteredDesignTemplateCards)
        {
            card.Dispose();
        }
        FilteredDesignTemplateCards.Clear();
        CancelOnlineTemplateResourceLoad();
        DisposeOnlineTemplateWizardResources();
    }
    /// <summary>
    /// A null or empty payload returns null instead of throwing. The bitmap is built from the
    /// stream before the stream is disposed.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? DecodeOnlineTemplateBitmap(byte[]? payload)
    {
        if (payload is null || payload.Length == 0)
        {
            return null;
        }
        using var stream = new MemoryStream(payload, writable: false);
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }
    /// <summary>
    /// Swaps a bitmap field and disposes the previous bitmap only after the new one is in place.
    /// Passing the same instance does nothing, so a bitmap still in use is never disposed.
    /// </summary>
    private void ReplaceOnlineTemplateBitmap(
        ref Avalonia.Media.Imaging.Bitmap? field,
        Avalonia.Media.Imaging.Bitmap? value,
        string propertyName,
        string presencePropertyName)
    {
        if (ReferenceEquals(field, value))
        {
            return;
        }
        var previous = field;
        field = value;
        previous?.Dispose();
        OnPropertyChanged(propertyName);
        OnPropertyChanged(presencePropertyName);
        OnPropertyChanged(nameof(OnlineTemplateRealtimeImage));
        OnPropertyChanged(nameof(OnlineTemplatePreviewLayers));
    }
    /// <summary>
    /// The gate lets only one open run at a time and is released in finally, even when the open
    /// throws. The editor view is opened before loading and restored to its prior state if loading
    /// returns false or throws. The recent-design record and the log are written only after a
    /// successful load.
    /// </summary>
    public async Task OpenCadProjectAsync(string path, bool discardUnsavedChanges, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await _cadProjectOpenGate.WaitAsync(cancellationToken);
        try
        {
            EnsureCadReplacementAllowed(discardUnsavedChanges);
            var wasDesignEditorOpen = IsDesignEditorOpen;
            IsDesignEditorOpen = true;
            try
            {
                if (!await CadEditor.LoadProjectAsync(
                        path,
                        cancellationToken,
                        false,
                        false,
                        discardUnsavedChanges))
                {
                    IsDesignEditorOpen = wasDesignEditorOpen;
                    return;
                }
            }
            catch
            {
                IsDesignEditorOpen = wasDesignEditorOpen;
                throw;
            }
            await TryRecordRecentCadDesignAsync(path, cancellationToken);
            await TryWriteApplicationLogAsync("Information", "CadDesignOpened", "Validated local CAD project", cancellationToken);
        }
        finally
        {
            _cadProjectOpenGate.Release();
        }
    }
    public async Task OpenRecentCadDesignAsync(
        RecentCadDesignProject project,
        bool discardUnsavedChanges,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Opens the project's stored path through the same gated path.
        await OpenCadProjectAsync(project.Path, discardUnsavedChanges, cancellationToken);
    }
    public async Task SaveCadProjectAsync(string path, CancellationToken cancellationToken = default)
    {
        // The editor receives the path as given; only the recent list and status use the
        // normalized path.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await CadEditor.SaveProjectAsync(path, cancellationToken);
        path = DesktopProjectFileService.NormalizePath(path);
        await TryRecordRecentCadDesignAsync(path, cancellationToken);
        SetRecentDesignStatus("Design.Recent.Saved", System.IO.Path.GetFileName(path));
        await TryWriteApplicationLogAsync("Information", "CadDesignSaved", "Validated local CAD project", cancellationToken);
    }
    public async Task<bool> SaveCompressedCadProjectAsync(
        string path,
        Func<long, CancellationToken, Task<bool>> confirmLargeProject,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The migration source is read from the editor's state before saving and is passed to the
        // recent-design record.
        var migrationSource = CadEditor.RequiresDesktopMigration
            ? CadEditor.ProjectPath
            : null;
        // Returns false with nothing recorded when the editor's compressed save returns false.
        if (!await CadEditor.SaveCompressedProjectAsync(path, confirmLargeProject, cancellationToken))
        {
            return false;
        }
        var savedPath = DesktopProjectFileService.NormalizePath(path);
        await TryRecordRecentCadDesignAsync(
            savedPath,
            cancellationToken,
            migrationSource);
        SetRecentDesignStatus("Design.Recent.Saved", System.IO.Path.GetFileName(savedPath));
        await TryWriteApplicationLogAsync(
            "Information",
            "CadDesignSaved",
            "Validated compressed local CAD project",
            cancellationToken);
        return true;
    }
    public async Task RemoveRecentCadDesignAsync(RecentCadDesignProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The recent list is replaced with the list that the store returns after removal.
        ReplaceRecentDesigns(await _recentCadDesignStore.RemoveAsync(project.Path, cancellationToken));
        SetRecentDesignStatus("Design.Recent.Removed");
    }
}
