/*
 * Builds the user-facing text for the cookie-cutter editor and prepares glyph outlines for its
 * lettering. CommitCookieCutterSvgImportAsync applies an SVG import: it snapshots the current
 * values, evaluates the changed values on a worker thread and repeats until the values have not
 * moved during the await, then records a notice and writes the changes. The static helpers try a
 * resource key through TemplateUiText.Resolve first, then fall back to phrase tables or definition
 * names. Text outlines are cached under _ccsTextGate at two levels, bundles and shaped outlines,
 * and each cache is emptied outright once it grows past its limit.
 */
namespace Brinelor.Desktop.App.ViewModels
{
    using Controls;
    using Brinelor.Desktop.App.Services;
    using TorviNia.Core.Templates;
    using TorviNia.Geometry.Templates.CookieCutter;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        (
            long Serial,
            string File,
            string SourceId,
            string Source)? _ccsImport;
        (
            long Serial,
            string Role,
            long Ticket)? _ccsAdopt;
        /// <summary>
        /// Bumped elsewhere; CommitCookieCutterSvgImportAsync copies it into
        /// _ccsImportCommittedSerial once an import gets past its ownership checks.
        /// </summary>
        long _ccsImportSerial;
        long _ccsImportCommittedSerial;
        (
            PpNoticeKind Kind,
            Func<string> Text,
            string Role)? _ccsImportNote;

        /// <summary>
        /// The owned callback is checked after every await; once it returns false, drop runs and
        /// the method returns without adding the source, clearing pending import state or writing
        /// values.
        /// </summary>
        async Task CommitCookieCutterSvgImportAsync(
            string name,
            string role,
            string source,
            string id,
            CookieCutterSvgRoleResult result,
            CookieCutterSvgAdoption adopt,
            Func<bool> owned,
            Action drop)
        {
            Dictionary<string, TemplateParameterValue> before;
            Dictionary<string, TemplateParameterValue> changes;
            CookieCutterEvaluation evaluation;
            // The evaluation awaits on a worker thread, and the values can change in the meantime.
            // The loop rebuilds the changes from a fresh snapshot until the canonical form of the
            // values after the await equals the snapshot they were built from. This keeps the
            // written changes and the evaluation based on the current values.
            do
            {
                before = CookieCutterValues();
                changes = CookieCutterSvgChanges(before, role, id, name, result, adopt);
                CookieCutterInputs inputs = CookieCutterInputsSync(
                    CookieCutterParameterResolver.Apply(before, changes));
                CookieCutterDevice device = CookieCutterCurrentDevice();
                // EvaluateCached runs off the calling thread with CancellationToken.None, so a
                // stale pass cannot be cancelled and is only discarded by the ownership check or
                // the loop test.
                evaluation = await System.Threading.Tasks.Task.Run(
                    () => CookieCutterEvaluator.EvaluateCached(
                        inputs, device, System.Threading.CancellationToken.None));

                // Ownership is checked before the loop condition, so a lost import never reaches
                // the comparison or any later state change.
                if (!owned())
                {
                    drop();
                    return;
                }
            }
            while (CookieCutterParameterResolver.Canonical(
                       CookieCutterValues()) != CookieCutterParameterResolver
                    .Canonical(before));

            // From here on, the import counts as committed: the source is recorded, the serial is
            // stamped, and the pending import and adoption tuples are cleared before the notice is
            // built.
            AddCookieCutterSvgSource(source);
            _ccsImportCommittedSerial = _ccsImportSerial;
            _ccsImport = null;
            _ccsAdopt = null;
            // A still-pending evaluation counts as valid, so the notice is Info rather than
            // Warning until a finished evaluation reports a problem.
            bool valid = evaluation.IsValid || evaluation.Pending;
            string roleName = CadTexts[
                "Design.CookieCutter.Import.Role." + role];
            // Only the adopted message uses this count of entries in the read's Loss list.
            int dropped = result.Read.Loss.Count;
            string widthText = CookieCutterSvgWidthText(result);
            // When CookieCutterSvgWidthText returns null, no suffix is added. Otherwise the suffix
            // is the localized clause separator followed by the width text.
            string widths = widthText == null
                ? ""
                : CadTexts[
                      "Design.CookieCutter.Arg.ClauseSeparator"] + widthText;
            // The notice is stored as a delegate, so CadTexts.Format runs each time the text is
            // read rather than once here. An invalid result takes priority over adoption, and
            // adoption takes priority over the plain valid message.
            Func<string> text = !valid
                ? () => CadTexts.Format(
                    "Design.CookieCutter.Import.Invalid",
                    roleName, name) + widths
                : adopt != null
                    ? () => CadTexts.Format(
                        "Design.CookieCutter.Import.Adopted",
                        roleName, name, dropped) + widths
                    : () => CadTexts.Format(
                        "Design.CookieCutter.Import.Valid",
                        roleName, name) + widths;
            // Both _ccsImportNote and _ccsNote share the same delegate; the import note also
            // carries the role it belongs to.
            _ccsImportNote = (valid ? PpNoticeKind.Info : PpNoticeKind.Warning, text, role);
            _ccsNote = text;

            // If the write fails, only _ccsNote is cleared; _ccsImportNote and the committed
            // serial stay set before RefreshCookieCutterImportState runs.
            if (!WriteCookieCutterContent(changes, "import"))
            {
                _ccsNote = null;
            }
            RefreshCookieCutterImportState();
        }

