/*
 * Turns an evaluated bookmark model into a one-member CAD part-set instance, and re-examines saved
 * instances against the current rules. Generate evaluates the request, or reuses a supplied
 * evaluation, then builds the body mesh and gates its topology. It shifts the mesh into its
 * template frame, works out the member revision and the named measures, optionally appends a
 * migration entry, and assembles and validates the instance. The pose helpers derive placement
 * offsets and footprints from bounding boxes of the body mesh. Identity memoizes its answers in a
 * process-wide concurrent cache, while Recheck does not. Failures surface as
 * BookmarkGenerationException, carrying the first error issue's field, code and message, or fixed
 * fallbacks.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

public static class BookmarkGenerator
{
    /// <summary>
    /// Native code used when no error issue supplies one, and for every topology-gate failure
    /// raised here.
    /// </summary>
    public const string MeshCode = "N-BMK-MESH-INVALID";
    /// <summary>
    /// Field key reported when no error issue names a field, and for gate and empty-item-id
    /// failures.
    /// </summary>
    public const string FallbackFieldKey = "b.L";

    /// <summary>
    /// Shared by all threads and keyed by IdentityKey. It is not trimmed entry by entry: Identity
    /// empties it once it holds more than 512 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BookmarkIdentityState> IdentityCache = new(StringComparer.Ordinal);

    public static IReadOnlyList<double> DefaultDevice => BookmarkTemplateDefinition.NominalDeviceSize;

    public static BookmarkInputs Inputs(
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        IReadOnlyDictionary<string, TemplateTextOutline> outlines)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        return BookmarkInputs.FromOutlines(parameters, raw: null!, outlines: outlines);
    }

    /// <summary>
    /// Returns a new vertex array and a cloned index array, so callers can rearrange the result's
    /// arrays without touching the model's mesh. Cancellation is checked only after the validity
    /// test, so an invalid body throws the generation error even when cancelled.
    /// </summary>
    public static CadMeshData BuildMember(BookmarkModel model, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = model.Body;
        if (result == null || !result.Valid)
            throw new BookmarkGenerationException(FallbackField(model), FallbackCode(model), FallbackMessage(model));
        token.ThrowIfCancellationRequested();
        var source = result.Mesh;
        return new CadMeshData(source.Vertices.ToArray(), (int[])source.TriangleIndices.Clone());
    }

    public static string Fingerprint(BookmarkModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Signature;
    }

    /// <summary>The solid frame: centred in X/Y and resting on Z = 0.</summary>
    public static CadRigidPose TemplateFrame(BookmarkModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = model.Body;
        if (result == null || !result.Valid)
            return CadRigidPose.Identity;
        var box = result.Box;
        // Moves the bounding-box centre to the X/Y origin and the lowest point to Z = 0. For
        // example, a box X 10..30, Y -4..4, Z 2..5 gives the origin (-20, 0, -2).
        return CadRigidPose.Identity with
        {
            Origin = new(-(box.X0 + box.X1) / 2d, -(box.Y0 + box.Y1) / 2d, -box.Z0),
        };
    }

    /// <summary>The mounted-body / print pose applied to the solid frame.</summary>
    public static CadRigidPose PrintFrame(string pose, double rotationDegrees)
    {
        ArgumentNullException.ThrowIfNull(pose);
        // A NaN or infinite rotation is treated as 0 degrees instead of being passed on.
        return BookmarkTemplateDefinition.PoseFrame(
            pose,
            double.IsFinite(rotationDegrees) ? rotationDegrees : 0d);
    }

    public static CadRigidPose PrintFrame(BookmarkModel model, string? pose = null, double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Only a null argument falls back to the model's saved output pose or rotation; explicit
        // values always win.
        return PrintFrame(pose ?? model.Spec.Output.Pose, rotationDegrees ?? model.Spec.Output.Rotation);
    }

    /// <summary>Centring offsets and bounding extent of the built mesh at the print pose;
    /// null when there is no valid solid.</summary>
    public static BookmarkPrintSlot? PrintLayout(
        BookmarkModel model,
        string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = model.Body;
        if (result == null || !result.Valid)
            return null;
        // Builds the bounding box of every body vertex after mapping it through the print frame's
        // Direction. The offsets centre X/Y and lift the lowest point to zero. For example, mapped
        // X values from -5 to 15 give an X offset of -5 and an X size of 20.
        var print = PrintFrame(model, pose, rotationDegrees);
        const double inf = double.PositiveInfinity;
        double minimumX = inf, maximumX = double.NegativeInfinity;
        double minimumY = inf, maximumY = double.NegativeInfinity;
        double minimumZ = inf, maximumZ = double.NegativeInfinity;
        foreach (var vertex in result.Mesh.Vertices)
        {
            var point = print.Direction(vertex.Position);
            minimumX = Math.Min(minimumX, point.X);
            maximumX = Math.Max(maximumX, point.X);
            minimumY = Math.Min(minimumY, point.Y);
            maximumY = Math.Max(maximumY, point.Y);
            minimumZ = Math.Min(minimumZ, point.Z);
            maximumZ = Math.Max(maximumZ, point.Z);
        }
        return new BookmarkPrintSlot(
            "body", print, -(minimumX + maximumX) / 2d, -(minimumY + maximumY) / 2d, -minimumZ,
            [maximumX - minimumX, maximumY - minimumY, maximumZ - minimumZ]);
    }

    /// <summary>Mounted footprint mm X/Y/Z; all zeroes if there is no printable solid.</summary>
    public static IReadOnlyList<double> OutputEnvelope(
        BookmarkModel model,
        string? pose = null,
        double? rotationDegrees = null) =>
        PrintLayout(model, pose, rotationDegrees)?.Size
            ?? new[] { 0d, 0d, 0d };

    /// <summary>True when every component of <paramref name="size"/> fits within the device, with a small tolerance.</summary>
    public static bool Fits(IReadOnlyList<double> size, IReadOnlyList<double>? device = null)
    {
        ArgumentNullException.ThrowIfNull(size);
        var target = device ?? DefaultDevice;
        // Both lists must have exactly three entries. The 1e-9 slack lets rounding noise pass, so
        // a size of 200.0000000001 fits a device of 200.
        return size.Count == 3 && target.Count == 3
            && size[0] <= target[0] + 1e-9 && size[1] <= target[1] + 1e-9 && size[2] <= target[2] + 1e-9;
    }

    public static bool FitsDevice(
        BookmarkModel model,
        IReadOnlyList<double>? device = null,
        string? pose = null,
        double? rotationDegrees = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Drawable is required because an invalid model's all-zero envelope would otherwise pass
        // Fits.
        return model.Drawable && Fits(OutputEnvelope(model, pose, rotationDegrees), device);
    }

    /// <summary>The shared CAD topology gate for a solid member: closed manifold AND a single
    /// connected component.</summary>
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // No names are passed to the check. A mesh that is valid but split into several pieces
        // still fails here.
        var result = HandStampSolid.Check(mesh, Array.Empty<string>(), token);
        return result.Valid && result.Components == 1;
    }

    /// <summary>The member translated by the origin of its template frame, then re-gated.
    /// Normals are copied unchanged (rigid translation).</summary>
    public static CadMeshData PlacedMember(BookmarkModel model, CancellationToken token = default)
    {
        // BuildMember throws on an invalid body, so the TemplateFrame below never falls back to
        // identity here. The index array is reused as is, because BuildMember already returned a
        // fresh copy.
        var source = BuildMember(model, token);
        var place = TemplateFrame(model).Origin;
        var translated = new CadMeshData(
            source.Vertices.Select(v => new CadMeshVertex(
                new CadVector3(v.Position.X + place.X, v.Position.Y + place.Y, v.Position.Z + place.Z),
                v.Normal)).ToArray(),
            source.TriangleIndices);
        // Re-gated after moving, so a translated mesh that no longer passes the check is rejected
        // instead of returned.
        if (!MeshPassesGate(translated, token))
            throw new BookmarkGenerationException(FallbackField(model), MeshCode, Fail());
        return translated;
    }

    public static string Fail() =>
        BookmarkParameterResolver.Phrase("meshInvalid", BookmarkTemplateDefinition.RoleName("body"),
            BookmarkParameterResolver.Phrase("block.mesh"));

    public static string LocalFingerprint(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        return PlanterGeometry.LocalFingerprint(mesh);
    }

    public static string FallbackField(BookmarkModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Takes the first error issue in AllIssues order. FallbackCode and FallbackMessage pick
        // the same issue, so the three parts of an exception stay consistent.
        return model.AllIssues.FirstOrDefault(item => item.IsError)?.Field ?? FallbackFieldKey;
    }

    private static string FallbackCode(BookmarkModel model) =>
        model.AllIssues.FirstOrDefault(item => item.IsError)?.NativeCode ?? MeshCode;

    private static string FallbackMessage(BookmarkModel model) =>
        model.AllIssues.FirstOrDefault(item => item.IsError)?.Message ?? Fail();

    /// <summary>The evaluation input snapshot of <paramref name="request"/>.</summary>
    public static BookmarkInputs Inputs(BookmarkGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return BookmarkInputs.FromOutlines(request.Parameters, raw: null!, outlines: request.TextOutlines);
    }

    public static CadPartSetTemplateInstance Generate(
        BookmarkGenerationRequest request,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var parameters = request.Parameters;

        // Reuse the supplied evaluation, otherwise evaluate through the cache.
        var evaluation = request.Result ?? BookmarkEvaluator.EvaluateCached(Inputs(request), request.Device, token);
        BookmarkModel model;
        // Because of short-circuiting, the model is assigned only when the evaluation is valid. A
        // null model or one that is not drawable then makes the comparison fail and throws.
        if (!evaluation.IsValid || (model = evaluation.Model!)?.Drawable != true)
        {
            var error = evaluation.Issues.FirstOrDefault(item => item.IsError);
            throw new BookmarkGenerationException(error?.Field ?? FallbackFieldKey, error?.NativeCode ?? MeshCode, error?.Message ?? Fail());
        }

        token.ThrowIfCancellationRequested();
        // Checked after evaluation, so evaluation errors take precedence over a missing item id.
        if (request.ItemId == Guid.Empty)
            throw new BookmarkGenerationException(FallbackFieldKey, MeshCode, Fail());

        var geometryVersion = BookmarkGeometryRules.Current;
        var envelope = evaluation.EnvelopeSize;

        var frame = TemplateFrame(model);
        // The untranslated mesh is gated and fingerprinted. bodyLocal therefore ignores placement,
        // while placedFingerprint below hashes the translated mesh.
        var bodyMesh = BuildMember(model, token);
        if (!MeshPassesGate(bodyMesh, token))
            throw new BookmarkGenerationException(FallbackFieldKey, MeshCode, Fail());
        var bodyLocal = LocalFingerprint(bodyMesh);
        var placedMesh = PlacedMember(model, token);
        var output = PrintFrame(model);
        var printFootprint = BookmarkOutput.Envelope(evaluation);
        var dims = evaluation.Dims;
        // The evaluation envelope is stored under the env, envelope and body keys alike. The print
        // footprint comes from BookmarkOutput, not from PrintLayout.
        var measures = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["geometry.version"] = geometryVersion,
            ["env.x"] = envelope[0],
            ["env.y"] = envelope[1],
            ["env.z"] = envelope[2],
            ["envelope.x"] = envelope[0],
            ["envelope.y"] = envelope[1],
            ["place.x"] = frame.Origin.X,
            ["place.y"] = frame.Origin.Y,
            ["place.z"] = frame.Origin.Z,
            ["body.x"] = envelope[0],
            ["body.y"] = envelope[1],
            ["body.z"] = envelope[2],
            ["body.print.x"] = printFootprint[0],
            ["body.print.y"] = printFootprint[1],
            ["body.print.z"] = printFootprint[2],
            ["body.volume"] = evaluation.Volume,
        };
        void Put(string key, double? value)
        {
            // Null or non-finite dimensions leave their key out entirely instead of storing NaN or
            // infinity.
            if (value is { } finite && double.IsFinite(finite))
                measures[key] = finite;
        }
        Put("chain.yj", dims?.Yj);
        Put("chain.y0", dims?.Y0);
        Put("slot.a", dims?.A);
        Put("slot.yu", dims?.Yu);
        Put("slot.yl", dims?.Yl);
        Put("slot.tip", dims?.Tip);
        Put("slot.free", dims?.Free);
        Put("neck", dims?.Neck);
        Put("resid", dims?.Residual);
        Put("text.h", dims?.ActualHeight);

        // A migration entry is written only when both a migration method and a previous instance
        // are supplied.
        var migrationTransition = request.MigrationHow != null && request.Previous != null;
        var placedFingerprint = CadTemplateInstance.Hash(placedMesh);
        var priorOutput = request.Previous?.Output("body");
        // Starts at revision 1 when there is no previous body output. Otherwise change is judged
        // by local geometry fingerprints when the prior output has one, else by comparing the
        // placed mesh hash, and VersionPlan chooses the body's new revision.
        var version = 1;
        if (priorOutput != null)
        {
            var codeChanged = priorOutput.GeometryFingerprint is { } priorLocal
                ? priorLocal != bodyLocal
                : priorOutput.MeshFingerprint != placedFingerprint;
            version = BookmarkParameterResolver.VersionPlan(request.Previous!.ResultVersion, false,
                    migrationTransition,
                    new Dictionary<string, (int? PriorVersion, bool CodeChanged, bool Present)>(StringComparer.Ordinal)
                    {
                        ["body"] = (priorOutput.Revision ?? 1, codeChanged, true),
                    })
                .Members["body"].To;
        }

        // A blank or whitespace-only name falls back to the role's display name.
        var displayName = request.Name is { Length: > 0 } given && !string.IsNullOrWhiteSpace(given) ? given : BookmarkTemplateDefinition.RoleName("body");
        var body = new CadPartSetTemplateOutput("body", request.ItemId, displayName, placedMesh, output, placedFingerprint)
        {
            PrintPose = BookmarkOutput.PoseKey(evaluation.Spec.Output.Pose),
            // On-print orientation is not a geometry change.
            GeometryFingerprint = bodyLocal,
            Revision = version,
        };

        // A migration transition is appended to the parameter log.
        var parameterValues = parameters.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        if (migrationTransition)
        {
            var previous = request.Previous!;
            var previousMembers = new Dictionary<string, (string PriorLocal, string CurrentLocal, bool Changed, int PriorVersion, int Version)>(StringComparer.Ordinal);
            // The body entry exists only when there was a prior output. A missing prior
            // fingerprint is recorded as an empty string, and the third element is true when the
            // fingerprints are equal.
            if (priorOutput != null)
                previousMembers["body"] = (
                    priorOutput.GeometryFingerprint ?? "",
                    bodyLocal,
                    priorOutput.GeometryFingerprint == bodyLocal,
                    priorOutput.Revision ?? 1,
                    version);
            // Falls back to the current UTC time at second precision, formatted with the invariant
            // culture.
            var at = request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            var migration = new BookmarkMigration(
                at,
                request.MigrationHow,
                previous.GeneratorVersion > 0 ? previous.GeneratorVersion : null,
                geometryVersion,
                previous.ResultVersion,
                request.ResultVersion,
                previousMembers);
            parameterValues["id.log"] = new TemplateTextValue(BookmarkParameterResolver.AppendMigration(parameterValues, migration));
        }

        // Drops two note codes and messages longer than 400 characters, removes duplicate
        // messages, then keeps at most the first 8 in evaluation order.
        var notes = evaluation.Notes
            .Where(item => item.Code is not ("def90" or "realUnverified"))
            .Select(item => item.Message)
            .Where(item => item.Length <= 400)
            .Distinct()
            .Take(8)
            .ToList();
        // A null outline set becomes an empty dictionary. The copy is what both the instance and
        // its input fingerprint see.
        var outlines = request.TextOutlines == null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : request.TextOutlines.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var regions = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var qrCodes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // The only member fed into the input fingerprint is the body's role and item id.
        IEnumerable<(string Role, Guid ItemId)> members = [(body.Role, body.ItemId)];
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "decor.bookmark",
            1,
            geometryVersion,
            1,
            parameterValues,
            outlines,
            regions,
            qrCodes,
            [body],
            request.Origin,
            measures,
            notes,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "decor.bookmark",
                parameterValues,
                outlines,
                regions,
                qrCodes,
                members,
                request.Origin,
                1)) { ResultVersion = request.ResultVersion };
        // Empty pattern or image collections are stored as null rather than as empty lists.
        instance = instance with
        {
            PatternSources = request.PatternSources is { Count: > 0 } patterns ? patterns : null,
            ImageSources = request.ImageSources is { Count: > 0 } images ? images : null
        };
        instance.Validate();
        return instance;
    }

    /// <summary>The stale-geometry identity of a saved instance, memoized per input key.</summary>
    public static BookmarkIdentityState Identity(
        CadPartSetTemplateInstance instance,
        IReadOnlyCollection<string>? savedPresent = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // ToDictionary throws if two outputs share a role. By default, present lists the roles
        // that have a non-null geometry fingerprint.
        var saved = instance.Outputs.ToDictionary(item => item.Role, item => item.GeometryFingerprint, StringComparer.Ordinal);
        var present = savedPresent ?? saved.Where(pair => pair.Value != null).Select(pair => pair.Key).ToList();
        var inputs = BookmarkInputs.FromOutlines(instance.Parameters, raw: null!, outlines: instance.TextOutlines);
        var key = IdentityKey(instance, inputs, saved, present);
        // Under a test override the evaluation may answer differently within one
        // process, so never serve a memoized identity there.
        var overridden = BookmarkTestFixtures.HasOverride;
        if (!overridden && IdentityCache.TryGetValue(key, out var cached))
            return cached;
        var result = SavedEvaluation(inputs);
        var valid = result is { IsValid: true };
        // The callback rebuilds the body's local fingerprint under a given rule. It reuses the
        // saved evaluation when the rule matches and returns null for an unknown rule, a failed
        // saved evaluation, a non-drawable model or a generation error.
        var identity = BookmarkParameterResolver.IdentityDecide(instance.GeneratorVersion, valid, saved, present, rule =>
        {
            if (result == null || !BookmarkGeometryRules.IsKnown(rule))
                return null;
            var evaluation = rule == result.Rule
                ? result
                : BookmarkEvaluator.EvaluateCached(inputs with { Rule = rule });
            if (evaluation.Model is not { Drawable: true } model || !evaluation.Drawable)
                return null;
            try { return new Dictionary<string, string>(StringComparer.Ordinal) { ["body"] = LocalFingerprint(BuildMember(model)) }; }
            catch (BookmarkGenerationException) { return null; }
        });
        if (overridden)
            return identity;
        // Once the cache exceeds 512 entries it is emptied before the new entry is stored.
        if (IdentityCache.Count > 512)
            IdentityCache.Clear();
        IdentityCache[key] = identity;
        return identity;
    }

    /// <summary>Re-checks a saved instance; null when it still evaluates as valid.</summary>
    public static BookmarkRecheck? Recheck(CadPartSetTemplateInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        var result = SavedEvaluation(BookmarkInputs.FromOutlines(instance.Parameters, raw: null!, outlines: instance.TextOutlines));
        // Returns null when the evaluation is valid. A failed evaluation, where SavedEvaluation
        // returned null, is reported with an empty error list.
        if (result is { IsValid: true })
            return null;
        var errors = result?.Errors.ToList() ?? [];
        // At most the first two error heads are joined with the "、" separator. Localized fallback
        // text is used when there are none.
        var head = string.Join("、", errors.Select(item => item.Head).Take(2));
        if (head.Length == 0)
            head = BookmarkStatusText.T("bms.recheck.none");
        var savedGeometry = instance.Output("body")?.GeometryFingerprint;
        return new(
            [.. errors.Select(item => item.Code)],
            [.. errors.Select(item => item.NativeCode)],
            head,
            BookmarkStatusText.T("bms.recheck", head),
            result is { Drawable: true, Signature: { } signature } && signature == savedGeometry
                && instance.GeneratorVersion == BookmarkGeometryRules.Current);
    }

    internal static void ClearIdentityCache() => IdentityCache.Clear();

    /// <summary>
    /// Only cast and missing-key failures become null; any other exception propagates to the
    /// caller.
    /// </summary>
    private static BookmarkEvaluation? SavedEvaluation(BookmarkInputs inputs)
    {
        try { return BookmarkEvaluator.EvaluateCached(inputs); }
        catch (Exception exception) when (exception is InvalidCastException or KeyNotFoundException)
        {
            return null;
        }
    }

    private static string IdentityKey(
        CadPartSetTemplateInstance instance,
        BookmarkInputs inputs,
        Dictionary<string, string?> saved,
        IReadOnlyCollection<string> present)
    {
        // One entry per saved role in ordinal order, with a :p: or :m: presence marker. A null
        // fingerprint is written as a NUL character, so it differs from an empty fingerprint.
        var presence = string.Join(",", saved.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + (present.Contains(pair.Key) ? ":p:" : ":m:") + (pair.Value ?? "\0")));
        // The resolver's parameter key is reduced to a lowercase hex SHA-256 digest to keep the
        // cache key short.
        var parameters = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            BookmarkParameterResolver.InputKey(instance.Parameters))));
        // Including the generator version, geometry rule version, epoch and check rule version
        // means that bumping any of them yields new keys, so older cached identities are no longer
        // matched.
        return instance.InputFingerprint + "|" + parameters + "|" + inputs.GlyphKey + "|" +
            instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture) + "|" + presence + "|" +
            BookmarkGeometryRules.Current.ToString(CultureInfo.InvariantCulture) + ":" +
            BookmarkGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture) + "|" +
            BookmarkCheckRules.Current.ToString(CultureInfo.InvariantCulture);
    }
}
