/*
 * Code-behind for the Academy page: forwards article and stem-level button clicks to the workspace
 * view model, and loads cover images for resource cards in the background. Covers come from one
 * shared client and AcademyCoverService, with at most four loads in progress at once. Each cover
 * is decoded to a width of 480 pixels off the UI thread. Each Image stores its current
 * CancellationTokenSource in Tag, so unloading, a DataContext change or a newer load cancels the
 * older request and disposes its bitmap. A separate size handler keeps each cover frame at 16:9 of
 * its width.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class AcademyPage : ContentPage
{
    /// <summary>
    /// Shared by every page instance; built in the static constructor with redirects disabled and a
    /// 15-second timeout.
    /// </summary>
    private static readonly HttpClient CoverClient;
    private static readonly AcademyCoverService Covers;
    /// <summary>
    /// Limits cover loading and decoding to four at a time across all pages.
    /// </summary>
    private static readonly SemaphoreSlim CoverSlots;

    static AcademyPage()
    {
        CoverClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        Covers = new AcademyCoverService(CoverClient);
        CoverSlots = new SemaphoreSlim(4);
    }

    /// <summary>
    /// Null when DataContext is not an AcademyPageViewModel, so the click handlers then do nothing.
    /// </summary>
    private MainWindowViewModel? Workspace => (DataContext as AcademyPageViewModel)?.Workspace;

    /// <summary>
    /// Throws InvalidOperationException while the page is not attached to a top-level window.
    /// </summary>
    private IStorageProvider StorageProvider =>
        TopLevel.GetTopLevel(this)?.StorageProvider ?? throw new InvalidOperationException("页面尚未连接到桌面窗口。");

    private static string UiText(string key) => ControlLanguageSubscription.ResolveTexts()[key];

    private static string UiFormat(string key, params object[] arguments)
    {
        var texts = ControlLanguageSubscription.ResolveTexts();
        return texts.Format(key, arguments);
    }

    public AcademyPage()
    {
        InitializeComponent();
        collectionsList.ItemsPanel = CompactCardsPanel;
        // Every collection item gets a card from BuildResourceCard; the template ignores both of
        // its arguments.
        collectionsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<DesktopAcademyResource>((_, _) => BuildResourceCard());
    }

    private void AcademyArticle_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is { } workspace &&
            sender is Button { DataContext: AcademyArticle article })
        {
            workspace.SelectAcademyArticle(article);
        }
    }

    private void AcademyStemLevel_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: DesktopStemLevel path })
        {
            Workspace?.SelectAcademyStemLevelCommand.Execute(path);
        }
    }

    private Task ShowErrorAsync(string title, string message)
    {
        return DesktopPageDialogs.ShowErrorAsync(this, title, message);
    }

    private async void AcademyCover_OnLoaded(object? sender, RoutedEventArgs args)
    {
        if (sender is not Image { DataContext: DesktopAcademyResource resource } image)
        {
            return;
        }

        // Cancels any earlier load on this same Image, so only the newest request owns Tag.
        ReleaseCover(image);
        var request = new CancellationTokenSource();
        var token = request.Token;
        image.Tag = request;
        try
        {
            // If this wait is cancelled, no slot was taken, which is why it stays outside the try
            // whose finally releases a slot.
            await CoverSlots.WaitAsync(token);
            byte[]? data;
            Bitmap? bitmap;
            try
            {
                data = await Covers.LoadAsync(resource.ImageUrl, token);
                if (data is null)
                {
                    bitmap = null;
                }
                else
                {
                    byte[] bytes = data;
                    // Decodes on the thread pool rather than the UI thread, scaled to a width of
                    // 480 pixels.
                    bitmap = await Task.Run(() =>
                    {
                        using var stream = new MemoryStream(bytes, false);
                        return Bitmap.DecodeToWidth(stream, 480, BitmapInterpolationMode.HighQuality);
                    }, token);
                }
            }
            finally
            {
                // Released before the UI update, so a slot is never held while the result is
                // applied.
                CoverSlots.Release();
            }

            // While awaiting, the Image may have been released or started a newer load; the stale
            // bitmap is then disposed instead of shown.
            if (request.IsCancellationRequested || !ReferenceEquals(image.Tag, request))
            {
                bitmap?.Dispose();
                return;
            }

            image.Source = bitmap;
            if (bitmap is not null)
            {
                AutomationProperties.SetAutomationId(image, $"AcademyCover_{resource.Kind}_{resource.Id}");
            }
        }
        catch (OperationCanceledException)
        {
            // 导航或 DataContext 变化已经取消旧封面，不能把它显示成失败。
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or NotSupportedException)
        {
            // 云端发布的地址或图片格式无法读取时保持卡片可用，不能让图片失败
            // 阻塞 Academy 加载。
        }
    }

    private void AcademyCover_OnUnloaded(object? sender, RoutedEventArgs args)
    {
        if (sender is Image image)
        {
            ReleaseCover(image);
        }
    }

    private void AcademyCover_OnDataContextChanged(object? sender, EventArgs args)
    {
        // 虚拟化可能复用同一 Image，Loaded 事件不会因 DataContext 变化再次触发。
        if (sender is Image { IsLoaded: true } image)
        {
            // Runs the load path again by hand for the new DataContext, because Loaded will not
            // fire a second time.
            AcademyCover_OnLoaded(image, new RoutedEventArgs());
        }
    }

    private void AcademyCoverFrame_OnSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        // 16:9 高度必须随实际列宽更新，否则卡片在宽度变化后只是裁剪不良比例的封面。
        if (sender is not Border frame || !args.WidthChanged || args.NewSize.Width <= 0)
        {
            return;
        }

        // For example, a width of 300 gives 168.75, which rounds to 169; a width of 480 gives 270.
        var desiredHeight = Math.Round(args.NewSize.Width * 9 / 16);
        // Only changes of at least one pixel are applied.
        if (Math.Abs(frame.Height - desiredHeight) >= 1)
        {
            frame.Height = desiredHeight;
        }
    }

    private static void ReleaseCover(Image image)
    {
        // Cancelling here makes an in-flight load on this Image stop or discard its result at the
        // Tag check.
        if (image.Tag is CancellationTokenSource request)
        {
            request.Cancel();
            request.Dispose();
        }

        image.Tag = null;
        // 键盘自动化必须以数据语义定位卡片；图片是否已缓存不能改变其稳定 ID。
        AutomationProperties.SetAutomationId(image, null);

        // 虚拟化会卸载尚未滚到的 Image，它永远不会触发 Loaded 释放路径。
        (image.Source as Bitmap)?.Dispose();
        // Cleared after disposal so the Image never keeps a reference to a disposed bitmap.
        image.Source = null;
    }
}
