/*
 * Wraps one online template image resource as a selectable option. The option exposes the
 * resource's ids and a bitmap, and it reports a loading state until SetImage is called. SetImage
 * decodes the bytes and puts the new bitmap in place before it disposes the old one, then ends
 * loading. Dispose releases whatever bitmap is held. A separate class groups these options under a
 * group id and display text for the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class OnlineTemplateResourceOptionViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// HasImage is computed from this field, so the generated setter also raises a change
    /// notification for HasImage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private Bitmap? _image;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Starts true so the view shows loading until SetImage runs, even if that call leaves no
    /// image.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = true;

    public OnlineTemplateResourceOptionViewModel(
        string templateId,
        OnlineTemplateImageResource resource)
    {
        Resource = resource ?? throw new ArgumentNullException(nameof(resource));
        TemplateId = templateId;
    }

    public string TemplateId { get; }

    public OnlineTemplateImageResource Resource { get; }

    public string StableId => Resource.StableId;
    public string DisplayText => Resource.DisplayText;
    public string? ImageUrl => Resource.ImageUrl;

    /// <summary>
    /// Dots in any part become underscores, e.g. template "t", group "g" and stable id "a.b" give
    /// "OnlineTemplateAsset_t_g_a_b".
    /// </summary>
    public string AutomationId =>
        $"OnlineTemplateAsset_{TemplateId}_{Resource.GroupId}_{StableId}".Replace('.', '_');

    public bool HasImage => Image is not null;

    public void SetImage(byte[]? payload)
    {
        Bitmap? loadedImage = null;
        // A null or empty payload leaves loadedImage null, which clears the image and still ends
        // loading.
        if (payload is { Length: > 0 })
        {
            using var stream = new MemoryStream(payload, writable: false);
            loadedImage = new Bitmap(stream);
        }

        // The old bitmap is disposed only after the property points at the new value, so bindings
        // have moved off it before it is released.
        var previous = Image;
        Image = loadedImage;
        previous?.Dispose();
        IsLoading = false;
    }

    public void Dispose()
    {
        Image?.Dispose();
        Image = null;
    }
}

public sealed class OnlineTemplateResourceGroupViewModel
{
    public OnlineTemplateResourceGroupViewModel(
        string groupId,
        string displayText,
        IReadOnlyList<OnlineTemplateResourceOptionViewModel> options)
    {
        GroupId = groupId;
        DisplayText = displayText;
        Options = options;
    }

    public string GroupId { get; }
    public string DisplayText { get; }
    public IReadOnlyList<OnlineTemplateResourceOptionViewModel> Options { get; }
    public string AutomationId => "OnlineTemplateAssetGroup_" + GroupId;
}
