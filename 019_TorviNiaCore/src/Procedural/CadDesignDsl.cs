/*
 * Converts a project snapshot to and from a canonical UTF-8 wrapper around a V6 project envelope,
 * then rebuilds an edited draft against a baseline snapshot. Write strips runtime caches before
 * wrapping, and ReadDraft rejects any wrapper whose ownership maps, capabilities or procedural
 * state disagree. BuildAsync and BuildAuthorizedAsync run these steps in order: read, bind the
 * item target, check identity and the actor, re-evaluate the procedural program, then pass the
 * commit and archive guards. Item and actor checks run twice, on the draft and on the evaluated
 * document. Rejections surface as InvalidDataException with a coded message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

/// <summary>
/// Canonical UTF-8 envelope for the procedural source. Human JSON files may be
/// formatted and non-canonical, but archive/hash consumers never ingest them.
/// </summary>
public static class CadDesignDsl
{
    /// <summary>
    /// Starts from the container options, so the source parses exactly as the container does, then
    /// rejects unknown properties and missing required constructor arguments. Either case throws
    /// JsonException, which ReadDraft rewraps.
    /// </summary>
    private static readonly JsonSerializerOptions StrictSourceOptions = new(CadProjectSerializer.CreateContainerOptions())
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    /// <summary>
    /// Defaults to the mobile projection of the envelope.
    /// </summary>
    public static byte[] Write(CadProjectSnapshot snapshot) => Write(snapshot, mobile: true);
    public static byte[] Write(CadProjectSnapshot snapshot, bool mobile)
    {
        var envelope = CadProjectV6Contract.FromDomain(snapshot, mobile);
        // Clears caches and the result fingerprint so the output carries only source. ReadDraft
        // later requires exactly these empty values, so files written here pass that check.
        envelope = envelope with
        {
            Procedural = envelope.Procedural is null ? null
                : envelope.Procedural with { Caches = Array.Empty<CadFeatureCache>(), ResultFingerprint = "", CacheFingerprintVersion = 2 }
        };
        var source = JsonSerializer.SerializeToElement(envelope, CadProjectSerializer.CreateContainerOptions());
        // The wrapper's format string and version 1 must match the constants ReadDraft tests.
        return CadCanonicalJson.Write(new CadDesignDslDocument("cad-design-dsl", 1, source));
    }

    /// <summary>
    /// Parses and validates only; it does no evaluation. Every rejection throws
    /// InvalidDataException whose message starts with SCHEMA_INVALID.
    /// </summary>
    internal static CadProjectSnapshot ReadDraft(ReadOnlySpan<byte> utf8)
    {
        var wrapper = CadCanonicalJson.Read<CadDesignDslDocument>(utf8);
        if (wrapper.Format != "cad-design-dsl" || wrapper.Version != 1 || wrapper.Source.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("SCHEMA_INVALID: DSL");
        CadProjectV6Envelope envelope;
        try
        {
            // A JSON null source deserializes to null and is rejected the same way as malformed
            // JSON.
            envelope = JsonSerializer.Deserialize<CadProjectV6Envelope>(wrapper.Source, StrictSourceOptions)
                ?? throw new InvalidDataException("SCHEMA_INVALID: source");
        }
        catch (JsonException exception) { throw new InvalidDataException("SCHEMA_INVALID: source", exception); }
        string? designEngine;
        // The single preservation capability must name the design schema version, defaulting to 1
        // without design data. For example, SchemaVersion 2 requires exactly "design.archive.v2".
        if (envelope.Format != "selritia" || envelope.Version != 6 || envelope.Revision < 0
            || envelope.PreservationCapabilities?.Length is not 1 || (designEngine = envelope.PreservationCapabilities[0]) != "design.archive.v" + (envelope.DesignData?.SchemaVersion ?? 1))
            throw new InvalidDataException("SCHEMA_INVALID: source version");

        // Reuses the V4 conversion for the shared fields. Items, owners, assembly and procedural
        // state are layered on below.
        var snapshot = CadProjectV4Contract.ToDomain(new CadProjectV4Envelope(4, envelope.ProjectId, envelope.Document, envelope.AuthoringContext));
        // Items and ObjectOwners must be both present or both absent. Without items, no item-only
        // field may be set. Owner counts must equal the object counts of the document and, when
        // procedural, of the base document.
        if (envelope.Items is null != envelope.ObjectOwners is null
            || (envelope.Items is null && (envelope.ActiveItemId is not null || envelope.BaseObjectOwners is not null || envelope.Assembly is not null))
            || (envelope.Items is not null && envelope.ObjectOwners!.Count != snapshot.Document.Objects.Count)
            || (envelope.Items is not null && envelope.Procedural is not null && envelope.BaseObjectOwners?.Count != envelope.Procedural.BaseDocument.Objects.Count))
            throw new InvalidDataException("SCHEMA_INVALID: item ownership");
        // Each object takes its owning item from the map. An object id absent from the map throws
        // even though the counts matched.
        var objects = envelope.ObjectOwners is null ? snapshot.Document.Objects
            : snapshot.Document.Objects.Select(item => item with
            {
                ItemId = envelope.ObjectOwners.TryGetValue(item.Id, out var owner) ? owner
                    : throw new InvalidDataException("SCHEMA_INVALID: missing object owner")
            }).ToArray();
        var procedural = envelope.Procedural;
        if (procedural is not null && envelope.Items is not null)
        {
            // Items with procedural state require base owners, so base-document objects get owners
            // as well.
            if (envelope.BaseObjectOwners is null) throw new InvalidDataException("SCHEMA_INVALID: missing base owners");
            // The base document receives the same items and active item as the main document, so
            // evaluation starts from a consistent item set.
            procedural = procedural with
            {
                BaseDocument = procedural.BaseDocument with
                {
                    Items = envelope.Items,
                    ActiveItemId = envelope.ActiveItemId,
                    Objects = procedural.BaseDocument.Objects.Select(item => item with
                    {
                        ItemId = envelope.BaseObjectOwners.TryGetValue(item.Id, out var owner) ? owner
                            : throw new InvalidDataException("SCHEMA_INVALID: missing base owner")
                    }).ToArray()
                }
            };
        }
        snapshot = snapshot with
        {
            Document = snapshot.Document with
            {
                Objects = objects,
                Items = envelope.Items,
                ActiveItemId = envelope.ActiveItemId,
                Assembly = envelope.Assembly,
                Procedural = procedural,
                DesignData = envelope.DesignData
            }
        };
        // Validates item consistency after owners are applied, before the capability checks.
        CadDesignItemService.Validate(snapshot.Document);
        // Each flag must be declared exactly when its feature is present. An undeclared feature
        // fails, and so does a declared but unused one.
        if (envelope.RequiredCapabilities is null
            || envelope.RequiredCapabilities.Contains("desktop.items.v1", StringComparer.Ordinal) != (envelope.Items is not null)
            || envelope.RequiredCapabilities.Contains("desktop.assembly.v1", StringComparer.Ordinal) != (envelope.Assembly is not null))
            throw new InvalidDataException("SCHEMA_INVALID: required capabilities");
        if (procedural is not null)
        {
            var state = procedural; // non-null in this branch
            // The pattern also fails on null caches. A base document with its own procedural
            // state, or one belonging to another project, is rejected.
            if (state.Caches is not { Count: 0 } || state.ResultFingerprint != "" || state.ReadOnlyReason is not null
                || state.BaseDocument.ProjectId != envelope.ProjectId || state.BaseDocument.Procedural is not null)
                throw new InvalidDataException("SCHEMA_INVALID: DSL must contain source without runtime caches");
            CadDocumentValidator.Validate(state.BaseDocument);
            // Ordering and parameter resolution run here so that cycles or unresolved parameters
            // throw at read time; their results are discarded.
            CadProceduralGraph.Order(state.Program);
            CadProceduralGraph.ResolveParameters(state.Program);
        }
        // Revision and business metadata come from the envelope, since the V4 conversion did not
        // carry them.
        return snapshot with
        {
            BusinessMetadata = envelope.Metadata,
            Document = snapshot.Document with { Revision = envelope.Revision, DesignData = envelope.DesignData, Procedural = procedural }
        };
    }

    /// <summary>
    /// The actor string selects extra checks. "ai" requires baseline items to be unchanged, "human"
    /// runs the human authorization rules, and any other value runs neither.
    /// </summary>
    public static async Task<CadProjectSnapshot> BuildAsync(
        ReadOnlyMemory<byte> utf8,
        CadProjectSnapshot baseline,
        CadDesignExecutors? executors = null,
        string actor = "human",
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var draftWithDefaultTarget = ReadDraft(utf8.Span);
        // Drafts that omit items are bound to the baseline's single item before any comparison.
        var draft = BindUniqueDraftTarget(baseline.Document, draftWithDefaultTarget);
        // The draft must carry the baseline's revision, so a draft built on an older revision is
        // refused.
        if (draft.Document.ProjectId != baseline.Document.ProjectId || draft.Document.Revision != baseline.Document.Revision)
            throw new InvalidDataException("BASELINE_MISMATCH");
        EnsureMultiItemProjection(baseline.Document, draft.Document);
        if (actor == "ai")
            EnsureExistingItemsUnchanged(baseline.Document, draft.Document);
        if (actor == "human")
            ValidateHumanDraft(baseline, draft);
        var document = draft.Document;
        if (document.Procedural is { } state)
        {
            // User direct edits are opaque geometry and are never an actor write boundary.
            var sourceState = baseline.Document.Procedural is { } oldState
                ? oldState with { DirectEdits = state.DirectEdits, Presentation = state.Presentation }
                : state with { Caches = Array.Empty<CadFeatureCache>() };
            // Evaluation starts from the baseline's procedural state, so cached results can be
            // reused. Only direct edits and presentation come from the draft.
            var evaluation = await CadProceduralEvaluator.EvaluateAsync(
                state.BaseDocument,
                state.Program,
                sourceState,
                executors?.Boolean,
                executors?.Profile,
                state.EnvironmentFingerprint,
                executors?.Advanced,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Derived geometry in the draft must equal either the baseline or the rebuilt result.
            // This runs before the draft document is replaced.
            RequireDerivedProjection(baseline.Document, document, evaluation.Document);
            // The evaluated document replaces the draft, keeping the draft's design data and
            // assembly, which evaluation does not produce.
            document = evaluation.Document with { DesignData = document.DesignData, Assembly = document.Assembly };
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Repeats the identity and actor checks on the evaluated document, because evaluation may
        // add or reassign objects.
        EnsureMultiItemProjection(baseline.Document, document);
        if (actor == "ai") EnsureExistingItemsUnchanged(baseline.Document, document);
        if (actor == "human") ValidateHumanDraft(baseline, draft with { Document = document });
        // The commit guard may return a changed document, and later steps use that result.
        document = CadDesignCommitGuard.Validate(baseline.Document, document, CadCommitBaseline.Capture(baseline.Document), actor);
        CadDesignArchiveContract.Validate(document);
        // The revision is reset to the baseline's, because the draft was required to match it.
        return draft with { Document = document with { Revision = baseline.Document.Revision } };
    }

    /// <summary>
    /// Applies only when the baseline has items and the draft names none. A single unlocked item
    /// with no template nodes becomes the implicit target.
    /// </summary>
    private static CadProjectSnapshot BindUniqueDraftTarget(CadDocument baseline, CadProjectSnapshot draft)
    {
        if (baseline.Items is null || draft.Document.Items is not null) return draft;
        // Several items, a locked item or template nodes make the target ambiguous, so the draft
        // must name items itself.
        if (baseline.Items is not [{ IsLocked: false }]
            || baseline.Procedural?.Program.Nodes.Any(x => x.IsTemplateNode) == true)
            throw new InvalidDataException("CONSTRAINT_VIOLATION: explicit item target required");
        var document = draft.Document with { Assembly = baseline.Assembly };
        document = CadDesignItemService.BindNewObjects(baseline, document);
        return draft with { Document = document };
    }

    /// <summary>
    /// Candidate items must include every baseline item id, and the assembly hash must stay equal.
    /// Objects that already existed keep their owning item, while new objects may take any owner.
    /// </summary>
    private static void EnsureMultiItemProjection(CadDocument baseline, CadDocument candidate)
    {
        if (baseline.Items is null) return;
        if (candidate.Items is null || baseline.Items.Any(old =>
                candidate.Items.All(item => item.Id != old.Id))
            || CadCanonicalJson.Hash("dsl-assembly", baseline.Assembly) != CadCanonicalJson.Hash("dsl-assembly", candidate.Assembly))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: item or assembly identity");
        // Uses ToDictionary, which throws ArgumentException on duplicate object ids in the
        // baseline.
        var previousOwners = baseline.Objects.ToDictionary(item => item.Id, item => item.ItemId);
        if (candidate.Objects.Any(item => previousOwners.TryGetValue(item.Id, out var previous)
                && previous != item.ItemId))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: object item ownership");
        CadDesignItemService.Validate(candidate);
    }

    /// <summary>
    /// Compares each baseline item with the candidate item of the same id using the type's !=
    /// operator. A missing item yields null and fails. Duplicate ids make SingleOrDefault throw
    /// InvalidOperationException.
    /// </summary>
    private static void EnsureExistingItemsUnchanged(CadDocument baseline, CadDocument candidate)
    {
        if (baseline.Items is null) return;
        foreach (var original in baseline.Items)
            if (candidate.Items?.SingleOrDefault(item => item.Id == original.Id) != original)
                throw new InvalidDataException("CONSTRAINT_VIOLATION: AI item properties");
    }

    /// <summary>
    /// Compares canonical hashes rather than object references. For example, supplied objects equal
    /// to the baseline pass, and so do objects equal to the rebuilt result; a partial edit matching
    /// neither throws.
    /// </summary>
    internal static void RequireUnchangedOrRebuilt<T>(T before, T supplied, T actual)
    {
        var suppliedHash = CadCanonicalJson.Hash("dsl-derived", supplied);
        if (suppliedHash != CadCanonicalJson.Hash("dsl-derived", before)
            && suppliedHash != CadCanonicalJson.Hash("dsl-derived", actual))
            throw new InvalidDataException("DERIVED_FIELD_READ_ONLY");
    }

    private static void RequireDerivedProjection(CadDocument baseline, CadDocument draft, CadDocument rebuilt)
    {
        RequireUnchangedOrRebuilt(baseline.Objects, draft.Objects, rebuilt.Objects);
        RequireUnchangedOrRebuilt(baseline.Groups, draft.Groups, rebuilt.Groups);
        // A null draft state compares null != 0 as true, so the check runs. It is skipped only
        // when the baseline has no procedural state and the draft has zero output bindings.
        if (baseline.Procedural is not null || draft.Procedural?.OutputBindings.Count != 0)
            RequireUnchangedOrRebuilt(baseline.Procedural?.OutputBindings, draft.Procedural?.OutputBindings, rebuilt.Procedural?.OutputBindings);
    }

    /// <summary>
    /// Validates against the baseline document. EnsureEditable runs on the baseline's procedural
    /// state, if any.
    /// </summary>
    private static void ValidateHumanDraft(CadProjectSnapshot baseline, CadProjectSnapshot draft)
    {
        var document = baseline.Document;
        if (document.Procedural is { } state) CadProceduralEvaluator.EnsureEditable(state, document);
        const string actor = "human";
        // The human may touch unlocked objects and every program node, plus design metadata, using
        // only the replace_design operation.
        var unlocked = document.Objects.Where(x => !x.IsLocked).Select(x => x.Id).ToArray();
        var authorization = new CadEditAuthorization(
            actor,
            unlocked,
            document.Procedural?.Program.Nodes.Select(x => x.Id).ToArray() ?? Array.Empty<string>(),
            Array.Empty<Guid>(),
            Array.Empty<string>(),
            new[] { "replace_design" },
            IncludesDesignMetadata: true);
        // Design data is copied from the baseline so that the guard ignores it.
        // ValidateHumanProjection checks design data on its own.
        CadEditAuthorizationGuard.Validate(document, draft.Document with { DesignData = document.DesignData }, authorization);
        CadDesignRecordService.ValidateHumanProjection(document.DesignData, draft.Document.DesignData);
        // Business metadata may not change through a human DSL build. Equality is decided by
        // canonical hash.
        if (CadCanonicalJson.Hash("dsl-metadata", baseline.BusinessMetadata)
            != CadCanonicalJson.Hash("dsl-metadata", draft.BusinessMetadata))
            throw new InvalidDataException("CONSTRAINT_VIOLATION: project metadata");
    }

    /// <summary>
    /// Applies the caller's authorization and capability manifest, then runs BuildAsync as actor
    /// "ai", which parses the bytes a second time.
    /// </summary>
    public static async Task<CadProjectSnapshot> BuildAuthorizedAsync(
        ReadOnlyMemory<byte> utf8,
        CadProjectSnapshot baseline,
        CadEditAuthorization authorization,
        CadCapabilityManifest capabilities,
        CadDesignExecutors? executors = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!authorization.AllowedOperations.Contains("replace_design", StringComparer.Ordinal))
            throw new InvalidDataException("CONSTRAINT_VIOLATION");
        // An early parse lets the authorization and capability checks fail before any evaluation
        // runs.
        var draft = BindUniqueDraftTarget(baseline.Document, ReadDraft(utf8.Span));
        // Authoring context and project id must match here; the revision check happens inside
        // BuildAsync.
        if (CadCanonicalJson.Hash("authoring-context", draft.AuthoringContext) !=
            CadCanonicalJson.Hash("authoring-context", baseline.AuthoringContext) ||
            draft.Document.ProjectId != baseline.Document.ProjectId)
            throw new InvalidDataException("BASELINE_MISMATCH");
        CadEditAuthorizationGuard.Validate(baseline.Document, draft.Document, authorization);
        if (draft.Document.Procedural is { } state)
            CadDesignCapabilities.RequireRebuild(state.Program, capabilities);
        var built = await BuildAsync(utf8, baseline, executors, "ai", cancellationToken).ConfigureAwait(false);
        // Runs again on the built document, because evaluation can change objects beyond those in
        // the draft.
        CadEditAuthorizationGuard.Validate(baseline.Document, built.Document, authorization);
        return built;
    }
}
