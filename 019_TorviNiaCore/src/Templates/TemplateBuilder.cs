/*
 * Declares a record identifying one template instance build request, and flags saying whether a
 * result can be rebuilt.
 */
namespace TorviNia.Core.Templates;

public sealed record TemplateBuildTicket(
    Guid SessionId,
    Guid ProjectId,
    long ProjectGeneration,
    Guid InstanceId,
    long Revision,
    long Request,
    string InputFingerprint,
    Guid EditIdentity);

public sealed record TemplateResultCapabilities(bool CanRebuild, bool CanUseSavedGeometry);
