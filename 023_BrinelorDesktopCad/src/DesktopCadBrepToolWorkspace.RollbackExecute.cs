/*
 * Rolls the workspace back to a given source and runs JSON tool calls, both serialized by one gate
 * and recorded as receipts keyed by call id. Each records a failed "BREP_TOOL_INTERRUPTED" receipt
 * and persists it before doing any work, then overwrites it with the final receipt and persists
 * again. Rollback validates the new source, its item-set identity, the adjusted local region and
 * trim states and its fingerprint, then evaluates it and swaps it in, restoring the earlier fields
 * if the final persist throws. The nested classes hold captured values and supply the predicates
 * and anonymous descriptions used to find and report edges, control points and parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.Cad;

/// <summary>Item-local BREP workspace.  Tool calls are typed, receipt-bound and committed sequentially.</summary>
public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>The public form of a face reference: the owning node's name and the face role.</summary>
    private static Face ToPublic(DesktopCadBrepFaceReference face, IReadOnlyDictionary<Guid, string> names) => new(names[face.Instance], face.Role);

    private sealed partial class aho
    {
        /// <summary>
        /// Maps a node instance id to its public name; the indexer in ToFace throws
        /// KeyNotFoundException for an instance missing here.
        /// </summary>
        internal Dictionary<Guid, string> names = new();
        /// <summary>
        /// The ToFace delegate is created on the first Describe and reused by later calls.
        /// </summary>
        private Func<DesktopCadBrepFaceReference, Face>? ivb;

        internal object Describe(DesktopCadBrepEdge e)
        {
            // Enumerable.Select is deferred, so faces are only looked up in names when the result
            // is enumerated, for example during serialization.
            return new
            {
                faces = Enumerable.Select(e.Faces, ivb ?? (ivb = ToFace)),
                selectable = e.Selectable,
                reason = e.Reason,
                measurement = e.Measurement
            };
        }

        internal DesktopCadBrepToolWorkspace.Face ToFace(DesktopCadBrepFaceReference f)
        {
            return new Face((string)names[f.Instance], f.Role);
        }
    }

    /// <summary>
    /// Holds two face references; Contains is true only when the edge's face list holds both, in
    /// either order.
    /// </summary>
    private sealed class FacePairMatch
    {
        public DesktopCadBrepFaceReference first;
        public DesktopCadBrepFaceReference second;

        public FacePairMatch()
        {
        }

        internal bool Contains(DesktopCadBrepEdge e)
        {
            return Enumerable.Contains(e.Faces, first) && Enumerable.Contains(e.Faces, second);
        }
    }

    /// <summary>
    /// Matches a control point only when its node and both U and V compare equal to the input's
    /// exactly.
    /// </summary>
    private sealed class ControlPointMatch
    {
        public DesktopCadBrepToolWorkspace.ControlPoint input;

        public ControlPointMatch()
        {
        }

        internal bool Matches(DesktopCadBrepControlPoint point)
        {
            return point.Node == input.Node && point.U == input.U && point.V == input.V;
        }
    }

    /// <summary>
    /// Matches a parameter field when both its node and path compare equal to the input's.
    /// </summary>
    private sealed class ParameterMatch
    {
        public DesktopCadBrepToolWorkspace.Parameter input;

        public ParameterMatch()
        {
        }

        internal bool Matches(DesktopCadBrepParameter field)
        {
            return field.Node == input.Node && field.Path == input.Path;
        }
    }

    /// <summary>
    /// Holds the values of one edge query: the program used to resolve faces, the resolved required
    /// faces, an optional node and direction, the cosine threshold and the name map used when
    /// describing results.
    /// </summary>
    private sealed class EdgeQuery
    {
        public CadBrepProgram program;
        public DesktopCadBrepToolWorkspace.EdgeQueryInput query;
        public DesktopCadBrepToolWorkspace.EdgeBox box;
        public DesktopCadBrepFaceReference[] faces;
        public System.Nullable<System.Guid> node;
        public System.Nullable<CadVector3> direction;
        public double cosine;
        public System.Collections.Generic.Dictionary<System.Guid, string> names;

        public EdgeQuery()
        {
        }

        internal DesktopCadBrepFaceReference ResolveFace(DesktopCadBrepToolWorkspace.Face face)
        {
            return DesktopCadBrepToolWorkspace.Resolve(program, face);
        }

        internal bool IsQueryNode(CadBrepNode n)
        {
            return n.Id == query.Node;
        }

        /// <summary>
        /// True when the box's lower bound exceeds its upper bound along axis i.
        /// </summary>
        internal bool IsInverted(int i)
        {
            return box.Min[i] > box.Max[i];
        }

        /// <summary>
        /// Applies the filters in order and returns false at the first one that fails; an edge
        /// matches only when every set filter passes.
        /// </summary>
        internal bool Matches(DesktopCadBrepEdge edge)
        {
            DesktopCadBrepEdgeGeometry geometry = edge.Geometry;
            // Every required face must be on the edge; an empty face list passes this filter.
            if (Enumerable.Any(faces, (DesktopCadBrepFaceReference face) => !Enumerable.Contains(edge.Faces, face)))
            {
                return false;
            }
            // At least one of the edge's faces must belong to the requested node.
            if (node.HasValue)
            {
                Guid instance = node.GetValueOrDefault();
                if (!Enumerable.Any(edge.Faces, (DesktopCadBrepFaceReference face) => face.Instance == instance))
                {
                    return false;
                }
            }
            // A null curve kind disables this filter; otherwise the kind string must match
            // exactly.
            if (query.Curve != null && geometry.Kind != query.Curve)
            {
                return false;
            }
            if (direction.HasValue)
            {
                CadVector3 value = direction.GetValueOrDefault();
                CadVector3? nullable;
                // Lines are compared by their Direction and circles by their Axis; any other kind,
                // or a missing vector, fails once a direction is requested.
                if (!(geometry.Kind == "line"))
                {
                    nullable = ((!(geometry.Kind == "circle")) ? default(CadVector3?) : geometry.Axis);
                }
                else
                {
                    nullable = geometry.Direction;
                }
                if (!nullable.HasValue)
                {
                    return false;
                }
                CadVector3 other = nullable.GetValueOrDefault();
                // The absolute dot product ignores sign, so opposite directions match; for unit
                // vectors it is the cosine of the angle, e.g. (0,0,1) against (0,0,-1) gives 1,
                // which passes any cosine up to 1.
                if (Math.Abs(other.X * value.X + other.Y * value.Y + other.Z * value.Z) < cosine)
                {
                    return false;
                }
            }
            EdgeBox within = query.Within;
            // The edge's whole bounding box must lie inside the Within box with 1e-6 slack per
            // side: with Min[0] = 0, BoundsMin.X = -0.0000005 passes but -0.00001 fails.
            if ((object)within != null && (geometry.BoundsMin.X < within.Min[0] - 1E-06 || geometry.BoundsMin.Y < within.Min[1] - 1E-06 || geometry.BoundsMin.Z < within.Min[2] - 1E-06 || geometry.BoundsMax.X > within.Max[0] + 1E-06 || geometry.BoundsMax.Y > within.Max[1] + 1E-06 || geometry.BoundsMax.Z > within.Max[2] + 1E-06))
            {
                return false;
            }
            DesktopCadBrepToolWorkspace.NumberRange radius = query.Radius;
            // With a radius range set, an edge with no radius fails; the range is inclusive with
            // 1e-6 slack.
            if ((object)radius != null && (!geometry.Radius.HasValue || geometry.Radius.GetValueOrDefault() < radius.Min - 1E-06 || geometry.Radius.GetValueOrDefault() > radius.Max + 1E-06))
            {
                return false;
            }
            DesktopCadBrepToolWorkspace.NumberRange length = query.Length;
            // No length filter means every earlier check passed, so the edge matches.
            if ((object)length == null)
            {
                return true;
            }
            DesktopCadBrepEdgeMeasurement measurement = edge.Measurement;
            // A length filter passes only for a measurement with status "Measured" and a length
            // inside the range: for 10..20, a length of 20.0000005 passes, and an unmeasured edge
            // fails.
            if ((object)measurement != null && measurement.Status == "Measured")
            {
                double? measured = measurement.Length;
                if (measured.HasValue)
                {
                    double measuredLength = measured.GetValueOrDefault();
                    if (!(measuredLength < length.Min - 1E-06) && !(measuredLength > length.Max + 1E-06))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The midpoint is the centre of the bounding box rounded to four decimals: X bounds 0 and
        /// 1.23456 give 0.61728, reported as 0.6173; length is null when the edge has no
        /// measurement.
        /// </summary>
        internal object Describe(DesktopCadBrepEdge edge)
        {
            return new
            {
                faces = Enumerable.ToArray(Enumerable.Select(edge.Faces, (DesktopCadBrepFaceReference f) => new Face(names[f.Instance], f.Role))),
                curve = edge.Geometry.Kind,
                radius = edge.Geometry.Radius,
                length = edge.Measurement?.Length,
                midpoint = Enumerable.ToArray(Enumerable.Select(new double[3]
                {
                    (edge.Geometry.BoundsMin.X + edge.Geometry.BoundsMax.X) / 2.0,
                    (edge.Geometry.BoundsMin.Y + edge.Geometry.BoundsMax.Y) / 2.0,
                    (edge.Geometry.BoundsMin.Z + edge.Geometry.BoundsMax.Z) / 2.0
                }, (double v) => Math.Round(v, 4)))
            };
        }
    }

    /// <summary>
    /// Checks run once before the gate to refuse bad input early, and the region and trim checks
    /// repeat inside it, because those fields can change while waiting.
    /// </summary>
    public async Task<DesktopCadBrepToolReceipt> RollbackAsync(string source, string expectedFingerprint, CancellationToken token)
    {
        DesktopCadBrepCreationAuthority creation = _creation;
        // With a creation authority, the empty source means nothing is evaluated and the item-set
        // results become empty.
        bool emptySource = creation != null && source == EmptySource(creation);
        if (_creation != null)
        {
            ValidateCreationSource(_creation, source);
        }
        else
        {
            ReadProgram(source).Validate();
        }
        // For an item set, the source must name this workspace; the empty source skips this check.
        if (IsItemSet && !emptySource && ReadItemSet(source, _creation).Workspace != _workspaceId)
        {
            throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");
        }
        DesktopCadBrepLocalRegionState localRegion = _localRegion;
        // Rolling back to the scope's own source clears the replacement instance; any other source
        // keeps it, and the result must still validate against that source.
        DesktopCadBrepLocalRegionState nextRegion = ((localRegion == null) ? null : localRegion with
        {
            ReplacementInstance = ((source == localRegion.Scope.Source) ? null : localRegion.ReplacementInstance)
        });
        if (nextRegion != null)
        {
            ValidateLocalRegionState(nextRegion, source);
        }
        DesktopCadBrepLocalTrimState localTrim = _localTrim;
        DesktopCadBrepLocalTrimState nextTrim = ((localTrim == null) ? null : localTrim with
        {
            InsertedInstance = ((source == localTrim.Scope.Source) ? null : localTrim.InsertedInstance)
        });
        if (nextTrim != null)
        {
            ValidateLocalTrimState(nextTrim, source);
        }
        // The fingerprint is compared only after the source has passed validation.
        if (CadBrepDocumentState.Fingerprint(source) != expectedFingerprint)
        {
            throw new InvalidDataException("BREP_ROLLBACK_SOURCE");
        }
        // The same gate serializes rollbacks and ExecuteAsync, so state is read and replaced by
        // one caller at a time.
        await _gate.WaitAsync(token).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            EnsurePersistenceHealthy();
            // Re-read because another call may have replaced the region or trim state while this
            // one waited for the gate.
            localRegion = _localRegion;
            nextRegion = ((localRegion == null) ? null : localRegion with
            {
                ReplacementInstance = ((source == localRegion.Scope.Source) ? null : localRegion.ReplacementInstance)
            });
            if (nextRegion != null)
            {
                ValidateLocalRegionState(nextRegion, source);
            }
            localTrim = _localTrim;
            nextTrim = ((localTrim == null) ? null : localTrim with
            {
                InsertedInstance = ((source == localTrim.Scope.Source) ? null : localTrim.InsertedInstance)
            });
            if (nextTrim != null)
            {
                ValidateLocalTrimState(nextTrim, source);
            }
            // Without a creation authority, the rollback source must keep the current program's
            // project and item.
            if (_creation == null)
            {
                CadBrepProgram cadBrepProgram = ReadProgram(_source);
                CadBrepProgram cadBrepProgram2 = ReadProgram(source);
                if (cadBrepProgram.Project != cadBrepProgram2.Project || cadBrepProgram.Item != cadBrepProgram2.Item)
                {
                    throw new InvalidDataException("BREP_ROLLBACK_SCOPE");
                }
            }
            Guid guid = Guid.NewGuid();
            // A fresh call id per rollback; the request hash depends only on the source, so two
            // rollbacks to the same source share a hash but not an id.
            string callId = "host-rollback-" + guid.ToString("N");
            string requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("host-rollback:" + source)));
            // The interrupted receipt is persisted before evaluation, so a stop during evaluation
            // leaves a failed record for this call.
            _calls.Add(callId, (requestHash, new DesktopCadBrepToolReceipt(callId, "failed", "BREP_TOOL_INTERRUPTED", SourceFingerprint, null, JsonSerializer.SerializeToElement(new object()))));
            await PersistCoreAsync().ConfigureAwait(continueOnCapturedContext: false);
            // Snapshots of every field replaced below, used to restore them if the final persist
            // fails.
            string previousSource = _source;
            DesktopCadBrepResult previousResult = _result;
            DesktopCadBrepLocalRegionState previousRegion = _localRegion;
            // Selections are copied to an array because the dictionary is cleared before the
            // persist.
            KeyValuePair<string, (string, string[])>[] previousSelections = Enumerable.ToArray(_selections);
            IReadOnlyList<DesktopCadBrepResult> previousItemSetResults = _itemSetResults;
            DesktopCadBrepLocalTrimState previousTrim = _localTrim;
            IReadOnlyList<DesktopCadBrepResult> itemSetResults;
            // Item sets are evaluated as a whole; a single program is evaluated with _evaluate
            // further on, and the empty source evaluates neither.
            if (!IsItemSet || emptySource)
            {
                itemSetResults = Array.Empty<DesktopCadBrepResult>();
            }
            else
            {
                itemSetResults = await EvaluateItemSetAsync(ReadItemSet(source, _creation), token).ConfigureAwait(continueOnCapturedContext: false);
            }
            DesktopCadBrepResult desktopCadBrepResult = null;
            if (!emptySource && !IsItemSet)
            {
                desktopCadBrepResult = await _evaluate(source, null, token).ConfigureAwait(continueOnCapturedContext: false);
            }
            // Cancellation is checked after evaluation and before any field changes; past this
            // point the rollback is not cancelled by the token.
            token.ThrowIfCancellationRequested();
            if (desktopCadBrepResult != null)
            {
                ValidateResult(source, null, desktopCadBrepResult);
            }
            // callCount includes this rollback's own entry, which was added above.
            DesktopCadBrepToolReceipt receipt = new DesktopCadBrepToolReceipt(callId, "success", "OK", expectedFingerprint, null, JsonSerializer.SerializeToElement(new
            {
                rollback = true,
                sourceFingerprint = SourceFingerprint,
                callCount = _calls.Count
            }));
            // The swap clears all selections.
            _source = source;
            _result = desktopCadBrepResult;
            _localRegion = nextRegion;
            _selections.Clear();
            _calls[callId] = (requestHash, receipt);
            _itemSetResults = itemSetResults;
            _localTrim = nextTrim;
            // If persisting fails, the earlier source, result, region, selections, item-set
            // results and trim are put back and the exception is rethrown.
            try
            {
                await PersistCoreAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                _source = previousSource;
                _result = previousResult;
                _localRegion = previousRegion;
                _selections.Clear();
                KeyValuePair<string, (string, string[])>[] array = previousSelections;
                for (int i = 0; i < array.Length; i++)
                {
                    KeyValuePair<string, (string, string[])> keyValuePair = array[i];
                    _selections.Add(keyValuePair.Key, keyValuePair.Value);
                }
                _itemSetResults = previousItemSetResults;
                _localTrim = previousTrim;
                throw;
            }
            return receipt;
        }
        finally
        {
            // Released on every path after the gate was acquired, including failures.
            _gate.Release();
        }
    }
    /// <summary>
    /// Runs one tool call given as JSON and returns its receipt. A call id already recorded
    /// returns its stored receipt (the same id with another request is refused). The request must
    /// name this catalog and a tool of it, and is made against the current source fingerprint.
    /// As for a rollback, an interrupted receipt is persisted first and then replaced by the
    /// dispatched result, or by a failed receipt carrying the error code.
    /// </summary>
    public async Task<DesktopCadBrepToolReceipt> ExecuteAsync(string requestJson, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(requestJson);
        // Duplicate JSON properties are checked on the raw document, which is disposed straight
        // after the check.
        using (var parsed = JsonDocument.Parse(requestJson)) CheckDuplicateProperties(parsed.RootElement);
        // A JSON null deserializes to null and is refused as BREP_TOOL_ARGUMENTS.
        var request = JsonSerializer.Deserialize<DesktopCadBrepToolRequest>(requestJson, Json) ?? throw new InvalidDataException("BREP_TOOL_ARGUMENTS");
        // The hash covers the exact JSON text, so a resend differing only in whitespace has
        // another hash and is refused under the same call id.
        string requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestJson)));
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsurePersistenceHealthy();
            // A repeated call id with the same hash returns the stored receipt unchanged,
            // including an interrupted one.
            if (_calls.TryGetValue(request.CallId, out var stored))
                return stored.RequestHash == requestHash ? stored.Receipt : throw new InvalidDataException("BREP_TOOL_RESULT_IDENTITY");
            // A catalog mismatch throws before anything is recorded, so no receipt exists for that
            // call.
            if (request.Catalog != CatalogVersion) throw new NotSupportedException("BREP_TOOL_VERSION");
            var descriptor = DesktopCadBrepToolCatalog.Get(request.Tool, CatalogVersion);
            _calls.Add(request.CallId, (requestHash, new DesktopCadBrepToolReceipt(request.CallId, "failed", "BREP_TOOL_INTERRUPTED", SourceFingerprint, null, JsonSerializer.SerializeToElement(new object()))));
            await PersistCoreAsync().ConfigureAwait(false);
            DesktopCadBrepToolReceipt receipt;
            try
            {
                // Inside the try, so a stale fingerprint becomes a failed receipt with this code
                // rather than an exception.
                if (request.SourceFingerprint != SourceFingerprint) throw new InvalidOperationException("BREP_SELECTION_STALE");
                var data = await DispatchAsync(request, descriptor, token).ConfigureAwait(false);
                receipt = new DesktopCadBrepToolReceipt(request.CallId, "success", "OK", SourceFingerprint, null, JsonSerializer.SerializeToElement(data, Json));
            }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException or NotSupportedException or ArgumentException)
            {
                receipt = new DesktopCadBrepToolReceipt(request.CallId, "failed", error.Message, SourceFingerprint, null, JsonSerializer.SerializeToElement(new object()));
            }
            // The final receipt replaces the interrupted one; if this persist throws, the
            // exception reaches the caller.
            _calls[request.CallId] = (requestHash, receipt);
            await PersistCoreAsync().ConfigureAwait(false);
            return receipt;
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// The call id keys the receipt store, and the catalog and source fingerprint must match the
/// workspace for the tool to run.
/// </summary>
public sealed record DesktopCadBrepToolRequest(string CallId, string Catalog, string SourceFingerprint, string Tool, int Version, string Units, JsonElement Arguments);
