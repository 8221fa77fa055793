[assembly: System.Reflection.AssemblyMetadataAttribute("IsTrimmable","True")]
[assembly: Avalonia.Metadata.XmlnsDefinitionAttribute("https://schemas.example/desktop", "Brinelor.Desktop.App.Views.Pages")]
[assembly: Avalonia.Metadata.XmlnsDefinitionAttribute("https://schemas.example/desktop", "Brinelor.Desktop.App.Generated")]
[assembly: Avalonia.Metadata.XmlnsPrefixAttribute("https://schemas.example/desktop", "brinelor")]
