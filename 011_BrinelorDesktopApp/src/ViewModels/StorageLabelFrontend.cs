using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Geometry.Templates.StorageLabel;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The storage label's texts for the host: generator notes and build failures in the
/// current language (the PenHolder note form and the CableWinderFailureText form).</summary>
internal static class StorageLabelFrontend
{
    /// <summary>A generator note, looked up as a resource key.</summary>
    internal static string NoteHostMessage(string note) => ControlLanguageSubscription.ResolveTexts()[note];

    /// <summary>Generator issues by code, blocked part sets, else the host text.</summary>
    internal static string ExceptionMessage(Exception exception) => exception switch
    {
        StorageLabelGenerationException generation => TemplateSharedText.Resolve(generation.Code, generation.Message),
        PartSetBlockedException blocked => TemplateSharedText.Resolve(blocked.Code, blocked.Message),
        _ => TemplateSharedText.ResolveFailure(exception, "Template.Host.MeshFailed.StorageLabel")
    };
}
