using System.Runtime.CompilerServices;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Generation and Revision travel with the ids, so a save can be checked against the draft and
/// project state it was started from.
/// </summary>
public sealed record TemplateSaveIntent(Guid ProjectId, Guid InstanceId, long Generation, long Revision);

/// <summary>
/// Value equality compares the edit session, panel, project id and revision, and draft generation
/// together; a token matches only when all of them match.
/// </summary>
internal readonly record struct NapkinRingOwnerToken(TemplateEditSession<CadPartSetTemplateInstance> Edit, TemplateSettingsViewModel Panel, (Guid ProjectId, long Revision) Project, long DraftGeneration);

/// <summary>One polyline of the bundle rendition: its ordered points, whether it is closed, and its label, tone and segment.</summary>
internal sealed record NapkinRingBundleShape(CadVector3[] Points, bool Closed, string Label, string Tone, string Segment);