        /// <summary>
        /// When true, CookieCutterTextAsync skips font lookup and uses saved outlines only. The
        /// flag is also part of the text cache key, as "u" or "a".
        /// </summary>
        internal bool CookieCutterFontsUnavailable
        {
            get;
            set;
        }

        static string CookieCutterResolve(string key, string fallback) =>
            TemplateUiText.Resolve(key, fallback);

        /// <summary>
        /// The template comes from the resource key for the phrase, falling back to the Phrases
        /// entry and then to the key itself. Each argument goes through CookieCutterArgumentText
        /// before invariant-culture formatting; a template "{0} mm" with argument "3" gives "3 mm"
        /// when "3" has no phrase entry.
        /// </summary>
        static string CookieCutterPhraseText(
            string key,
            IReadOnlyList<string> args)
        {
            string template = CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey(key),
                CookieCutterParameterResolver.Phrases.TryGetValue(
                    key,
                    out string phrase) ? phrase : key);

            // With no arguments, the template is returned unformatted, so literal braces in it are
            // never parsed.
            if (args.Count == 0)
            {
                return template;
            }
            // A malformed template, or one referring to more placeholders than there are
            // arguments, throws FormatException, and the raw template is shown instead.
            try
            {
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    template,
                    args
                        .Select(arg => (object)CookieCutterArgumentText(arg))
                        .ToArray());
            }
            catch (FormatException)
            {
                return template;
            }
        }

        internal static string CookieCutterChoiceName(
            string field,
            string value)
        {
            // Each field has its own phrase prefix; field "mt" with value "x" looks up "mt.x", and
            // any value without an entry falls back to itself. Pose fields take their names from
            // the template definition, and unknown fields use the raw value.
            string fallback = field switch
            {
                "mt" => CookieCutterParameterResolver.Phrases
                    .GetValueOrDefault("mt." + value, value),
                "o.src" => CookieCutterParameterResolver.Phrases
                    .GetValueOrDefault("src." + value, value),
                "i.src" => CookieCutterParameterResolver.Phrases
                    .GetValueOrDefault("isrc." + value, value),
                "t.f" => CookieCutterParameterResolver.Phrases
                    .GetValueOrDefault("font." + value, value),
                "m.src" or "sp.src" or "ob.src" => CookieCutterParameterResolver
                    .Phrases.GetValueOrDefault("refsrc." + value, value),
                "pr.who" => CookieCutterParameterResolver.Phrases
                    .GetValueOrDefault("who." + value, value),
                "out.cpose" => CookieCutterTemplateDefinition.PoseName(
                    "cutter",
                    value),
                "out.spose" => CookieCutterTemplateDefinition.PoseName(
                    "stamp",
                    value),
                _ => value
            };

            // A resource for the choice built from the automation prefix, field and value
            // overrides every fallback above.
            return CookieCutterResolve(
                TemplateUiText.ChoiceKey(
                    CookieCutterSettingsPresentation.Definition.AutomationPrefix,
                    field,
                    value),
                fallback);
        }

        /// <summary>
        /// The id is reduced to its base first, so variants of a field share one label.
        /// </summary>
        string CookieCutterFieldLabel(string id)
        {
            id = CookieCutterTemplateDefinition.BaseOf(id);
            // With no panel, the null-conditional yields null, not true, so the resource and
            // resolver label are used. A field that is present in the panel uses its own label.
            return _ccsPanel?.Fields.TryGetValue(id, out TemplateSettingsFieldViewModel field) == true
                ? field.Label
                : CookieCutterResolve(
                    TemplateUiText.FieldKey(
                        CookieCutterSettingsPresentation.Definition.AutomationPrefix,
                        id),
                    CookieCutterParameterResolver.Label(id));
        }

        internal static string CookieCutterRoleName(string role)
        {
            return CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey("role." + role),
                CookieCutterTemplateDefinition.RoleName(role));
        }

        /// <summary>
        /// Three levels: the "Template.Preset.&lt;lower-case id&gt;.Name" resource, then the
        /// resolver's "preset.&lt;id&gt;.name" resource with the id in its original case, then the
        /// definition's preset name.
        /// </summary>
        static string CookieCutterPresetName(string presetId)
        {
            return CookieCutterResolve(
                "Template.Preset." + presetId.ToLowerInvariant() + ".Name",
                CookieCutterResolve(
                    CookieCutterParameterResolver.ResourceKey(
                        "preset." + presetId + ".name"),
                    CookieCutterTemplateDefinition.PresetName(presetId)));
        }

        static string CookieCutterLibraryName(string key)
        {
            return CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey(
                    CookieCutterParameterResolver.LibraryNameKey(key)),
                CookieCutterParameterResolver.LibraryName(key));
        }

        static string CookieCutterLibraryGroupName(string group)
        {
            return CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey(
                    CookieCutterParameterResolver.LibraryGroupKey(group)),
                group);
        }

        static string CookieCutterLayerName(string key)
        {
            return CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey("lay." + key),
                CookieCutterParameterResolver.Phrases.GetValueOrDefault(
                    "lay." + key,
                    key));
        }

        /// <summary>
        /// Both delegate rounding and formatting to CookieCutterParameterResolver.R, with two or
        /// three decimals.
        /// </summary>
        static string CcsMm(double value) =>
            CookieCutterParameterResolver.R(value, 2);

        static string CcsMm3(double value) =>
            CookieCutterParameterResolver.R(value, 3);

        /// <summary>
        /// Uses only the first three entries; a list shorter than three yields "—" rather than
        /// throwing.
        /// </summary>
        static string CcsT3(IReadOnlyList<double> size) =>
            size.Count >= 3 ? $"{CcsMm(size[0])} × {CcsMm(size[1])} × {CcsMm(size[2])} mm" : "—";

        /// <summary>
        /// Same as CcsT3 for two dimensions; extra entries are ignored and a shorter list gives
        /// "—".
        /// </summary>
        static string CcsT2(IReadOnlyList<double> size) =>
            size.Count >= 2 ? CcsMm(size[0]) + " × " + CcsMm(size[1]) + " mm" : "—";

        /// <summary>
        /// Returns null when the piece cannot be fully localized; CookieCutterArgumentText turns
        /// that into the raw piece.
        /// </summary>
        internal static string CookieCutterArgument(string piece)
        {
            if (string.IsNullOrEmpty(piece))
            {
                return null;
            }

            // An exact phrase-index match wins before any splitting, so a phrase that happens to
            // contain a separator is kept whole.
            if (CookieCutterPhraseIndex.Value.TryGetValue(
                    piece,
                    out string exact))
            {
                return CookieCutterResolve(exact, piece);
            }

            // Separators are tried in this order: clause, then reading, then list. The first
            // separator whose parts are all known decides the result. For "a · b" with both parts
            // indexed, the result is the resolved "a", the localized reading separator and the
            // resolved "b".
            foreach ((string Separator, string Key) in new[]
                     {
                         ("；", "Design.CookieCutter.Arg.ClauseSeparator"),
                         (" · ", "Design.CookieCutter.Arg.ReadingSeparator"),
                         ("、", "Design.CookieCutter.Arg.ListSeparator")
                     })
            {
                if (!piece.Contains(Separator, StringComparison.Ordinal))
                {
                    continue;
                }

                // StringSplitOptions.None keeps empty parts, and they must be indexed like any
                // other part.
                string[] pieces = piece.Split(
                    Separator,
                    StringSplitOptions.None)
                    .Select(part => CookieCutterPhraseIndex.Value
                        .TryGetValue(part, out string key)
                        ? CookieCutterResolve(key, part)
                        : null)
                    .ToArray();
                // If one part is unknown, this separator is abandoned and the next one is tried on
                // the whole piece.
                if (pieces.All(part => part != null))
                {
                    return string.Join(
                        CookieCutterResolve(Key, Separator),
                        pieces);
                }
            }

            return null;
        }

        internal static string CookieCutterArgumentText(string piece) =>
            CookieCutterArgument(piece) ?? piece;

        /// <summary>
        /// The structured phrase key with its arguments is preferred. The free-form message is used
        /// only when Phrases has no such key. Throws on a null issue.
        /// </summary>
        internal static string CookieCutterIssueText(
            CookieCutterIssue issue)
        {
            ArgumentNullException.ThrowIfNull(issue);

            return CookieCutterParameterResolver.Phrases.ContainsKey(issue.PhraseKey)
                ? CookieCutterPhraseText(
                    issue.PhraseKey,
                    issue.Args)
                : CookieCutterArgumentText(issue.Message);
        }

        static string CookieCutterIssueTextOf(
            string code,
            string message)
        {
            return CookieCutterArgumentText(message);
        }

        string CookieCutterFieldIssueText(
            string code,
            string message)
        {
            // Codes starting with "geometry:" are localized by the panel. The raw message is shown
            // when the panel is absent or returns null. Other codes, including a null code, go
            // through the argument phrase index.
            return code?.StartsWith("geometry:", StringComparison.Ordinal) == true
                ? _ccsPanel?.LocalizeIssue(code, message) ?? message
                : CookieCutterIssueTextOf(code, message);
        }

        internal static string CookieCutterStatusWord(
            CookieCutterStatus status,
            string key)
        {
            // A non-empty explicit Word entry wins. Otherwise the "st.<value>" resource is used,
            // with a missing value treated as "unknown", and CookieCutterStatusBuilder.Word is the
            // final fallback.
            return status.Word.TryGetValue(key, out string word) && word.Length > 0
                ? CookieCutterArgumentText(word)
                : CookieCutterResolve(
                    CookieCutterParameterResolver.ResourceKey(
                        "st." + status.Value.GetValueOrDefault(key, "unknown")),
                    CookieCutterStatusBuilder.Word(status, key));
        }

        internal static string CookieCutterStatusText(
            CookieCutterStatus status,
            string key)
        {
            string word = CookieCutterStatusWord(status, key);
            // The limit suffix is added only when a non-empty Lim entry exists and the value is
            // neither "off" nor "unknown". A key with no value at all still counts as limited,
            // because null matches neither string.
            bool limited = status.Lim.TryGetValue(
                               key,
                               out string lim) &&
                           lim.Length > 0 &&
                           status.Value.GetValueOrDefault(key) is not ("off" or "unknown");
            return limited
                ? UiTexts.Format(
                    "Design.CookieCutter.Status.Lim",
                    word,
                    CookieCutterArgumentText(lim))
                : word;
        }

        internal static string CookieCutterStatusLine(
            CookieCutterStatus status,
            IReadOnlyList<string> keys = null)
        {
            // Keys default to CookieCutterStatus.LineKeys, and keys the status lacks are skipped.
            // Each item pairs the layer name with the bare word, without the limit text, and items
            // are joined by the localized reading separator.
            return string.Join(
                UiTexts["Design.CookieCutter.Arg.ReadingSeparator"],
                (keys ?? CookieCutterStatus.LineKeys)
                    .Where(status.Has)
                    .Select(k => UiTexts.Format(
                        "Design.CookieCutter.Status.Item",
                        CookieCutterLayerName(k),
                        CookieCutterStatusWord(status, k))));
        }

        internal static string CookieCutterStatusDetail(
            CookieCutterStatus status,
            string key)
        {
            // An empty or missing reason gives the plain status text, which still includes any
            // limit from CookieCutterStatusText.
            string why = status.Why.TryGetValue(
                             key,
                             out string reason) && reason.Length > 0
                ? CookieCutterArgumentText(reason)
                : "";
            return why.Length > 0
                ? UiTexts.Format(
                    "Design.CookieCutter.Status.Why",
                    CookieCutterStatusText(status, key),
                    why)
                : CookieCutterStatusText(status, key);
        }

        internal static string CookieCutterEvidenceText(
            CookieCutterEvidence evidence,
            bool full = true)
        {
            ArgumentNullException.ThrowIfNull(evidence);

            // The label resource is keyed by kind and state, for example "rec.<kind>.<state>", and
            // falls back to RecordLabel called with false.
            string label = CookieCutterResolve(
                CookieCutterParameterResolver.ResourceKey(
                    "rec." + evidence.Kind + "." + evidence.State),
                CookieCutterParameterResolver.RecordLabel(
                    evidence,
                    false));
            // With full set to false, the reason is never computed, so only the label is returned.
            string why = full
                ? CookieCutterParameterResolver.RecordWhy(evidence)
                : "";
            return why.Length > 0
                ? UiTexts.Format(
                    "Design.CookieCutter.Evidence.LabelWhy",
                    label,
                    CookieCutterArgumentText(why))
                : label;
        }

        void SetCookieCutterSavedOutlines(
            IReadOnlyDictionary<string, TemplateTextOutline> outlines)
        {
            // Copies into a new ordinal dictionary, so later changes to the caller's dictionary do
            // not affect it; null becomes empty.
            _ccsSavedOutlines = outlines == null
                ? new Dictionary<
                    string,
                    TemplateTextOutline>(StringComparer.Ordinal)
                : new Dictionary<
                    string,
                    TemplateTextOutline>(outlines, StringComparer.Ordinal);
            // Keys are sorted ordinally, so the same outlines give the same digest in any
            // insertion order. "-" marks the empty set; two entries give a string like
            // "main:<hash>,slotA:<hash>".
            _ccsSavedDigest = _ccsSavedOutlines.Count == 0
                ? "-"
                : string.Join(
                    ",",
                    _ccsSavedOutlines
                        .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => pair.Key + ":" +
                                        CadTemplateInstance.Hash(pair.Value)));
            // Bundles are keyed partly by this digest, so earlier entries are dropped when the
            // saved outlines change.
            lock (_ccsTextGate)
            {
                _ccsTextCache.Clear();
            }
        }

        string CookieCutterTextKey(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // For example, font "serif", text "AB", fonts available and no saved outlines give
            // "serif|AB|a|-".
            return CookieCutterParameterResolver.Font(values) + "|" +
                   CookieCutterParameterResolver.TextSource(values) + "|" +
                   (CookieCutterFontsUnavailable ? "u" : "a") + "|" +
                   _ccsSavedDigest;
        }

        /// <summary>
        /// A synchronous lookup only; it never shapes. Null means text is off, the key is absent,
        /// or a null bundle was cached for invalid text.
        /// </summary>
        CookieCutterTextBundle CookieCutterTextCached(
            IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            if (!CookieCutterParameterResolver.TextOn(values))
            {
                return null;
            }
            string key = CookieCutterTextKey(values);
            lock (_ccsTextGate)
            {
                return _ccsTextCache.TryGetValue(
                    key,
                    out CookieCutterTextBundle bundle) ? bundle : null;
            }
        }

        /// <summary>
        /// On a miss, the bundle is built with shaping when a face is found. Without a face, it
        /// uses saved outlines or a bundle listing every glyph as missing. Every outcome, including
        /// null, is cached under the key computed on entry.
        /// </summary>
        async Task<CookieCutterTextBundle> CookieCutterTextAsync(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            CancellationToken token)
        {
            if (!CookieCutterParameterResolver.TextOn(values))
            {
                return null;
            }
            string key = CookieCutterTextKey(values);
            lock (_ccsTextGate)
            {
                if (_ccsTextCache.TryGetValue(
                        key,
                        out CookieCutterTextBundle cached))
                {
                    return cached;
                }
            }

            string text = CookieCutterParameterResolver.TextSource(values);
            string font = CookieCutterParameterResolver.Font(values);
            string family = CookieCutterTemplateDefinition.FontFamily(font);
            List<System.Text.Rune> runes = text.EnumerateRunes().ToList();
            // Length is counted in runes, so a surrogate pair counts once. Empty text, more than
            // 32 runes, or any control character gives a cached null.
            if (runes.Count == 0 || runes.Count > 32 ||
                text.Any(char.IsControl))
            {
                return Cache(null);
            }

            // Sorted ordinally so the reference slots are shaped in a fixed order.
            List<string> classes = runes
                .Select(CookieCutterTemplateDefinition.ReferenceClass)
                .Distinct()
                .Order(StringComparer.Ordinal)
                .ToList();
            DesktopTemplateFontFace face = CookieCutterFontsUnavailable ? null : await CookieCutterFaceAsync(font, token);
            if (face != null)
            {
                // Only distinct non-whitespace runes are checked for coverage. Any gap yields a
                // bundle that lists the missing runes and has no outlines.
                string[] missing = runes
                    .Where(r => !char.IsWhiteSpace((char)r.Value))
                    .Select(r => r.ToString())
                    .Distinct()
                    .Where(r => !DesktopTemplateFontService.Covers(face, r))
                    .ToArray();
                if (missing.Length > 0)
                {
                    return Cache(new CookieCutterTextBundle(new CookieCutterTextInput(null,
                            Array.Empty<TemplateTextOutline>(), missing, false),
                        new Dictionary<string,
                            TemplateTextOutline>(StringComparer.Ordinal)));
                }

                // The full text is shaped as "main", and each reference class adds one slot shaped
                // from that slot's reference text.
                Dictionary<string, TemplateTextOutline> outlines = new(StringComparer.Ordinal) {
                    ["main"] = await CookieCutterShapeAsync(face, font, text, token) };
                foreach (string role in classes)
                {
                    string slot = CookieCutterTemplateDefinition.ReferenceSlot(role);
                    outlines[slot] = await CookieCutterShapeAsync(face, font,
                        CookieCutterTemplateDefinition.ReferenceText(slot), token);
                }
                return Cache(new CookieCutterTextBundle(
                    CookieCutterTextInput.FromOutlines(outlines), outlines));
            }

            // Without a face, saved outlines are reused only if the saved "main" has the same text
            // and font family and every slot the text needs is saved. Only those slots are copied.
            IReadOnlySet<string> slots = CookieCutterTemplateDefinition.TextSlots(text);
            if (_ccsSavedOutlines.TryGetValue(
                    "main",
                    out TemplateTextOutline saved) && saved.Text == text &&
                saved.Font.Family == family && slots.All(_ccsSavedOutlines.ContainsKey))
            {
                Dictionary<string, TemplateTextOutline> selected = slots.ToDictionary(
                    s => s, s => _ccsSavedOutlines[s], StringComparer.Ordinal);
                return Cache(new CookieCutterTextBundle(
                    CookieCutterTextInput.FromOutlines(selected), selected));
            }
            // No face and no matching saved outlines: every distinct non-whitespace rune is
            // reported missing.
            return Cache(new CookieCutterTextBundle(new CookieCutterTextInput(null,
                    Array.Empty<TemplateTextOutline>(),
                    [.. runes.Where(r => !System.Text.Rune.IsWhiteSpace(r))
                        .Select(r => r.ToString()).Distinct()],
                    false),
                new Dictionary<string,
                    TemplateTextOutline>(StringComparer.Ordinal)));

            // The cache is emptied once it holds more than 64 entries, so it peaks at 65. Storing
            // runs after the awaits, still under the entry-time key.
            CookieCutterTextBundle Cache(CookieCutterTextBundle bundle)
            {
                lock (_ccsTextGate)
                {
                    if (_ccsTextCache.Count > 64)
                    {
                        _ccsTextCache.Clear();
                    }
                    _ccsTextCache[key] = bundle;
                }
                return bundle;
            }
        }

        /// <summary>
        /// Lookup and store each take the lock, but shaping happens outside it. Two concurrent
        /// misses for the same font and text can both shape, and the later store replaces the
        /// earlier one.
        /// </summary>
        async Task<TemplateTextOutline> CookieCutterShapeAsync(
            DesktopTemplateFontFace face,
            string font,
            string text,
            CancellationToken token)
        {
            (string Font, string Text) key = (font, text);
            lock (_ccsTextGate)
            {
                if (_ccsOutlineCache.TryGetValue(
                        key,
                        out TemplateTextOutline cached))
                {
                    return cached;
                }
            }
            TemplateTextOutline outline = await _nameplateFonts.ShapeRunesAsync(
                face,
                text,
                32,
                token);

            lock (_ccsTextGate)
            {
                // The cache is emptied once it holds more than 256 entries, so it peaks at 257.
                if (_ccsOutlineCache.Count > 256)
                {
                    _ccsOutlineCache.Clear();
                }
                _ccsOutlineCache[key] = outline;
            }
            return outline;
        }

        async Task<DesktopTemplateFontFace> CookieCutterFaceAsync(string font, CancellationToken token)
        {
            // The face must match both the style index and the family that the definition maps the
            // font to. The index depends only on whether the font is "serif", and null is returned
            // when the catalog has no such face.
            int index = font == "serif" ? -2 : -1;
            var catalog = await _nameplateFonts.GetCatalogAsync(token);
            return catalog.FirstOrDefault(f => f.StyleIndex == index &&
                f.Family == CookieCutterTemplateDefinition.FontFamily(font));
        }

        void ImportCookieCutterTrace()
        {
            // The task is discarded, so the caller does not wait for it and its exceptions are not
            // observed here.
            _ = ImportCookieCutterTraceAsync();
        }
    }
}
