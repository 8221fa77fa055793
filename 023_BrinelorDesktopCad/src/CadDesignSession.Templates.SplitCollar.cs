/*
 * Prepares an uncommitted candidate for creating or changing a split-collar part-set instance. It
 * validates the request and any existing instance with that id. It returns the previous instance
 * unchanged when nothing meaningful differs; otherwise it plans member ids and versions, evaluates
 * and generates the instance on a background task, and builds a candidate document. The ticket
 * taken at the start is checked again after the await and once more in the document step, so a
 * changed input revision or edit session rejects the work. Table problems, id conflicts,
 * collisions and lock blocks throw PartSetBlockedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public async Task<SplitCollarCandidate> PrepareSplitCollarAsync(SplitCollarUpdate update, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(update.Parameters);
        if (update.InstanceId == Guid.Empty)
        {
            throw new ArgumentException(SplitCollarSessionText.T("ses.arg.instance"), nameof(update));
        }
        EnsureWritable();
        EnsureNoCommandCandidate(true);
        // A null result means the update creates a new instance rather than editing one.
        CadPartSetTemplateInstance previous = PartSets
            .FirstOrDefault(value => value.Instance.InstanceId == update.InstanceId)?.Instance;
        // An instance of a different template under the same id is refused instead of being
        // replaced.
        if (previous != null && previous.TemplateId != "engineering-parts.split-collar")
        {
            throw new InvalidOperationException(SplitCollarSessionText.T("ses.arg.notE03"));
        }
        SplitCollarTicket ticket = SplitCollarTicketFor(
            update.InstanceId, update.InputRevision, update.EditSession);
        // Suite name falls back from the update to the previous instance and throws only when both
        // are absent; origin below falls back further to PlatformOrigin, so it never throws.
        string suite = update.SuiteName ?? previous?.SuiteName
            ?? throw new ArgumentException(SplitCollarSessionText.T("ses.arg.suite"), nameof(update));
        CadVector3 origin = update.Origin ?? previous?.Origin ?? PlatformOrigin;
        SplitCollarMemberSet existing;
        if (previous != null)
        {
            // An existing instance's stored member table must read Ok before any planning uses it.
            SplitCollarMemberTableRead table = SplitCollarMemberTables.Read(previous.Parameters);
            if (table.Status != SplitCollarMemberTableStatus.Ok)
            {
                throw new PartSetBlockedException(
                    SplitCollarIdentityBlockCode,
                    SplitCollarSessionText.T("ses.commit.identity",
                        previous.SuiteName,
                        SplitCollarSessionText.T("ses.id.state.table"),
                        SplitCollarSessionText.T("ses.id.table", table.Problem)));
            }
            IReadOnlyList<SplitCollarIdConflict> conflicts = SplitCollarIdentityConflicts(
                Document, previous.InstanceId);
            if (conflicts is { Count: > 0 })
            {
                throw new PartSetBlockedException(
                    SplitCollarIdentityBlockCode,
                    SplitCollarConflictText("ses.commit.identity", previous.SuiteName, conflicts));
            }
            existing = SplitCollarMemberSet.Of(previous);
        }
        else
        {
            // A new instance starts from the preview members or an empty set, and its id must not
            // already be taken in the document.
            existing = update.PreviewMembers ?? SplitCollarMemberSet.Empty;
            if (SplitCollarOccupiedIds(Document).Contains(update.InstanceId))
            {
                throw new PartSetBlockedException(
                    SplitCollarIdentityBlockCode,
                    SplitCollarSessionText.T("ses.instance.collide",
                        SplitCollarParameterResolver.ShortId(update.InstanceId)));
            }
        }
        // Writing the existing table first lets the semantic comparison below see the same member
        // table the previous instance holds.
        IReadOnlyDictionary<string, TemplateParameterValue> parameters =
            SplitCollarMemberTables.Write(update.Parameters, existing.Table);
        // Only an existing instance with an explicit migration mode whose identity needs migration
        // counts here; such a switch always regenerates.
        bool switchMigration = previous != null
            && update.MigrationHow != null
            && SplitCollarNeedsMigration(
                SplitCollarGenerator.Identity(previous));
        // Cheap early exit: same suite, origin and parameter semantics return before any
        // evaluation or generation.
        bool tableChange = previous != null
            && !switchMigration
            && suite == previous.SuiteName
            && origin == previous.Origin
            && SplitCollarParameterResolver.SameSemantics(
                previous.Parameters,
                parameters,
                null,
                update.Raw);
        if (tableChange)
        {
            return Unchanged(ticket, previous);
        }

        SplitCollarStructure target = SplitCollarParameterResolver.Structure(parameters);
        IReadOnlyList<string> roles = SplitCollarTemplateDefinition.PrintRoles(target);
        if (previous != null)
        {
            // Locks are checked only for an existing instance, against the print roles of the
            // target structure.
            SplitCollarLockBlock blocked = GetSplitCollarLockBlock(update.InstanceId, roles);
            if (blocked != null)
            {
                throw LockBlocked(blocked);
            }
        }

        // The pool excludes ids already used in the document, all existing member ids and the
        // instance id itself, so new members cannot reuse any of them.
        SplitCollarIdPool ids = new(
            SplitCollarOccupiedIds(Document).Concat(existing.AllIds).Append(update.InstanceId),
            update.IdGenerator);
        // With a known source structure, members are switched from it; otherwise every member is
        // newly allocated.
        SplitCollarMemberPlan plan = existing.Structure is { } source
            ? SplitCollarParameterResolver.SwitchMembers(
                source,
                target,
                existing.ActivePrint,
                existing.Versions,
                existing.Signatures,
                existing.Table,
                ids)
            : SplitCollarParameterResolver.NewMembers(target, ids);
        // The plan's table replaces the earlier one so generation sees the final member ids.
        parameters = SplitCollarMemberTables.Write(parameters, plan.Table);
        IReadOnlyDictionary<string, string> itemIds = roles.ToDictionary(
            role => role,
            SplitCollarTemplateDefinition.RoleName,
            StringComparer.Ordinal);
        // Migration needed but no mode given marks the candidate AwaitingMigration instead of
        // refusing it.
        bool identityMigration = previous != null
            && update.MigrationHow == null
            && SplitCollarNeedsMigration(
                SplitCollarGenerator.Identity(previous));
        SplitCollarInputs inputs = SplitCollarInputs.Of(parameters, update.Raw) with { Device = update.Device };
        // Result version is previous plus one, or 1 for a new instance; a migration mode is
        // dropped when there is no previous instance.
        SplitCollarGenerationRequest request = new(
            update.InstanceId,
            parameters,
            plan.ActivePrint,
            itemIds,
            origin,
            suite,
            (previous?.ResultVersion ?? 0) + 1)
        {
            Previous = previous,
            Dormant = existing.Table.DormantPrint,
            MigrationHow = previous == null ? null : update.MigrationHow,
        };
        (SplitCollarEvaluation evaluation, CadPartSetTemplateInstance materialized) =
            await Task.Run(() =>
            {
                // The evaluation result is passed to the generator through a copy of the request,
                // so generation always sees this run's evaluation.
                SplitCollarEvaluation result = SplitCollarEvaluator.Evaluate(inputs, token);
                return (result, SplitCollarGenerator.Generate(request with { Result = result }, token));
            }, token).ConfigureAwait(true);
        token.ThrowIfCancellationRequested();
        // Re-validare ticket PE FIR UI după await-ul de evaluare: dacă fingerprint-ul/identificatorul s-au
        // schimbat între preluare și continuare, refuz.
        EnsureSplitCollarTicket(ticket, update.InputRevision, update.EditSession);
        // The migration flag is true only when a mode is given for an existing instance.
        SplitCollarVersionPlan versionPlan = SplitCollarPlan(
            previous,
            materialized,
            existing,
            plan,
            update.MigrationHow != null && previous != null,
            update.VersionBase);
        CadPartSetTemplateInstance instance = materialized with { ResultVersion = versionPlan.InstanceTo };
        List<CadPartSetTemplateOutput> versionedOutputs = [];
        // Outputs with a blank role take the instance version; a role in the version plan takes
        // its To value; any other role keeps the previous ResultVersion, or 0. Example: previous
        // version 4, a role absent from the plan gets 4.
        versionedOutputs.AddRange(materialized.Outputs.Select(
            output => output with
            {
                Revision = string.IsNullOrWhiteSpace(output.Role)
                    ? instance.ResultVersion
                    : versionPlan.Members.TryGetValue(output.Role, out var member) ? member.To : previous?.ResultVersion ?? 0,
            }));
        instance = instance with
        {
            Outputs = versionedOutputs,
        };
        // A second unchanged check after generation compares fingerprint, suite and the outputs'
        // role, item id, name and mesh fingerprint, pairwise and in order.
        if (previous != null
            && !versionPlan.Changed
            && instance.InputFingerprint == previous.InputFingerprint
            && instance.SuiteName == previous.SuiteName
            && instance.Outputs.Select(output => (output.Role, output.ItemId, output.Name, output.MeshFingerprint))
                .SequenceEqual(previous.Outputs.Select(output => (output.Role, output.ItemId, output.Name, output.MeshFingerprint))))
        {
            return Unchanged(ticket, previous);
        }

        CadDocument document = await PrepareSplitCollarDocumentAsync(instance, ticket, update, token)
            .ConfigureAwait(true);
        // Candidate members are read from the generated instance, not from the plan.
        SplitCollarMemberSet candidateMembers = SplitCollarMemberSet.Of(instance);
        return new SplitCollarCandidate(ticket, instance, previous, document, versionPlan, candidateMembers, plan.Changes)
        {
            AwaitingMigration = identityMigration,
            Evaluation = evaluation,
            Reserved = plan.Reserved,
        };
    }

    /// <summary>
    /// Same steps as PrepareBushingDocumentAsync: the ticket and the member and identity checks,
    /// then the generated instance goes into a candidate copy of the document. The members checked
    /// are those of the instance already in the project; a new one has none yet.
    /// </summary>
    private async Task<CadDocument> PrepareSplitCollarDocumentAsync(CadPartSetTemplateInstance instance, SplitCollarTicket ticket, SplitCollarUpdate update, CancellationToken token)
    {
        EnsureWritable();
        EnsureSplitCollarTicket(ticket, update.InputRevision, update.EditSession);
        // The ticket is checked again here because this step is awaited separately from
        // generation.
        if (PartSets.FirstOrDefault(p => p.Instance.InstanceId == instance.InstanceId)?.Instance is { } formal && SplitCollarMemberProblem(Document, formal) is { } member) throw new PartSetBlockedException(SplitCollarMemberBlockCode, member);
        // Identity is checked on the generated instance whether or not it is new.
        if (SplitCollarIdentityProblem(Document, instance) is { } identity) throw new PartSetBlockedException(SplitCollarIdentityBlockCode, identity);
        // The auto-name setting from the update is passed through to the preview.
        return await PreviewPartSetAsync(instance, update.FollowAutoNames, token).ConfigureAwait(true);
    }
}
