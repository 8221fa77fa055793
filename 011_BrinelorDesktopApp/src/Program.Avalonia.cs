using Avalonia;

namespace Brinelor.Desktop.App;

internal static partial class Program
{
    // The Avalonia app builder Main starts (the Avalonia template's form; the file is added: Main
    // calls it). Avalonia.Fonts.Inter is referenced by the project for WithInterFont.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
