/*
 * Builds previews and commits for bearing housing and bushing template instances within the design
 * session. A preview validates the update and finds any existing instance by id. It returns early
 * when nothing meaningful changed, checks locks and settles member ids, then runs evaluation and
 * generation off the calling thread. Back on the captured context it re-checks cancellation and
 * the ticket, computes a version plan, and returns a candidate carrying a candidate document. A
 * commit repeats the writability and ticket checks and rebuilds the document from the supplied
 * instance through the same prepare step.
 */
using Telrabex.SharpEngine.Common;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.Bushing;
using System.Buffers;
using System.Collections.ObjectModel;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession {
    /// <summary>
    /// Returns a candidate when the bearing housing would change. Otherwise it returns Unchanged
    /// for the existing instance; a new instance never takes that path.
    /// </summary>
    public async Task<BearingHousingCandidate?> PreviewBearingHousingAsync(BearingHousingUpdate update, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(update.Parameters);
        if (update.InstanceId == Guid.Empty) {
            throw new ArgumentException("轴承座实例编号不能为空。", nameof(update));
        }
        EnsureWritable();
        EnsureNoCommandCandidate(allowBushing: true);
        var instance = PartSets.FirstOrDefault(p => p.Instance.InstanceId == update.InstanceId)?.Instance;
        // A null instance means a new bearing housing is being created. An existing id belonging
        // to another template is rejected.
        if (instance is not null && instance.TemplateId != "engineering-parts.bearing-housing") {
            throw new InvalidOperationException("实例不是轴承座。");
        }
        // The ticket is taken before any await so it can be compared against the update's input
        // revision after the background work.
        var ticket = BearingHousingTicketFor(update.InstanceId, update.InputRevision);
        var parameters = update.Parameters;
        // The suite name comes from the update, then from the existing instance. A brand-new
        // instance with no suite name throws.
        var suite = update.SuiteName ?? instance?.SuiteName ?? throw new ArgumentException("新建轴承座需要套件名。", nameof(update));
        var origin = update.Origin ?? instance?.Origin ?? PlatformOrigin;
        // Counts as a no-op only for an existing instance whose suite, origin and parameter
        // semantics all match. Requesting a migration on an instance that needs one blocks the
        // no-op, but a MigrationHow on an instance that needs none does not.
        var noop = instance is not null && !(update.MigrationHow is not null && BearingHousingNeedsMigration(BearingHousingGenerator.Identity(instance))) && suite == instance.SuiteName
            && origin == instance.Origin && BearingHousingParameterResolver.SameSemantics(instance.Parameters, parameters, rawB: update.Raw);
        if (noop) {
            return Unchanged(ticket, instance!);
        }
        if (instance is not null) {
            // Locks are checked only for an existing instance, using the member roles derived from
            // the new parameters rather than the old ones.
            var block = GetBearingHousingLockBlock(update.InstanceId, BearingHousingParameterResolver.Members(parameters));
            if (block is not null) {
                throw LockBlocked(block);
            }
        }
        var roles = BearingHousingParameterResolver.Members(parameters);
        // Existing output ids keyed by role win, then the caller's preview ids, then an empty map.
        // ToDictionary throws if a role appears twice.
        var previousMembers = instance?.Outputs.ToDictionary(o => o.Role, o => o.ItemId, StringComparer.Ordinal)
            ?? update.PreviewMemberIds?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        var members = AssignBearingHousingMembers(previousMembers, roles);
        var structure = BearingHousingParameterResolver.Structure(parameters);
        // Each role gets the name RoleName returns for that role under the resolved structure.
        var materials = roles.ToDictionary(role => role, role => BearingHousingTemplateDefinition.RoleName(role, structure), StringComparer.Ordinal);
        // Flags an instance that needs migration when no migration method was given. The flag only
        // travels on the candidate and does not stop the preview.
        var awaitingMigration = instance is not null && update.MigrationHow is null && BearingHousingNeedsMigration(BearingHousingGenerator.Identity(instance));
        var inputs = new BearingHousingInputs(parameters, update.Raw) {
            FitProfile = update.FitProfile,
            FitService = update.FitService ?? BearingHousingFitServiceStatus.NotConnected
        };
        // Proposes the next result version, for example 3 becomes 4, or 1 for a new instance. The
        // plan later sets the final value. MigrationHow is dropped for a new instance.
        var request = new BearingHousingGenerationRequest(update.InstanceId, parameters, members.ItemIds, materials, origin, suite, (instance?.ResultVersion ?? 0) + 1) {
            Previous = instance,
            MigrationHow = instance is null ? null : update.MigrationHow
        };
        // Evaluation and generation both run on a pool thread, and the evaluation result is placed
        // into a copy of the request. ConfigureAwait(true) resumes on the captured context before
        // session state is read again.
        var generation = await Task.Run(() => BearingHousingGenerator.Generate(request with { Result = BearingHousingEvaluator.Evaluate(inputs, token) }, token), token).ConfigureAwait(true);
        token.ThrowIfCancellationRequested();
        // Checked again after the await, because session state may have moved on while generation
        // ran.
        EnsureBearingHousingTicket(ticket, update.InputRevision);
        // The migrating flag is true only when MigrationHow is set for an existing instance.
        var plan = BearingHousingPlan(instance, generation, update.MigrationHow is not null && instance is not null, update.VersionBase);
        // The version is replaced by the plan's target, and the outputs are copied into a fresh
        // read-only collection.
        var updated = generation with { ResultVersion = plan.InstanceTo, Outputs = new ReadOnlyCollection<CadPartSetTemplateOutput>(generation.Outputs.ToList()) };
        // A second unchanged test runs after generation. It compares fingerprint, suite and each
        // output's role, id, name and mesh fingerprint in order, so a reordered output list counts
        // as a change.
        if (instance is not null && !plan.Changed && updated.InputFingerprint == instance.InputFingerprint && updated.SuiteName == instance.SuiteName
            && updated.Outputs.Select(o => (o.Role, o.ItemId, o.Name, o.MeshFingerprint))
                .SequenceEqual(instance.Outputs.Select(o => (o.Role, o.ItemId, o.Name, o.MeshFingerprint)))) {
            return Unchanged(ticket, instance);
        }
        // A candidate document is built only once a real difference is confirmed.
        var document = await PrepareBearingHousingDocumentAsync(updated, ticket, update, token).ConfigureAwait(true);
        return new BearingHousingCandidate(ticket, updated, instance, document, plan, members) {
            AwaitingMigration = awaitingMigration
        };
    }

    /// <summary>
    /// Does not regenerate anything. It re-runs the session guards and ticket check, then builds
    /// the document from the instance it is given.
    /// </summary>
    public async Task<CadDocument> CommitBearingHousingAsync(CadPartSetTemplateInstance instance, BearingHousingTicket ticket, BearingHousingUpdate update, CancellationToken token) {
        EnsureWritable();
        EnsureNoCommandCandidate(allowBushing: true);
        EnsureBearingHousingTicket(ticket, update.InputRevision);
        return await PrepareBearingHousingDocumentAsync(instance, ticket, update, token);
    }

    /// <summary>
    /// The bushing counterpart of PreviewBearingHousingAsync, producing a single member instead of
    /// a role map.
    /// </summary>
    public async Task<BushingCandidate?> PreviewBushingAsync(BushingUpdate update, CancellationToken token) {
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(update.Parameters);
        if (update.InstanceId == Guid.Empty) {
            throw new ArgumentException("轴套实例编号不能为空。", nameof(update));
        }
        EnsureWritable();
        EnsureNoCommandCandidate(allowBushing: true);
        var instance = PartSets.FirstOrDefault(p => p.Instance.InstanceId == update.InstanceId)?.Instance;
        if (instance is not null && instance.TemplateId != "engineering-parts.bushing") {
            throw new InvalidOperationException("实例不是轴套。");
        }
        var ticket = BushingTicketFor(update.InstanceId, update.InputRevision);
        var parameters = update.Parameters;
        var suite = update.SuiteName ?? instance?.SuiteName ?? throw new ArgumentException("新建轴套需要套件名。", nameof(update));
        var origin = update.Origin ?? instance?.Origin ?? PlatformOrigin;
        var noop = instance is not null && !(update.MigrationHow is not null && BushingNeedsMigration(BushingGenerator.Identity(instance))) && suite == instance.SuiteName
            && origin == instance.Origin && BushingParameterResolver.SameSemantics(instance.Parameters, parameters, rawB: update.Raw);
        if (noop) {
            return Unchanged(ticket, instance!);
        }
        if (instance is not null) {
            // The bushing lock lookup uses only the instance id, with no member roles.
            var block = GetBushingLockBlock(update.InstanceId);
            if (block is not null) {
                throw LockBlocked(block);
            }
        }
        // Prefer the member already holding this role; else the preview id; else a fresh one.
        var existingId = instance?.Output("bushing")?.ItemId;
        var previewId = update.PreviewItemId;
        // Guid.Empty counts as absent. For example, an existing output with an empty id and a
        // preview id set yields the preview id.
        var memberId = existingId is { } existing && existing != Guid.Empty ? existing
            : previewId is { } preview && preview != Guid.Empty ? preview
            : Guid.NewGuid();
        // A blank or whitespace-only member name falls back to the suite name.
        var memberName = string.IsNullOrWhiteSpace(update.MemberName) ? suite : update.MemberName!;
        var awaitingMigration = instance is not null && update.MigrationHow is null && BushingNeedsMigration(BushingGenerator.Identity(instance));
        var inputs = new BushingInputs(parameters, update.Raw) {
            FitProfiles = update.FitProfiles,
            FitService = update.FitService ?? HoleShaftFitServiceStatus.NotConnected
        };
        var request = new BushingGenerationRequest(update.InstanceId, parameters, memberId, memberName, origin, suite, (instance?.ResultVersion ?? 0) + 1) {
            Previous = instance,
            MigrationHow = instance is null ? null : update.MigrationHow
        };
        // The evaluation is returned alongside the generation so the candidate can expose it as
        // Evaluation.
        var (evaluation, generation) = await Task.Run(() => {
            var eval = BushingEvaluator.Evaluate(inputs, token);
            return (eval, BushingGenerator.Generate(request with { Result = eval }, token));
        }, token).ConfigureAwait(true);
        token.ThrowIfCancellationRequested();
        EnsureBushingTicket(ticket, update.InputRevision);
        var plan = BushingPlan(instance, generation, update.MigrationHow is not null && instance is not null, update.VersionBase);
        // Sets the plan's version first, then swaps in a copied outputs collection in a second
        // step.
        var updated = generation with { ResultVersion = plan.InstanceTo };
        updated = updated with { Outputs = new ReadOnlyCollection<CadPartSetTemplateOutput>(generation.Outputs.ToList()) };
        // Uses the same ordered output comparison as the bearing housing preview; a match returns
        // Unchanged without building a document.
        if (instance is not null && !plan.Changed && updated.InputFingerprint == instance.InputFingerprint && updated.SuiteName == instance.SuiteName
            && updated.Outputs.Select(o => (o.Role, o.ItemId, o.Name, o.MeshFingerprint))
                .SequenceEqual(instance.Outputs.Select(o => (o.Role, o.ItemId, o.Name, o.MeshFingerprint)))) {
            return Unchanged(ticket, instance);
        }
        var document = await PrepareBushingDocumentAsync(updated, ticket, update, token).ConfigureAwait(true);
        return new BushingCandidate(ticket, updated, instance, document, plan, memberId) {
            AwaitingMigration = awaitingMigration,
            Evaluation = evaluation
        };
    }

    /// <summary>
    /// Rebuilds the document from the given instance after the same guards as the preview, with no
    /// regeneration.
    /// </summary>
    public async Task<CadDocument> CommitBushingAsync(CadPartSetTemplateInstance instance, BushingTicket ticket, BushingUpdate update, CancellationToken token) {
        EnsureWritable();
        EnsureNoCommandCandidate(allowBushing: true);
        EnsureBushingTicket(ticket, update.InputRevision);
        return await PrepareBushingDocumentAsync(instance, ticket, update, token);
    }

    /// <summary>
    /// Same steps as PrepareBushingDocumentAsync: the ticket and the member and identity checks,
    /// then the generated instance goes into a candidate copy of the document. The members checked
    /// are those of the instance already in the project; a new one has none yet.
    /// </summary>
    async Task<CadDocument> PrepareBearingHousingDocumentAsync(CadPartSetTemplateInstance instance, BearingHousingTicket ticket, BearingHousingUpdate update, CancellationToken token) {
        // Repeated here because commits reach this method directly without going through the
        // preview's checks.
        EnsureWritable();
        EnsureBearingHousingTicket(ticket, update.InputRevision);
        // Member problems are looked up against the current document, and only when an instance
        // with this id already exists in the part sets.
        if (PartSets.FirstOrDefault(p => p.Instance.InstanceId == instance.InstanceId)?.Instance is { } formal && BearingHousingMemberProblem(Document, formal) is { } member) throw new PartSetBlockedException(BearingHousingMemberBlockCode, member);
        // The identity check applies to the generated instance itself, whether it is new or
        // existing.
        if (BearingHousingIdentityProblem(instance) is { } identity) throw new PartSetBlockedException(BearingHousingIdentityBlockCode, identity);
        // FollowAutoNames from the update is passed through to the shared part-set preview that
        // produces the candidate document.
        return await PreviewPartSetAsync(instance, update.FollowAutoNames, token).ConfigureAwait(true);
    }
}
