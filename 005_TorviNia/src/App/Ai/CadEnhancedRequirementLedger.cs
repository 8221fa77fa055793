/*
 * Turns a free-text CAD instruction, in Chinese or English, into CadEnhancedRequirement records,
 * each holding a measure, an expected value, units and a tolerance, and sometimes a parameter
 * dictionary. The document-aware Capture tries, in order, a single-sentence hole in one selected
 * box, the relation families in CaptureRelations, and then the text-only Capture, which hands off
 * to advanced shapes, box arrays, text, open boxes, AxialParser or a plain box. Each parser marks
 * the characters it has understood in a covered mask. Leftover meaningful text, ambiguity or
 * missing values add an "unresolved_user_intent" requirement, and a failed capture is retried once
 * on a reworded instruction. CaptureForTools then collapses any unresolved result into one
 * semantic-planning requirement.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai.Validation;
using TorviNia.Core.Models;

namespace TorviNia.App.Ai;

/// <summary>Captures all instruction scalars before any downstream room fields or names are omitted.</summary>
public static partial class CadEnhancedRequirementLedger
{
    /// <summary>
    /// A decimal number followed by an optional millimetre or centimetre unit, using the same value
    /// and unit group names that Number and Unit read elsewhere.
    /// </summary>
    private const string SemanticNumber = @"(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)?";
    /// <summary>
    /// These are the keys CaptureOpenBox must collect, all positive, before it emits a
    /// rectangular_cavity requirement; they match the keys its label switch produces.
    /// </summary>
    private static readonly string[] OpenBoxDimensions =
    [
        "width", "depth", "height", "wall", "bottom"
    ];

    /// <summary>
    /// Each pattern must match the whole instruction, allowing an optional trailing full stop, with
    /// lengths in millimetres and the sweep angle in degrees. Returns null when no pattern matches
    /// or the matched values are rejected, so Capture falls through to the other parsers.
    /// </summary>
    private static CadEnhancedRequirement[]? CaptureAdvanced(string instruction)
    {
        // Each tuple holds a pattern, the measure name and the parameter keys. The keys are listed
        // in the order the numbers appear in the sentence, because groups are read by position:
        // six numbers for the arc sweep, five for the loft and four for the stepped revolve.
        foreach (var pattern in new[]
        {
            ("(?:创建)?圆弧扫掠[：，,]\\s*外截面(\\d+(?:\\.\\d+)?)[×xX](\\d+(?:\\.\\d+)?)毫米[，,]\\s*内截面(\\d+(?:\\.\\d+)?)[×xX](\\d+(?:\\.\\d+)?)毫米[，,]\\s*路径半径(\\d+(?:\\.\\d+)?)毫米[，,]\\s*角度(\\d+(?:\\.\\d+)?)度",
            "advanced_arc_sweep", new[] { "width", "height", "innerWidth", "innerHeight", "radius", "angle" }),
            ("(?:创建)?两截面放样[：，,]\\s*底截面(\\d+(?:\\.\\d+)?)[×xX](\\d+(?:\\.\\d+)?)毫米[，,]\\s*顶截面(\\d+(?:\\.\\d+)?)[×xX](\\d+(?:\\.\\d+)?)毫米[，,]\\s*高度(\\d+(?:\\.\\d+)?)毫米",
            "advanced_rect_loft", new[] { "width", "depth", "topWidth", "topDepth", "height" }),
            ("(?:创建)?阶梯旋转体[：，,]\\s*底径(\\d+(?:\\.\\d+)?)毫米[，,]\\s*底高(\\d+(?:\\.\\d+)?)毫米[，,]\\s*顶径(\\d+(?:\\.\\d+)?)毫米[，,]\\s*顶高(\\d+(?:\\.\\d+)?)毫米",
            "advanced_stepped_revolve", new[] { "diameter", "height", "topDiameter", "topHeight" }),
        })
        {
            // The match times out after one second, which throws RegexMatchTimeoutException rather
            // than returning a failed match.
            var match = Regex.Match(instruction, "^\\s*" + pattern.Item1 + "[。]?\\s*$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!match.Success) continue;
            // Group 0 is the whole match, so key i reads group i + 1. For example, a loft reading
            // "底截面40×30毫米，顶截面20×10毫米，高度50毫米" gives width 40, depth 30, topWidth 20, topDepth 10
            // and height 50.
            var values = pattern.Item3.Select((key, i) => (key, Number(match.Groups[i + 1].Value))).ToDictionary(x => x.key, x => x.Item2);
            // Any zero or negative value rejects the shape, and so does an angle of 180 or more.
            // Patterns without an angle key get 0 from GetValueOrDefault and pass the angle check.
            // This returns null rather than trying the next pattern.
            if (values.Values.Any(v => v <= 0) || values.GetValueOrDefault("angle") >= 180) return null;
            // A matched advanced shape yields exactly two requirements: the shape itself, with its
            // parameters, and an object count of 1.
            return [
                new CadEnhancedRequirement("advanced-shape", instruction, "hard", pattern.Item2, 1, "boolean", 0) { Parameters = values },
                new CadEnhancedRequirement("advanced-object-count", instruction, "hard", "object_count", 1, "count", 0)
            ];
        }
        // Reached when none of the anchored patterns matched the instruction.
        return null;
    }

    /// <summary>Captures requirements for tool use and defers unresolved intent to semantic planning.</summary>
    public static CadEnhancedRequirement[] CaptureForTools(
        string instruction,
        CadDocument source,
        string scope,
        IReadOnlyCollection<Guid> mutable)
    {
        // Uses the full document-aware capture, including relations and the normalized retry,
        // before deciding whether semantic planning is needed.
        var captured = Capture(instruction, source, scope, mutable);
        // If any captured requirement is unresolved, the whole list is replaced by a single
        // semantic_planning_required requirement, so tool callers never receive a partial set of
        // facts.
        return captured.Any(r => r.Measure == "unresolved_user_intent")
            ? [new("user-intent", instruction, "hard", "semantic_planning_required", null, "semantic", null)]
            : captured;
    }

    /// <summary>Legacy compatibility for callers that do not own a committed source document.</summary>
    public static CadEnhancedRequirement[] Capture(string instruction)
        => Capture(instruction, allowDefaultDesignFrame: false);

    /// <summary>Captures only instruction-verifiable geometric constraints, never names or textures.</summary>
    public static CadEnhancedRequirement[] Capture(
        string instruction,
        CadDocument source,
        string scope,
        IReadOnlyCollection<Guid> mutable)
    {
        // Throws on a null source before scope and mutable are looked at.
        ArgumentNullException.ThrowIfNull(source);
        // LocalBoxHole is anchored at both ends, so it succeeds only when the whole instruction is
        // the hole request.
        var local = LocalBoxHole().Match(instruction);
        // The shortcut applies only to one mutable object that is an unlocked, ungrouped,
        // primitive solid box with no mesh data and no generated source. mutable.Single() cannot
        // throw here because Count == 1 is checked first.
        if (scope == "modifySelection" && local.Success && mutable.Count == 1
            && source.Objects.SingleOrDefault(item => item.Id == mutable.Single()) is { } body
            && body.ShapeKind == CadShapeKind.Box
            && body.MeshData is null
            && body.GeneratedSource is null
            && body.Role == CadObjectRole.Solid
            && !body.IsLocked
            && !source.Groups.Any(group => group.MemberObjectIds.Contains(body.Id)))
        {
            // The body's local Z axis, mapped into world space, becomes the hole axis, and its
            // local Y becomes the up direction. Both are normalized, so scale in the matrix does
            // not change their length.
            var matrix = body.Transform.CreateMatrix();
            var axis = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, matrix));
            var vertical = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, matrix));
            // s holds the box's size along its local X, Y and Z, which are reported as width,
            // depth and height.
            var p = body.Position; var s = body.Transform.Size;
            // This returns immediately, so relation capture and plain capture are skipped for this
            // instruction.
            return [new CadEnhancedRequirement("local-through-hole", instruction, "hard", "local_box_round_hole", 1, "boolean", 0)
            {
                // The centre is moved back from Position by half the Z size along the axis. For
                // example, position (0,0,10), Z size 20 and axis (0,0,1) give centre (0,0,0). A
                // diameter written as 5 in centimetres becomes 50 through Unit.
                Parameters = new Dictionary<string, double>
                {
                    ["width"] = s.X, ["depth"] = s.Y, ["height"] = s.Z,
                    ["diameter"] = Number(local.Groups["value"].Value) * Unit(local.Groups["unit"].Value),
                    ["measurementTolerance"] = 0.05,
                    ["centerX"] = p.X - axis.X * s.Z / 2, ["centerY"] = p.Y - axis.Y * s.Z / 2, ["centerZ"] = p.Z - axis.Z * s.Z / 2,
                    ["axisX"] = axis.X, ["axisY"] = axis.Y, ["axisZ"] = axis.Z,
                    ["upX"] = vertical.X, ["upY"] = vertical.Y, ["upZ"] = vertical.Z
                }
            }];
        }
        // Any non-null relation result is returned as is, even when it carries an unresolved
        // requirement; only null falls through to the generic parsers.
        var relation = CaptureRelations(instruction, source, scope, mutable);
        if (relation is not null) return relation;
        // Default design frames, which allow optional scalars to be left out, are granted only
        // when a new model is requested on an empty document.
        var allowDefaultFrame = source.Objects.Count == 0 && scope == "newModel";
        var captured = Capture(instruction, allowDefaultFrame);
        if (!captured.Any(value => value.Measure == "unresolved_user_intent"))
            return captured;
        // The rewording retry runs only after the first capture was unresolved, and only if
        // normalization actually changed the text.
        var normalized = NormalizeGeometryLanguage(instruction);
        if (normalized == instruction) return captured;
        // The reworded result is used only when it resolves fully. Its SourceText is set back to
        // the original instruction so callers see the user's own wording.
        var normalizedCaptured = Capture(normalized, allowDefaultFrame);
        return normalizedCaptured.Any(value => value.Measure == "unresolved_user_intent")
            ? captured
            : normalizedCaptured.Select(value => value with { SourceText = instruction }).ToArray();
    }

    /// <summary>Captures measurable facts and leaves unresolved geometry for stricter review.</summary>
    /// <param name="allowDefaultDesignFrame">Allows omitted optional scalars only for a new ordinary model.</param>
    public static CadEnhancedRequirement[] Capture(string instruction, bool allowDefaultDesignFrame)
    {
        // Throws for null, empty or whitespace-only instructions.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction);
        // Advanced shapes are tried only when a default frame is allowed, that is, for a new model
        // on an empty document.
        if (allowDefaultDesignFrame && CaptureAdvanced(instruction) is { } advanced) return advanced;
        // The order of the checks decides the parser. A box-array count phrase wins over a quoted
        // text literal, which wins over an open-box phrase, which wins over axial keywords.
        if (BoxArrayCount().IsMatch(instruction)) return CaptureBoxArray(instruction, allowDefaultDesignFrame);
        if (TextLiteral().IsMatch(instruction)) return CaptureText(instruction, allowDefaultDesignFrame);
        if (OpenBox().IsMatch(instruction)) return CaptureOpenBox(instruction, allowDefaultDesignFrame);
        return AxialParser.HasAxialSemantics(instruction)
            ? new AxialParser(instruction, allowDefaultDesignFrame).Capture()
            : CaptureBox(instruction);
    }

    /// <summary>
    /// Handles two layouts. A single full-circle phrase selects a circular array with a radius;
    /// otherwise a linear array along X with a centre pitch is expected.
    /// </summary>
    private static CadEnhancedRequirement[] CaptureBoxArray(string instruction, bool allowDefaultDesignFrame)
    {
        // Character mask of recognised phrases. Whatever stays uncovered after filler words are
        // removed decides whether intent is unresolved.
        var covered = new bool[instruction.Length];
        var counts = BoxArrayCount().Matches(instruction);
        var dimensions = Dimensions().Matches(instruction);
        var pitches = BoxArrayPitch().Matches(instruction);
        var circular = Regex.Matches(instruction, @"完整(?:360度)?圆周(?:均布|阵列)", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Two or more circle phrases do not enter this branch and fall through to the linear path,
        // which then flags the instruction as unresolved.
        if (circular.Count == 1)
        {
            // Unlike the dimension triple, the radius here must carry an explicit unit.
            var radii = Regex.Matches(instruction, @"阵列半径\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            var result = new List<CadEnhancedRequirement>();
            // Every match is covered, even when there are too many matches to use, so duplicates
            // are caught by the count checks rather than by the residual check.
            foreach (var match in counts.Concat(dimensions).Concat(circular).Concat(radii)) Array.Fill(covered, true, match.Index, match.Length);
            // Each of count, size triple and radius must occur exactly once, or no array
            // requirement is added.
            if (counts.Count == 1 && dimensions.Count == 1 && radii.Count == 1)
            {
                var d = dimensions[0]; var unit = Unit(d.Groups["unit"].Value);
                // This requirement's source text is only the count phrase, while the array
                // requirement quotes the whole instruction.
                result.Add(new("array-count", counts[0].Value, "hard", "object_count", Number(counts[0].Groups["count"].Value), "count", 0));
                result.Add(new("circle-array", instruction, "hard", "rectangular_circular_array", 1, "boolean", 0)
                {
                    Parameters = new Dictionary<string, double>
                    {
                        ["count"] = Number(counts[0].Groups["count"].Value),
                        ["width"] = Number(d.Groups["x"].Value) * unit, ["depth"] = Number(d.Groups["y"].Value) * unit, ["height"] = Number(d.Groups["z"].Value) * unit,
                        ["radius"] = Number(radii[0].Groups["value"].Value) * Unit(radii[0].Groups["unit"].Value)
                    }
                });
            }
            // Covered characters become spaces rather than being removed, so text on either side
            // of a covered phrase cannot join into a new filler word; filler words are then
            // stripped.
            var remaining = BasicSyntax().Replace(new string(instruction.Select((c, i) => covered[i] ? ' ' : c).ToArray()), "");
            // Unresolved unless a default frame is allowed, both requirements were built, and only
            // whitespace or the listed punctuation remains.
            if (!allowDefaultDesignFrame || result.Count != 2 || remaining.Any(c => !char.IsWhiteSpace(c) && !"，,。.;；:：、".Contains(c)))
                result.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));
            return result.ToArray();
        }
        // The linear path also requires exactly one phrase saying the boxes are arranged along the
        // X axis.
        var arrays = Regex.Matches(instruction, @"沿\s*X\s*轴(?:排列|阵列)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        var captured = new List<CadEnhancedRequirement>();
        // Unknown is set up front from the counts and default-frame permission, and the residual
        // check below can only add to it.
        var unknown = !allowDefaultDesignFrame || counts.Count != 1 || dimensions.Count != 1 || pitches.Count != 1 || arrays.Count != 1;
        foreach (var match in counts.Concat(dimensions).Concat(pitches).Concat(arrays)) Array.Fill(covered, true, match.Index, match.Length);
        var remainingText = BasicSyntax().Replace(new string(instruction.Select((character, index) => covered[index] ? ' ' : character).ToArray()), "");
        // This punctuation set is narrower than in the circular branch: colons and the enumeration
        // comma count as leftover intent here.
        if (remainingText.Any(character => !char.IsWhiteSpace(character) && character is not ',' and not '.' and not ';' and not '。' and not '，' and not '；'))
            unknown = true;
        if (counts.Count == 1 && dimensions.Count == 1 && pitches.Count == 1 && arrays.Count == 1)
        {
            // The triple's single unit scales all three sizes, and the pitch has its own unit. For
            // example, 10×20×30 in centimetres with a 50 millimetre pitch gives width 100, depth
            // 200, height 300 and pitch 50.
            var d = dimensions[0]; var p = pitches[0]; var unit = Unit(d.Groups["unit"].Value);
            captured.Add(new("array-object-count", counts[0].Value, "hard", "object_count", Number(counts[0].Groups["count"].Value), "count", 0));
            captured.Add(new("box-array", instruction, "hard", "rectangular_linear_array", 1, "boolean", 0)
            {
                Parameters = new Dictionary<string, double>
                {
                    ["count"] = Number(counts[0].Groups["count"].Value),
                    ["width"] = Number(d.Groups["x"].Value) * unit, ["depth"] = Number(d.Groups["y"].Value) * unit, ["height"] = Number(d.Groups["z"].Value) * unit,
                    ["pitch"] = Number(p.Groups["value"].Value) * Unit(p.Groups["unit"].Value),
                    ["centerX"] = 0, ["centerY"] = 0, ["centerZ"] = 0, ["axisZ"] = 1, ["upY"] = 1
                }
            });
        }
        if (unknown) captured.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));
        return captured.ToArray();
    }

    /// <summary>
    /// Only the first quoted literal, of up to 32 characters and with no line breaks, becomes the
    /// text content.
    /// </summary>
    private static CadEnhancedRequirement[] CaptureText(string instruction, bool allowDefaultDesignFrame)
    {
        var covered = new bool[instruction.Length];
        var result = new List<CadEnhancedRequirement>();
        var literal = TextLiteral().Match(instruction);
        // The text-content requirement quotes only the literal; any second literal stays uncovered
        // and is then caught by the residual check.
        result.Add(new("text-content", literal.Value, "hard", "text_content", 1, "boolean", 0));
        Array.Fill(covered, true, literal.Index, literal.Length);
        var measures = new HashSet<string>(StringComparer.Ordinal);
        // Without a default frame the result is always marked unresolved, even if all three sizes
        // are present.
        var unknown = !allowDefaultDesignFrame;
        foreach (Match match in TextDimension().Matches(instruction))
        {
            // The two width labels map to bbox.x and the two height labels to bbox.y; every other
            // label the regex allows, the thickness pair, maps to bbox.z.
            var measure = match.Groups["label"].Value switch
            {
                "宽" or "宽度" => "bbox.x",
                "高" or "高度" => "bbox.y",
                _ => "bbox.z"
            };
            // A repeated axis marks intent unresolved, but its requirement is still added, so
            // duplicates appear in the output.
            if (!measures.Add(measure)) unknown = true;
            // Each size is converted to millimetres and checked within 0.05 mm.
            result.Add(new("text-" + measure, match.Value, "hard", measure, Number(match.Groups["value"].Value) * Unit(match.Groups["unit"].Value), "mm", 0.05));
            Array.Fill(covered, true, match.Index, match.Length);
        }
        var remaining = BasicSyntax().Replace(new string(instruction.Select((character, i) => covered[i] ? ' ' : character).ToArray()), "");
        // All three axes must be given and nothing but whitespace or listed punctuation may
        // remain.
        if (measures.Count != 3 || remaining.Any(character => !char.IsWhiteSpace(character) && character is not ',' and not '.' and not ';' and not '。' and not '，' and not '；'))
            unknown = true;
        if (unknown) result.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));
        return result.ToArray();
    }

    /// <summary>
    /// Expects outer width, outer depth, height, wall and bottom thickness as labelled values next
    /// to an open-box phrase.
    /// </summary>
    private static CadEnhancedRequirement[] CaptureOpenBox(string instruction, bool allowDefaultDesignFrame)
    {
        var covered = new bool[instruction.Length];
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        var unknown = !allowDefaultDesignFrame;
        // Every open-box phrase is covered, so extra occurrences do not add residual text.
        foreach (Match phrase in OpenBox().Matches(instruction)) Array.Fill(covered, true, phrase.Index, phrase.Length);
        foreach (Match match in BoxFeatureDimension().Matches(instruction))
        {
            // The default branch is reached only by the remaining label the regex allows, the
            // bottom thickness, which maps to "bottom".
            var key = match.Groups["label"].Value switch
            {
                "外宽" => "width",
                "外深" => "depth",
                "高度" or "高" => "height",
                "壁厚" => "wall",
                _ => "bottom"
            };
            // The first value for a key is kept; a later repeat is ignored but marks the
            // instruction unresolved.
            if (!values.TryAdd(key, Number(match.Groups["value"].Value) * Unit(match.Groups["unit"].Value))) unknown = true;
            Array.Fill(covered, true, match.Index, match.Length);
        }
        var remaining = BasicSyntax().Replace(new string(instruction.Select((character, i) => covered[i] ? ' ' : character).ToArray()), "");
        if (remaining.Any(character => !char.IsWhiteSpace(character) && character is not ',' and not '.' and not ';' and not '。' and not '，' and not '；'))
            unknown = true;
        var result = new List<CadEnhancedRequirement>();
        // The cavity is emitted only when all five keys are present and positive; otherwise it is
        // omitted and intent is unresolved.
        if (OpenBoxDimensions.All(values.ContainsKey) && values.Values.All(value => value > 0))
        {
            // The frame keys are written into the same dictionary that becomes Parameters, next to
            // the five sizes.
            values["centerX"] = values["centerY"] = values["centerZ"] = 0;
            values["axisZ"] = values["upY"] = 1;
            result.Add(new("box-cavity", instruction, "hard", "rectangular_cavity", 1, "boolean", 0) { Parameters = values });
        }
        else unknown = true;
        if (unknown) result.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));
        return result.ToArray();
    }

    /// <summary>
    /// Fallback for a plain box: reads unit triples and labelled sizes as bounding-box measures and
    /// sends anything else to semantic review.
    /// </summary>
    private static CadEnhancedRequirement[] CaptureBox(string instruction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction);
        var result = new List<CadEnhancedRequirement>();
        var covered = new bool[instruction.Length];

        // Ids follow the running result count (requirement-0, requirement-1, …) and each measure
        // covers its source match.
        void AddMeasure(Match match, string measure, double value)
        {
            result.Add(new($"requirement-{result.Count}", match.Value, "hard", measure, value, "mm", 0.05));
            Array.Fill(covered, true, match.Index, match.Length);
        }

        // Each unit triple yields three measures in x, y, z order. Two triples therefore give six
        // measures, and nothing flags the duplication.
        foreach (Match match in Dimensions().Matches(instruction))
        {
            var unit = Unit(match.Groups["unit"].Value);
            foreach (var axis in new[] { ("x", "x"), ("y", "y"), ("z", "z") })
                AddMeasure(match, "bbox." + axis.Item2, Number(match.Groups[axis.Item1].Value) * unit);
        }
        // A labelled size is skipped when its first character is already covered by a triple, so a
        // size is not counted twice.
        foreach (Match match in LabeledDimension().Matches(instruction))
        {
            if (!covered[match.Index])
            {
                // Labels are lowercased so English labels match in any case. Height labels map to
                // bbox.z, width labels to bbox.x, and depth or length labels to bbox.y.
                var label = match.Groups["label"].Value.ToLowerInvariant();
                var measure = label is "高" or "高度" or "height"
                    ? "bbox.z"
                    : label is "宽" or "宽度" or "width"
                        ? "bbox.x"
                        : "bbox.y";
                AddMeasure(match, measure, Number(match.Groups["value"].Value) * Unit(match.Groups["unit"].Value));
            }
        }

        // Any number, signed or not, whose first character no measure covered means a value was
        // not understood.
        var unknown = Numbers().Matches(instruction).Any(match => !covered[match.Index]);
        // Keywords for holes, fillets, arrays, text and similar features force semantic review
        // even when every number was captured.
        var complex = ComplexSemantics().IsMatch(instruction);

        // A valid captured box should keep its literal description out of the residual semantic check.
        if (Box().IsMatch(instruction))
            result.Add(new("shape-box", instruction, "hard", "outer_shape_box", 1, "boolean", 0));
        // Box words are covered only after the keyword check, so they are removed from the
        // residual but have already counted as shape evidence.
        foreach (Match match in Box().Matches(instruction))
            Array.Fill(covered, true, match.Index, match.Length);
        var remaining = new string(instruction.Select((character, index) => covered[index] ? ' ' : character).ToArray());
        remaining = BasicSyntax().Replace(remaining, "");
        // Any character outside whitespace and this punctuation set marks the box as too complex
        // for this parser.
        if (remaining.Any(character => !char.IsWhiteSpace(character) && character is not ',' and not '.' and not ':' and not '、' and not '。' and not '，' and not '：'))
            complex = true;

        // An instruction with nothing captured also becomes unresolved, so the returned array is
        // never empty.
        if (unknown || complex || result.Count == 0)
            result.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));

        return result.ToArray();
    }

    /// <summary>
    /// Parses with the invariant culture so a '.' decimal point is read the same way under every
    /// locale; the callers' regexes supply the digit-only text.
    /// </summary>
    private static double Number(string value)
        => double.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Centimetres, in English or Chinese, scale by 10. Any other text, including an unmatched
    /// empty unit group, counts as millimetres.
    /// </summary>
    private static double Unit(string value)
        => value.Equals("cm", StringComparison.OrdinalIgnoreCase) || value == "厘米" ? 10 : 1;

    /// <summary>
    /// Anchored to the whole instruction with a required unit, so any extra wording disables the
    /// selected-box hole shortcut.
    /// </summary>
    [GeneratedRegex(@"^\s*在选中(?:物体|长方体)中心增加直径\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)贯穿圆孔[。.]?\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LocalBoxHole();

    /// <summary>
    /// An integer count directly before the separate-box wording; this regex also chooses the
    /// box-array route in Capture.
    /// </summary>
    [GeneratedRegex(@"(?<count>\d+)\s*个独立(?:长方体|方块)", RegexOptions.CultureInvariant)]
    private static partial Regex BoxArrayCount();

    /// <summary>
    /// Centre spacing with an optional connective and a required unit.
    /// </summary>
    [GeneratedRegex(@"中心间距\s*(?:为|是|[:：=])?\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BoxArrayPitch();

    /// <summary>
    /// Accepts curly or straight double quotes around 1 to 32 characters with no line breaks.
    /// </summary>
    [GeneratedRegex(@"(?:文字|文本)\s*(?:“[^“”\r\n]{1,32}”|""[^""\r\n]{1,32}"")", RegexOptions.CultureInvariant)]
    private static partial Regex TextLiteral();

    /// <summary>
    /// Longer labels come first in the alternation so a two-character label is not cut to its
    /// single-character form.
    /// </summary>
    [GeneratedRegex(@"(?<label>宽度|高度|厚度|宽|高|厚)\s*(?:为|是|[:：=])?\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TextDimension();

    [GeneratedRegex(@"(?:矩形|长方形)?开口盒", RegexOptions.CultureInvariant)]
    private static partial Regex OpenBox();

    /// <summary>
    /// Open-box labels, with longer forms listed before shorter ones for the same reason as in
    /// TextDimension.
    /// </summary>
    [GeneratedRegex(@"(?<label>外宽|外深|高度|高|壁厚|底厚)\s*(?:为|是|[:：=])?\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BoxFeatureDimension();

    /// <summary>
    /// Three numbers separated by ×, x, X or *, followed by one required unit that applies to all
    /// three.
    /// </summary>
    [GeneratedRegex(@"(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<z>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Dimensions();

    /// <summary>
    /// Chinese or English size labels with an optional connective; the unit is required, unlike in
    /// the relation patterns.
    /// </summary>
    [GeneratedRegex(@"(?<label>高度|宽度|深度|长度|高|宽|长|深|height|width|depth|length)\s*(?:为|是|[:：=])?\s*(?<value>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LabeledDimension();

    /// <summary>
    /// Any signed decimal number. It is used only to find numbers that no parser covered.
    /// </summary>
    [GeneratedRegex(@"[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex Numbers();

    /// <summary>
    /// Feature vocabulary that pushes a plain-box instruction into semantic review.
    /// </summary>
    [GeneratedRegex(@"孔|槽|圆角|倒角|开口|腔|壁|底|连接|把手|阵列|凹|保持|不要|不得|不能|文字|文本|轮廓|贯穿|半径|直径|hole|fillet|chamfer|open|wall|bottom|handle|array|keep|preserve|text|radius|diameter|without", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ComplexSemantics();

    [GeneratedRegex(@"方块|长方体|立方体|box|cuboid|cube", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Box();

    /// <summary>
    /// Filler words stripped from residual text; the English words are word-bounded, while the
    /// Chinese fragments are removed wherever they occur.
    /// </summary>
    [GeneratedRegex(@"创建|生成|做|一个|一块|模型|的|放到打印平台上|放在打印平台上|\b(?:create|make|generate|a|an|model|on the build plate)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BasicSyntax();

    /// <summary>
    /// Returns null when no relation family applies, so the generic parsers run. Otherwise it
    /// returns that family's requirements, plus an unresolved marker when nothing was built or text
    /// remains. The branch order decides which family wins.
    /// </summary>
    private static CadEnhancedRequirement[]? CaptureRelations(string instruction, CadDocument source, string scope, IReadOnlyCollection<Guid> mutable)
    {
        var scoped = mutable; var text = instruction;
        var spans = new bool[text.Length];
        // Calls Single on the mutable set, so it is used only after Count == 1 has been checked.
        bool MatchesMutableId(CadObject item) => item.Id == scoped.Single();
        // Covers every match it finds, whether or not the caller uses the value, so ambiguous
        // repeats leave no residual text.
        MatchCollection CollectAndCover(string pattern)
        {
            var found = Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            foreach (Match item in found) Array.Fill(spans, true, item.Index, item.Length);
            return found;
        }
        // Yields a value only for exactly one match; zero or several give null. A missing unit
        // defaults to millimetres through Unit.
        double? ReadLabeledValue(string label)
        {
            var matches = CollectAndCover($"(?:{label})\\s*(?:为|是|[:：=])?\\s*(?<value>\\d+(?:\\.\\d+)?)\\s*(?<unit>毫米|厘米|mm|cm)?");
            return matches.Count == 1
                ? Number(matches[0].Groups["value"].Value) * Unit(matches[0].Groups["unit"].Value) : null;
        }
        var result = new List<CadEnhancedRequirement>();
        // A selection exists only for exactly one mutable id that is found in the document;
        // otherwise selected is null.
        var selected = scoped.Count == 1 ? source.Objects.SingleOrDefault(MatchesMutableId) : null;
        // Raised or engraved text on a plate is chosen by these keywords, ahead of every other
        // relation family.
        if (Regex.IsMatch(text, "凸字|凹字|刻字|凸出|刻[“\\\"]", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            var literals = CollectAndCover("[“\\\"](?<text>[^”\\\"]{1,32})[”\\\"]");
            // The raised wording chooses which relief labels are read and makes the relief
            // positive; recessed text gets a negative relief.
            var raised = Regex.IsMatch(text, "凸字|凸出|凸高", RegexOptions.CultureInvariant);
            var relief = ReadLabeledValue(raised ? "凸高|凸出高度|凸出|凸起高度|高出" : "刻深|深度|深|凹深");
            var textWidth = ReadLabeledValue("字宽|文字宽度");
            var textHeight = ReadLabeledValue("字高|文字高度");
            // The unit is optional here, unlike in Dimensions, so a bare triple is read as
            // millimetres.
            var boxes = CollectAndCover(@"(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<z>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)?");
            // With no selection the plate defaults to 60 × 25 × 3 mm; with one, the selected
            // object's size is used.
            double supportWidth = selected is null ? 60 : selected.Transform.Size.X;
            double supportDepth = selected is null ? 25 : selected.Transform.Size.Y;
            double supportThickness = selected is null ? 3 : selected.Transform.Size.Z;
            // An explicit plate size is taken only for a new model, and only when exactly one
            // triple is present.
            if (boxes.Count == 1 && scope == "newModel")
            {
                var dimensions = boxes[0]; var unit = Unit(dimensions.Groups["unit"].Value);
                supportWidth = Number(dimensions.Groups["x"].Value) * unit;
                supportDepth = Number(dimensions.Groups["y"].Value) * unit;
                supportThickness = Number(dimensions.Groups["z"].Value) * unit;
            }
            CollectAndCover("底板|平板|上表面|顶面|居中|凸字|凸出|凹字|刻字|刻|文字|字样|连接|一体|保持底板不贯穿|不贯穿底板");
            if (selected is not null) CollectAndCover("选中");
            // Needs one literal, a positive relief, and either a new model or a selected primitive
            // box with no mesh.
            if (literals.Count == 1 && relief is > 0 && (scope == "newModel" ||
                (selected is { ShapeKind: CadShapeKind.Box, MeshData: null })))
            {
                result.Add(new("text-plate", text, "hard", "text_plate", 1, "boolean", 0)
                {
                    Parameters = new Dictionary<string, double>
                    {
                        ["width"] = supportWidth, ["depth"] = supportDepth, ["thickness"] = supportThickness,
                        ["relief"] = raised ? relief.Value : -relief.Value,
                        ["textWidth"] = textWidth ?? Math.Min(40, supportWidth - 4),
                        ["textHeight"] = textHeight ?? Math.Min(12, supportDepth - 4)
                    }
                });
            }
        }
        else if (text.Contains("矩形", StringComparison.Ordinal) && text.Contains('槽'))
        {
            var boxes = CollectAndCover(@"(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<z>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)?");
            // The slot size is a pair of numbers written directly before the slot wording, with
            // its own optional unit.
            var slot = CollectAndCover(@"(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)?\s*矩形(?:贯穿)?槽");
            CollectAndCover("长方体|底板|中心|贯穿|开|在");
            // Built only for a new model with exactly one block triple and one slot pair;
            // otherwise only the unresolved marker is added.
            if (scope == "newModel" && boxes.Count == 1 && slot.Count == 1)
            {
                var block = boxes[0]; var cut = slot[0]; var unit = Unit(block.Groups["unit"].Value); var slotUnit = Unit(cut.Groups["unit"].Value);
                result.Add(new("rectangular-slot", text, "hard", "rectangular_slot", 1, "boolean", 0)
                {
                    Parameters = new Dictionary<string, double>
                    {
                        ["width"] = Number(block.Groups["x"].Value) * unit, ["depth"] = Number(block.Groups["y"].Value) * unit,
                        ["height"] = Number(block.Groups["z"].Value) * unit,
                        ["slotWidth"] = Number(cut.Groups["x"].Value) * slotUnit,
                        ["slotDepth"] = Number(cut.Groups["y"].Value) * slotUnit
                    }
                });
            }
        }
        else if (scope == "modifySelection" && selected is not null && text.Contains("把手", StringComparison.Ordinal))
        {
            // Cup facts come from the selected object; when ReadCupFacts returns null no
            // requirement is added, and the empty result becomes unresolved.
            var cup = GeometryRelationValidator.ReadCupFacts(selected);
            CollectAndCover("侧面|竖直|把手|上下连接|正体积连接|增加|添加|加|真实|已有|杯体|杯子|主体|选中|原件|材料|壁厚|底厚|内腔|顶部开口|开口|保留|保持|不变|不削弱|不填堵");
            // This requirement's kind is "preserve" rather than "hard", unlike the other relation
            // requirements.
            if (cup is not null) result.Add(new("cup-connection", text, "preserve", "additive_cup_connection", 1, "boolean", 0) { Parameters = cup });
        }
        else if (scope == "modifySelection" && selected is not null && Regex.IsMatch(text, "贯穿.*孔|通孔|孔.*贯穿", RegexOptions.CultureInvariant))
        {
            var diameter = ReadLabeledValue("孔径|直径|Ø|Φ|φ");
            var offsetX = ReadLabeledValue("局部X偏移|X偏移|沿局部X偏心");
            var offsetY = ReadLabeledValue("局部Y偏移|Y偏移|沿局部Y偏心");
            CollectAndCover("在|选中|物体|对象|长方体|基础件|导入件|中心|增加|添加|打|开|一个|沿局部Z轴|贯穿|圆孔|通孔|孔|保留旁边锁定件|保持其他对象不变");
            // Surface facts are requested only for a positive diameter; missing offsets default to
            // 0.
            var facts = diameter is > 0 ? GeometryRelationValidator.ReadHoleSurfaceFacts(selected, diameter.Value, offsetX ?? 0, offsetY ?? 0) : null;
            // The hole must be narrower than the smaller of the selection's X and Y sizes. On a 20
            // × 30 box, a diameter of 20 is rejected and 19.9 is accepted.
            if (diameter is > 0 && diameter < Math.Min(selected.Transform.Size.X, selected.Transform.Size.Y) && facts is not null)
                result.Add(new("source-hole", text, "hard", "source_round_hole", 1, "boolean", 0)
                {
                    Parameters = new Dictionary<string, double>(facts)
                    {
                        ["diameter"] = diameter.Value, ["offsetX"] = offsetX ?? 0, ["offsetY"] = offsetY ?? 0
                    }
                });
        }
        else if (scope == "modifySelection" && source.Procedural is { } proceduralState
            && Regex.IsMatch(text, "改为|改成|设为|变成|调整到|增加到", RegexOptions.CultureInvariant))
        {
            foreach (var parameter in proceduralState.Program.Parameters)
            {
                // Each parameter is matched by its escaped id or name. When the id or name
                // contains width, diameter or count terms, common Chinese synonyms are added as
                // aliases.
                var aliases = Regex.Escape(parameter.Id) + '|' + Regex.Escape(parameter.Name);
                var identityText = parameter.Id + ' ' + parameter.Name;
                if (Regex.IsMatch(identityText, "width|外宽|宽度", RegexOptions.IgnoreCase))
                    aliases += "|外宽|宽度";
                if (Regex.IsMatch(identityText, "diameter|孔径", RegexOptions.IgnoreCase))
                    aliases += "|孔径";
                if (Regex.IsMatch(identityText, "count|数量", RegexOptions.IgnoreCase))
                    aliases += "|阵列数量|数量";
                // Expects an alias, then a change verb, then a value with an optional unit.
                var changes = CollectAndCover("(?:" + aliases + ")\\s*(?:改为|改成|设为|变成|调整到|增加到)\\s*(?<value>\\d+(?:\\.\\d+)?)\\s*(?<unit>毫米|厘米|mm|cm)?");
                // Zero or several changes for one parameter are skipped, though any matches found
                // are already covered.
                if (changes.Count != 1)
                    continue;
                var change = changes[0];
                // The measure embeds the parameter id, and the value is scaled by Unit, so a
                // centimetre value is multiplied by 10.
                result.Add(new("parameter-" + parameter.Id, text, "hard", "parameter_value:" + parameter.Id,
                    Number(change.Groups["value"].Value) * Unit(change.Groups["unit"].Value), "parameter", 0));
            }
            CollectAndCover("把|将|保持|保留|壁厚|底厚|其他尺寸|其他指定尺寸|其余尺寸|不变|原有参数关系");
        }
        else
        {
            // Null tells the caller that no relation family applied.
            return null;
        }
        // Covered spans become spaces, then the relation filler words are stripped before the
        // residual check.
        var remaining = string.Concat(text.Select((c, i) => spans[i] ? ' ' : c));
        remaining = Regex.Replace(remaining, "请|帮我|帮忙|需要|创建|生成|做|一个|一块|模型|的|与|和|及|并且|并|在|上|为|是|给", "", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (result.Count == 0 || remaining.Any(c => !char.IsWhiteSpace(c) && !"，,。.;；:：、".Contains(c)))
            result.Add(new("unresolved-intent", instruction, "hard", "unresolved_user_intent", null, "semantic", null));
        return result.ToArray();
    }

    /// <summary>
    /// Rewrites common synonyms into the exact phrasings that the box-array and open-box parsers
    /// recognise. Capture uses the result only if it resolves fully.
    /// </summary>
    private static string NormalizeGeometryLanguage(string instruction)
    {
        // Courtesy and request prefixes are removed wherever they occur.
        var normalized = Regex.Replace(instruction,
            "请|帮我|帮忙|我想要|我需要",
            "", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        // Each phrase is replaced by its canonical form; several open-top wordings become the
        // open-box phrase so OpenBox can match them.
        normalized = normalized
            .Replace("外形尺寸", "外形", StringComparison.Ordinal)
            .Replace("顶部敞开", "开口盒", StringComparison.Ordinal)
            .Replace("中心距", "中心间距", StringComparison.Ordinal)
            .Replace("相邻中心相距", "中心间距", StringComparison.Ordinal)
            .Replace("沿X方向排列", "沿X轴排列", StringComparison.Ordinal)
            .Replace("独立实体", "独立长方体", StringComparison.Ordinal)
            .Replace("不要盖子", "开口盒", StringComparison.Ordinal)
            .Replace("顶上不封口", "开口盒", StringComparison.Ordinal);
        // An open-box instruction gets its size triple rewritten into labelled outer width, outer
        // depth and height, with millimetres assumed when no unit is given.
        if (OpenBox().IsMatch(normalized))
        {
            // For example, "外形 40×30×20" becomes "外宽40毫米，外深30毫米，高20毫米". The unit group, when
            // present, is repeated on each of the three values.
            normalized = Regex.Replace(normalized,
                @"(?:外形)?\s*(?<x>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<y>\d+(?:\.\d+)?)\s*[×xX*]\s*(?<z>\d+(?:\.\d+)?)\s*(?<unit>毫米|厘米|mm|cm)?",
                match => $"外宽{match.Groups["x"].Value}{(match.Groups["unit"].Success ? match.Groups["unit"].Value : "毫米")}，外深{match.Groups["y"].Value}{(match.Groups["unit"].Success ? match.Groups["unit"].Value : "毫米")}，高{match.Groups["z"].Value}{(match.Groups["unit"].Success ? match.Groups["unit"].Value : "毫米")}",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            // Box nouns are removed so they do not stay behind as residual text in CaptureOpenBox.
            normalized = normalized.Replace("盒子", "", StringComparison.Ordinal).Replace("盒体", "", StringComparison.Ordinal);
            // A bare wall or bottom thickness followed by a delimiter or the end of the text gets
            // millimetres appended: "壁厚2，" becomes "壁厚2毫米，".
            normalized = Regex.Replace(normalized,
                @"(壁厚|底厚)(\d+(?:\.\d+)?)(?![\d.])(?=\s*[,，；;。]|$)", "$1$2毫米",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
        return normalized;
    }

    /// <summary>
    /// Parses cylinder, straight-cup, D-hole and top-dimple instructions clause by clause. Capture
    /// appends to the instance's sections and requirements, so each instance serves one Capture
    /// call.
    /// </summary>
    private sealed class AxialParser
    {
        private string _text;
        private bool _allowDefaultFrame;
        /// <summary>
        /// A signed decimal number, used for the direction angle and in LengthValue.
        /// </summary>
        private const string Numeric = @"[-+]?[0-9]+(?:\.[0-9]+)?";
        /// <summary>
        /// Connective, signed value and optional unit. When the unit is missing, Read falls back to
        /// _defaultUnit.
        /// </summary>
        private const string LengthValue = @"\s*(?:为|是|[:：=])?\s*(?<value>[-+]?[0-9]+(?:\.[0-9]+)?)\s*(?<unit>毫米|厘米|mm|cm)?";
        private const string Cylinder = @"圆柱(?:体|形)?|\bcylinder\b";
        private const string CupShape = @"(?:直筒|直圆筒|圆筒)(?:开口)?(?:杯体|杯)|\bstraight\s+(?:cylindrical\s+)?cup\b";
        /// <summary>
        /// Also matches D directly followed by a number, so a D-style diameter counts as D-hole
        /// wording.
        /// </summary>
        private const string DHole = @"D\s*(?:形\s*)?(?:贯穿\s*)?孔|D\s*[-+]?\d";
        private const string Dimples = @"凹孔|凹点|凹坑|\bdimples?\b|\brecesses?\b";
        /// <summary>
        /// Tolerances in millimetres for lengths and in degrees for angles.
        /// </summary>
        private const double LengthTolerance = 0.05;
        private const double AngleTolerance = 0.1;
        /// <summary>
        /// Mask over the whole instruction; Mark converts section-relative match positions into
        /// absolute ones.
        /// </summary>
        private readonly bool[] _covered;
        private readonly List<CadEnhancedRequirement> _requirements;
        private readonly List<Section> _sections;
        /// <summary>
        /// Set by any ambiguity or invalid value; once true, it cannot be cleared during Capture.
        /// </summary>
        private bool _unknown;
        /// <summary>
        /// Millimetres unless a unit declaration appears; the last declaration wins.
        /// </summary>
        private double _defaultUnit;

        public AxialParser(string instruction, bool allowDefaultDesignFrame)
        {
            _text = instruction;
            _allowDefaultFrame = allowDefaultDesignFrame;
            _covered = new bool[_text.Length];
            _requirements = [];
            _sections = [];
            _defaultUnit = 1;
        }

        /// <summary>
        /// Routes an instruction here when any cylinder, cup, D-hole or dimple keyword appears
        /// anywhere in it.
        /// </summary>
        internal static bool HasAxialSemantics(string text)
            => Matches(Cylinder, text).Count > 0 || Matches(CupShape, text).Count > 0
               || Matches(DHole, text).Count > 0 || Matches(Dimples, text).Count > 0;

        internal CadEnhancedRequirement[] Capture()
        {
            // Without a default frame the result is always unresolved, though measured
            // requirements are still returned.
            _unknown = !_allowDefaultFrame;
            var hasCup = Matches(CupShape, _text).Count > 0;
            var units = Matches(@"(?:单位|\bunits?)\s*[:：=]?\s*(?<unit>毫米|厘米|mm|cm)", _text);
            // More than one unit declaration is ambiguous, but each is still covered and the last
            // one sets the default.
            if (units.Count > 1) _unknown = true;
            foreach (Match match in units)
            {
                Mark(match.Index, match.Length);
                _defaultUnit = Unit(match.Groups["unit"].Value);
            }
            // The context carries over: a clause with no keyword of its own belongs to the
            // previous clause's feature. For example, diameter, height, D-hole and offset clauses
            // split as body, body, d, d.
            var context = "body";
            foreach (Match match in Matches(@"[^，,；;。\r\n]+", _text))
            {
                var hasDHole = Matches(DHole, match.Value).Count > 0;
                var hasDimples = Matches(Dimples, match.Value).Count > 0;
                var hasCylinder = Matches(Cylinder + "|" + CupShape, match.Value).Count > 0;
                // One clause naming two features, such as a cylinder and a D-hole, cannot be
                // assigned safely, so it marks intent unresolved.
                if ((hasDHole && hasDimples) || (hasCylinder && (hasDHole || hasDimples))) _unknown = true;
                // Dimples outrank D-holes, which outrank the body, when picking a clause's
                // context.
                context = hasDimples ? "dimples" : hasDHole ? "d" : hasCylinder ? "body" : context;
                _sections.Add(new(match.Index, match.Value, context));
            }

            var body = Sections("body");
            var hasCylinderShape = Consume(Cylinder + "|" + CupShape, body);
            var diameter = Length(@"(?:外直径|外径|外圆直径|直径|\bouter\s+diameter|\bdiameter)" + LengthValue, body);
            var height = Length(@"(?:高度|高|\bheight)" + LengthValue, body);
            // The body must name a cylinder or cup shape and give a positive diameter and height.
            if (!hasCylinderShape || diameter is not > 0 || height is not > 0) _unknown = true;
            // The frame runs from 0 up to the height along world Z; with no height it has no
            // maximum key.
            var frame = Frame(height);
            // Body requirements quote the whole instruction rather than a clause.
            if (hasCylinderShape) Add(_text, "outer_shape_cylinder", 1, "boolean", 0, frame);
            if (diameter is { } value) Add(_text, "outer_diameter", value, "mm", LengthTolerance, frame);
            if (height is { } cylinderHeight) Add(_text, "bbox.z", cylinderHeight, "mm", LengthTolerance, frame);
            if (hasCup) CaptureCup(body, diameter, height, frame);
            // Feature parsers run only when at least one clause has that context, so SourceText
            // never sees an empty array.
            if (_sections.Any(section => section.Context == "d")) CaptureDHole(Sections("d"), height, frame);
            if (_sections.Any(section => section.Context == "dimples")) CaptureDimples(Sections("dimples"), height, frame);
            // Shared axis, centring and build-plate wording is covered in every section, whichever
            // feature it belongs to.
            Consume($@"(?:世界)?(?:Z\s*轴|Z\s*方向)|同心|中心|沿|轴向|放到打印平台上|放在打印平台上", _sections);
            // Keep delimiters residual-checkable: dropping them allowed glued child clauses to pass silently.
            var remaining = BasicSyntax().Replace(string.Concat(_text.Select((character, index) => _covered[index] ? ' ' : character)), "");
            // Connectives are stripped after BasicSyntax; the English ones are word-bounded.
            remaining = Regex.Replace(remaining, "要求|以及|并且|并|且|和|为|是|上|在|\\b(?:with|and|at|on|the|is)\\b", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Any number left uncovered, or residual text other than whitespace and the listed
            // punctuation, marks intent unresolved.
            if (Numbers().Matches(_text).Any(match => !_covered[match.Index]) || remaining.Any(character => !char.IsWhiteSpace(character) && character is not ',' and not '.' and not ':' and not ';' and not '、' and not '。' and not '，' and not '：' and not '；')) _unknown = true;
            if (_unknown || _requirements.Count == 0)
                _requirements.Add(new("unresolved-intent", _text, "hard", "unresolved_user_intent", null, "semantic", null));
            return [.. _requirements];
        }

        /// <summary>
        /// A D-hole needs one diameter, a signed flat offset smaller than the radius, a through
        /// wording and a body height. For example, diameter 8 with offset 3 passes, while offset 4
        /// does not.
        /// </summary>
        private void CaptureDHole(Section[] sections, double? height, Dictionary<string, double> frame)
        {
            var diameter = Length(@"D\s*" + LengthValue, sections);
            var namedDiameter = Length(@"(?:名义直径|公称直径|孔径|直径|\bdiameter)" + LengthValue, sections);
            // Giving the diameter both as a D value and as a named diameter is ambiguous; the D
            // value is kept.
            if (diameter is not null && namedDiameter is not null) _unknown = true;
            diameter ??= namedDiameter;
            var side = Length(@"(?:有符号)?(?:平边(?:距心|距圆心|到圆心|距中心|到中心|偏移量|偏移|偏置)|平偏)" + LengthValue, sections);
            // The flat's outward direction is an angle in degrees and defaults to 0 when not
            // given.
            var normal = Scalar(@"(?:平边(?:外法线)?|外法线)(?:方向|朝向|方位角)\s*(?:为|是|[:：=])?\s*(?<value>" + Numeric + @")\s*(?:度|°|deg)", sections);
            var direction = normal ?? 0;
            var through = Consume(@"贯穿(?:孔)?|\bthrough\b", sections);
            Consume(@"D\s*形?\s*孔|D\s*形|孔", sections);
            if (diameter is not > 0 || side is not { } offset || Math.Abs(offset) >= diameter.Value / 2
                || height is not > 0 || !through) _unknown = true;
            var parameters = new Dictionary<string, double>(frame);
            // The check section is taken at half the body height.
            if (height is { } value) parameters["section"] = value / 2;
            if (diameter is { } circle) parameters["featureRadius"] = circle / 2;
            if (side is { } flatOffset) parameters["featureFlatOffset"] = flatOffset;
            parameters["featureDirection"] = direction;
            parameters["measurementTolerance"] = LengthTolerance;
            parameters["directionTolerance"] = AngleTolerance;
            var text = SourceText(sections);
            if (diameter is { } width) Add(text, "d_hole_diameter", width, "mm", LengthTolerance, parameters);
            if (side is { } signedOffset) Add(text, "d_hole_flat_offset", signedOffset, "mm", LengthTolerance, parameters);
            Add(text, "d_hole_direction", direction, "deg", AngleTolerance, parameters);
            if (through) Add(text, "d_hole_through", 1, "boolean", 0, parameters);
        }

        /// <summary>
        /// Dimples need at least three of them, a positive array radius, opening diameter and
        /// depth, an explicit full-circle wording, and a depth smaller than the body height.
        /// </summary>
        private void CaptureDimples(Section[] sections, double? height, Dictionary<string, double> frame)
        {
            // The count is either a number followed by a counter word or a labelled count; both
            // alternatives use the same value group.
            var count = Scalar(@"(?<value>[0-9]+)\s*(?:个|处)|(?:数量|\bcount)\s*(?:为|是|[:：=])?\s*(?<value>[0-9]+)\s*(?:个|处)?", sections);
            var radius = Length(@"(?:阵列半径|分布半径|圆周半径|半径|\barray\s+radius)" + LengthValue, sections);
            var opening = Length(@"(?:开口直径|孔径|直径|\bdiameter)" + LengthValue, sections);
            var depth = Length(@"(?:深度|孔深|深|\bdepth)" + LengthValue, sections);
            var full = Consume(@"完整圆周|完整圆圈|整圆|全圆|(?:完整|全)?360\s*(?:度|°|deg)(?:圆周)?|\bfull\s+circle\b", sections);
            var flat = Consume(@"平底|\bflat[ -]bottom(?:ed)?\b", sections);
            Consume(@"顶部|顶面|圆形|均匀分布|均布|等间隔|分布|圆周|阵列|凹孔|凹点|凹坑|\bdimples?\b|\brecesses?\b", sections);
            if (count is not (>= 3) || radius is not > 0 || opening is not > 0 || depth is not > 0
                || !full || height is not > 0 || depth >= height) _unknown = true;
            var parameters = new Dictionary<string, double>(frame);
            // Dimples are measured on the top surface, at the body height.
            if (height is { } surface) parameters["surface"] = surface;
            var text = SourceText(sections);
            if (count is { } requested) Add(text, "top_dimple_count", requested, "count", 0, parameters);
            if (radius is { } distribution) Add(text, "top_dimple_radius", distribution, "mm", LengthTolerance, parameters);
            if (opening is { } diameter) Add(text, "top_dimple_open_diameter", diameter, "mm", LengthTolerance, parameters);
            if (depth is { } value) Add(text, "top_dimple_depth", value, "mm", LengthTolerance, parameters);
            // The full-circle wording is recorded as a 360 degree distribution.
            if (full) Add(text, "top_dimple_distribution", 360, "deg", AngleTolerance, parameters);
            if (flat) Add(text, "top_dimple_flat_bottom", 1, "boolean", 0, parameters);
        }

        /// <summary>
        /// A cup needs a positive wall and bottom thickness and an open-top wording, with two walls
        /// narrower than the diameter and the bottom thinner than the height. A null diameter or
        /// height makes those comparisons false, but the body check has already flagged that case.
        /// </summary>
        private void CaptureCup(Section[] sections, double? diameter, double? height, Dictionary<string, double> frame)
        {
            var wall = Length($@"(?:壁厚|\bwall\s+thickness){LengthValue}", sections);
            var bottom = Length($@"(?:底厚|底部厚度|\bbottom\s+thickness){LengthValue}", sections);
            var open = Consume($@"顶部敞开|顶面敞开|顶部开口|顶面开口|敞口|开口|\bopen(?:[ -]top)?\b", sections);
            if (wall is not > 0 || bottom is not > 0 || !open || wall * 2 >= diameter || bottom >= height)
                _unknown = true;
            var text = SourceText(sections);
            if (wall is { } value) Add(text, "cup_wall", value, "mm", LengthTolerance, frame);
            if (bottom is { } thickness) Add(text, "cup_bottom", thickness, "mm", LengthTolerance, frame);
            if (open) Add(text, "cup_open", 1, "boolean", 0, frame);
        }

        private Section[] Sections(string context) => [.. _sections.Where(section => section.Context == context)];
        /// <summary>
        /// Spans from the start of the first clause to the end of the last, so it can include
        /// clauses of other contexts in between. The array must not be empty.
        /// </summary>
        private string SourceText(Section[] sections) => _text[sections[0].Start..(sections[^1].Start + sections[^1].Text.Length)];

        /// <summary>
        /// Each call builds a fresh frame: centred at the origin, axis along world Z, up along Y,
        /// with a minimum of 0.
        /// </summary>
        private static Dictionary<string, double> Frame(double? height)
        {
            var frame = new Dictionary<string, double>
            {
                ["centerX"] = 0, ["centerY"] = 0, ["centerZ"] = 0,
                ["axisX"] = 0, ["axisY"] = 0, ["axisZ"] = 1,
                ["upX"] = 0, ["upY"] = 1, ["upZ"] = 0,
                ["minimum"] = 0
            };
            if (height is { } value) frame["maximum"] = value;
            return frame;
        }

        private double? Length(string pattern, Section[] sections) => Read(pattern, sections, length: true);
        private double? Scalar(string pattern, Section[] sections) => Read(pattern, sections, length: false);

        /// <summary>
        /// Every match in every section is covered, even when ambiguous, but only the first
        /// supplies the value. A length given as 2 in centimetres reads as 20; a bare 20 under a
        /// centimetre declaration reads as 200.
        /// </summary>
        private double? Read(string pattern, Section[] sections, bool length)
        {
            var matches = sections.SelectMany(section => Matches(pattern, section.Text).Select(match => (section, match))).ToArray();
            if (matches.Length == 0) return null;
            if (matches.Length != 1) _unknown = true;
            foreach (var (section, match) in matches) Mark(section.Start + match.Index, match.Length);
            var first = matches[0].match;
            var value = Number(first.Groups["value"].Value);
            if (length) value *= first.Groups["unit"].Success ? Unit(first.Groups["unit"].Value) : _defaultUnit;
            // A non-finite parse, such as from an overlong digit string, marks intent unresolved
            // and yields no value.
            if (!double.IsFinite(value)) { _unknown = true; return null; }
            return value;
        }

        /// <summary>
        /// Covers every match in every given section and reports whether any was found.
        /// </summary>
        private bool Consume(string pattern, IEnumerable<Section> sections)
        {
            var found = false;
            foreach (var section in sections) foreach (Match match in Matches(pattern, section.Text)) { Mark(section.Start + match.Index, match.Length); found = true; }
            return found;
        }

        private void Mark(int start, int length) => Array.Fill(_covered, true, start, length);

        /// <summary>
        /// Each requirement gets its own copy of the parameters, so later changes to a shared frame
        /// do not leak into it.
        /// </summary>
        private void Add(string text, string measure, double expected, string units, double tolerance, Dictionary<string, double> parameters)
            => _requirements.Add(new("requirement-" + _requirements.Count, text, "hard", measure, expected, units, tolerance)
                { Parameters = new Dictionary<string, double>(parameters) });

        /// <summary>
        /// Case-insensitive matching with the non-backtracking engine and a one-second timeout.
        /// </summary>
        private static MatchCollection Matches(string pattern, string text)
            => Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));

        /// <summary>
        /// Start is the clause's absolute position in the instruction, so match indexes within Text
        /// can be mapped back onto the covered mask.
        /// </summary>
        private sealed record Section(int Start, string Text, string Context);
    }
}
