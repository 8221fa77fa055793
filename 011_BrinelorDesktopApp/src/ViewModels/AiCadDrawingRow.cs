/*
 * Wraps one drawing asset for display in a list, loading its image from disk once at construction.
 * The caller supplies the remove and view commands, and the index is used only to build the
 * automation ids.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed class AiCadDrawingRow
{
    public AiCadDrawingRow(
        CadDrawingAsset asset,
        int index,
        string meta,
        string imagePath,
        IRelayCommand remove,
        IRelayCommand view)
    {
        Asset = asset;
        Meta = meta;
        ImagePath = imagePath;
        // The image is loaded eagerly. It is null when the file is missing or fails to load, so
        // the view must handle a null image.
        Image = LoadImage(imagePath);
        RemoveCommand = remove;
        ViewCommand = view;
        // The index keeps the ids unique per row. For example, index 2 gives
        // "AiCad.Compose.Drawing.Remove.2".
        RemoveAutomationId = $"AiCad.Compose.Drawing.Remove.{index}";
        ViewAutomationId = $"AiCad.Compose.Drawing.View.{index}";
    }

    public CadDrawingAsset Asset { get; }

    public string Meta { get; }

    public string ImagePath { get; }

    public Bitmap? Image { get; }

    public IRelayCommand RemoveCommand { get; }

    public IRelayCommand ViewCommand { get; }

    public string RemoveAutomationId { get; }

    public string ViewAutomationId { get; }

    private static Bitmap? LoadImage(string path)
    {
        try
        {
            // Only the four exception types in the filter are turned into null. Any other
            // exception propagates out of the constructor.
            return File.Exists(path) ? new Bitmap(path) : null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
