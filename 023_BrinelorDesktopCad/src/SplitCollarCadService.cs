using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// What the desktop remembers about one materialized collar, read off the
/// outputs of its active print.
/// </summary>
public sealed record SplitCollarMemberSet(
    IReadOnlyDictionary<string, Guid> ActivePrint,
    SplitCollarMemberTable Table)
{
    /// <summary>
    /// Its dictionaries are shared by every caller; they are only ever read through the read-only
    /// interfaces.
    /// </summary>
    public static SplitCollarMemberSet Empty { get; } = new(
        new Dictionary<string, Guid>(StringComparer.Ordinal),
        SplitCollarMemberTable.Empty);

    /// <summary>
    /// Keyed by the same roles as ActivePrint.
    /// </summary>
    public IReadOnlyDictionary<string, int> Versions { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Signatures { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Ids from the active print come first, then the member table's; nothing here removes an id
    /// that appears in both.
    /// </summary>
    public IEnumerable<Guid> AllIds => ActivePrint.Values.Concat(Table.AllIds);

    /// <summary>
    /// The structure this set's prints form, or null when their roles match
    /// neither the two-part nor the three-part layout.
    /// </summary>
    public SplitCollarStructure? Structure
    {
        get
        {
            // Roles are compared as sorted ordinal sequences, so the order outputs were listed in
            // does not matter, but an extra, missing or differently cased role makes the set match
            // neither layout.
            var roles = ActivePrint.Keys.OrderBy(r => r, StringComparer.Ordinal).ToList();
            if (roles.SequenceEqual(
                SplitCollarTemplateDefinition.PrintRoles(SplitCollarStructure.S02)
                    .OrderBy(r => r, StringComparer.Ordinal), StringComparer.Ordinal))
                return SplitCollarStructure.S02;
            if (roles.SequenceEqual(
                SplitCollarTemplateDefinition.PrintRoles(SplitCollarStructure.S01)
                    .OrderBy(r => r, StringComparer.Ordinal), StringComparer.Ordinal))
                return SplitCollarStructure.S01;
            return null;
        }
    }

    public static SplitCollarMemberSet Of(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // A missing member table reads as the empty table, so AllIds and Structure work on an
        // instance that never stored one.
        var read = SplitCollarMemberTables.Read(instance.Parameters);
        // ToDictionary throws on two outputs with the same role, so an instance must hold at most
        // one output per role.
        return new SplitCollarMemberSet(
            instance.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal),
            read.Table ?? SplitCollarMemberTable.Empty)
        {
            Versions = instance.Outputs.ToDictionary(
                o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal),
            Signatures = instance.Outputs.ToDictionary(
                o => o.Role, o => o.GeometryFingerprint ?? "", StringComparer.Ordinal),
        };
    }
}

/// <summary>Everything needed to draw a new version of one collar.</summary>
public sealed record SplitCollarUpdate(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    long InputRevision)
{
    /// <summary>
    /// The parameter sheet as it was set out, verbatim, so entries not on
    /// the descriptor survive the round trip.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Raw { get; init; }

    public string? SuiteName { get; init; }
    public CadVector3? Origin { get; init; }
    public SplitCollarMemberSet PreviewMembers { get; init; } = SplitCollarMemberSet.Empty;

    /// <summary>
    /// Where the desktop keeps each member's name, read off its print.
    /// </summary>
    public IReadOnlyDictionary<string, string>? MemberNames { get; init; }

    /// <summary>
    /// The open project's source of real geometry, carried on the request
    /// rather than reconstructed.
    /// </summary>
    public SplitCollarDevice? Device { get; init; }

    /// <summary>The migration instruction's sheet value, when there is one.</summary>
    public string? MigrationHow { get; init; }
    /// <summary>
    /// On unless the caller turns it off.
    /// </summary>
    public bool FollowAutoNames { get; init; } = true;

    /// <summary>
    /// The prints whose members carry on into the new version — ordinarily
    /// the collar's active print.
    /// </summary>
    public CadPartSetTemplateInstance? VersionBase { get; init; }
    public Guid EditSession { get; init; }
    public Func<Guid>? IdGenerator { get; init; }
}

/// <summary>What an apply ticket pins down, so applying one can be refused.</summary>
public sealed record SplitCollarTicket(
    long ProjectGeneration, Guid ProjectId, Guid InstanceId,
    Guid EditSession, long InputRevision, string? MemberMap);
