/*
 * Records carrying a bushing template update from request to result: an update with parameters and
 * an input revision, a ticket fixing project generation, project, instance and revision, a
 * candidate holding new and previous instances, and an exception for stale results.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.Cad;

public sealed record BushingUpdate(
    Guid InstanceId,
    IReadOnlyDictionary<string,TemplateParameterValue> Parameters,
    long InputRevision)
{
    public IReadOnlyDictionary<string,string>? Raw{get;init;}
    public string? SuiteName{get;init;}
    public CadVector3? Origin{get;init;}
    public Guid? PreviewItemId{get;init;}
    public string? MemberName{get;init;}
    /// <summary>
    /// Defaults to an empty array, so an update given no fit profiles never holds null here.
    /// </summary>
    public IReadOnlyList<HoleShaftFitProfile> FitProfiles{get;init;}=Array.Empty<HoleShaftFitProfile>();
    public HoleShaftFitServiceStatus FitService{get;init;}
    public string? MigrationHow{get;init;}
    public bool FollowAutoNames{get;init;}=true;
    public CadPartSetTemplateInstance? VersionBase{get;init;}
}
public sealed record BushingTicket(
    long ProjectGeneration,
    Guid ProjectId,
    Guid InstanceId,
    long InputRevision,
    string MemberMap);
public sealed record BushingCandidate(
    BushingTicket Ticket,
    CadPartSetTemplateInstance Instance,
    CadPartSetTemplateInstance? Previous,
    CadDocument? Document,
    BushingVersionPlan? Plan,
    Guid ItemId)
{
    /// <summary>
    /// No change is signalled only by a null Document, whatever the other fields hold.
    /// </summary>
    public bool NoChange=>Document is null;
    /// <summary>
    /// A candidate counts as new only when Previous is null.
    /// </summary>
    public bool IsNew=>Previous is null;
    public bool AwaitingMigration{get;init;}
    public BushingEvaluation? Evaluation{get;init;}
}
/// <summary>
/// Derives from InvalidOperationException, so catch blocks for that type also catch it.
/// </summary>
public sealed class BushingStaleResultException(string message):InvalidOperationException(message);
