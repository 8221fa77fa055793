/*
 * Starts the update manager's Avalonia application. Initialize loads the XAML and, in visual-test
 * runs, forces a theme and swaps in 200% scale resources. OnFrameworkInitializationCompleted then
 * builds the localized main window, optionally rolls back the app activation, and optionally
 * writes a ready-file timestamp. Texts and StartupMessage are exposed as internal static
 * properties for the rest of the assembly. A failed ready-file write ends the process with exit
 * code 23.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Data;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.DesignSystem.Styles.ScaleProfiles;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brinelor.Desktop.UpdateManager;

public sealed class App : Application
{
    /// <summary>
    /// Starts as an en-US service so text is available before startup replaces it with
    /// UpdateManagerLocalization.Create().
    /// </summary>
    internal static IDesktopLocalizationService Texts { get; private set; } = new DesktopLocalizationService("en-US");
    /// <summary>
    /// Empty means no startup notice. The rollback and ready-file steps set it, and a later
    /// assignment overwrites an earlier one.
    /// </summary>
    internal static string StartupMessage { get; private set; } = string.Empty;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        ApplyVisualAppearance(Environment.GetCommandLineArgs());
    }

    private void ApplyVisualAppearance(IReadOnlyList<string> arguments)
    {
        // Without --visual-test, the theme and scale keep their defaults.
        if (!arguments.Contains("--visual-test", StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        var theme = UpdateCommandLineOptions.GetValue(arguments, "--visual-theme");
        // Any value other than "dark", including a missing one, gives Light.
        RequestedThemeVariant = string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase)
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        if (!string.Equals(UpdateCommandLineOptions.GetValue(arguments, "--visual-scale"), "200", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Copies each scale-profile entry into the application resources, replacing any existing
        // value under the same key.
        foreach (var entry in new PpUpdateScale200())
        {
            Resources[entry.Key] = entry.Value;
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? Array.Empty<string>();
            Texts = UpdateManagerLocalization.Create();
            // The window is built before the rollback and ready-file steps assign StartupMessage.
            desktop.MainWindow = new MainWindow(Texts);

            if (args.Contains("--rollback-app", StringComparer.OrdinalIgnoreCase))
            {
                // Only the listed exception types become a RollbackFailed message; any other
                // exception propagates.
                try
                {
                    var installRoot = DesktopInstallRootResolver.Resolve(args, null, null);
                    var paths = new UpdatePaths(installRoot);
                    var store = new ActivationStore(paths, new AtomicJsonFileStore());
                    // Blocks the UI thread until the rollback finishes, passing a default
                    // cancellation token.
                    var rollback = store.RollbackAsync(default).GetAwaiter().GetResult();
                    StartupMessage = Texts.Format("UpdateManager.Startup.RollbackDone", rollback.ActivationSequence);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                    or InvalidDataException or InvalidOperationException or JsonException)
                {
                    StartupMessage = Texts.Format("UpdateManager.Startup.RollbackFailed", exception.Message);
                }
            }

            var readyFileIndex = Array.FindIndex(args, value => string.Equals(value, "--manager-ready-file", StringComparison.OrdinalIgnoreCase));
            // The flag needs a following value, so a trailing flag is ignored. For args
            // ["--manager-ready-file"], the index is 0 and 0+1 < 1 is false.
            if (readyFileIndex >= 0 && readyFileIndex + 1 < args.Length)
            {
                try
                {
                    var readyFilePath = Path.GetFullPath(args[readyFileIndex + 1]);
                    Directory.CreateDirectory(Path.GetDirectoryName(readyFilePath)!);
                    var readyAt = DateTimeOffset.UtcNow;
                    // Stores the UTC time in round-trip "O" format.
                    File.WriteAllText(readyFilePath, readyAt.ToString("O"));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    StartupMessage = Texts.Format("UpdateManager.Startup.ReadyWriteFailed", exception.Message);
                    Console.Error.WriteLine(StartupMessage);
                    // Exits with code 23 after reporting the failure to standard error.
                    Environment.Exit(23);
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
