/*
 * Rebuilds the nameplate template instance from the current parameter values. It validates the
 * geometry parameters, reshapes the outline text only when the text or font face changed, picks a
 * pattern, generates geometry on the thread pool, and prepares a document candidate through the
 * session. A ticket from BeginBuild ties each run to one edit revision. The result or error is
 * applied only while the edit, the document and that ticket are still current. An accepted build
 * either commits or shows a preview, and the time of each phase is stored in
 * LastTemplateBuildTimings.
 */
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    async Task RebuildNameplateAsync()
    {
        var settings = TemplateSettings; var edit = _nameplateEdit;
        // Returns before any state changes while draft errors exist, so IsBuilding and the status
        // keep their previous values.
        if (settings is null || edit is null || edit.DraftErrors.Count > 0) return;
        // Cancels _nameplateDelay, if set, before the values are read for this build.
        _nameplateDelay?.Cancel(); var values = NameplateValues();
        var outlineText = ((TorviNia.Core.Templates.TemplateTextValue)values["text"]).Value;
        // The ticket is later checked by TryAccept, TryFail and the finally block, and the token
        // is passed to every awaited step of this run.
        var (ticket, token) = edit.BeginBuild(TorviNia.Core.Templates.CadTemplateInstance.Hash(values)); settings.IsBuilding = true;
        settings.SetStatusResource("Nameplate.Ui.Building"); UpdateNameplateEligibility();
        var timings = new Dictionary<string, double>(); var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // fontIdentity is skipped here because it is written only after shaping, so a bad
            // geometry value fails before any font work.
            var geometryValidation = TorviNia.Core.Templates.NameplateParameterResolver.Resolve(values).Issues.FirstOrDefault(i => i.ParameterId != "fontIdentity");
            if (geometryValidation is not null) throw new TorviNia.Geometry.Templates.NameplateGenerationException(geometryValidation.ParameterId, geometryValidation.Message, "C-F01");
            var outline = _nameplateOutline; var fontFace = _nameplateFace;
            // Shaping runs only with a selected face and a changed text or face. With the same
            // text and the face last accepted, the cached outline is reused.
            if (fontFace is not null && (outline?.Text != outlineText || fontFace != _nameplateResolvedFace))
            {
                try { outline = await _nameplateFonts.ShapeAsync(fontFace, outlineText, token); }
                catch (Brinelor.Desktop.App.Services.TemplateFontException ex) when (!token.IsCancellationRequested)
                {
                    // When the token is cancelled, this filter does not match and the exception is
                    // not converted. Text problems are charged to the text field and other
                    // failures to fontIdentity. The coverable flag later attaches
                    // FontCoverCorrection to the issue.
                    _nameplateCoverableFont = !ex.IsTextProblem && IsCoverableFontFailure(ex);
                    throw new Brinelor.Desktop.App.Services.TemplateHostFailureException(ex.IsTextProblem ? "text" : "fontIdentity", ex, null);
                }
            }
            else if (outline?.Text != outlineText) throw new Brinelor.Desktop.App.Services.TemplateHostFailureException("fontIdentity", "Nameplate.Ui.ReplaceForText");
            // Without a selected face the outline can only be the cached one, so a tracking change
            // against the committed parameters asks for a font replacement.
            if (_nameplateFace is null && edit.Committed is not null && values["tracking"] != edit.Committed.Parameters["tracking"])
                throw new Brinelor.Desktop.App.Services.TemplateHostFailureException("fontIdentity", "Nameplate.Ui.ReplaceForTracking");
            if (outline is null) throw new Brinelor.Desktop.App.Services.TemplateHostFailureException("fontIdentity", "Nameplate.Ui.SelectFont");
            // Stores the shaped font's key so the second Resolve and the generator see the font
            // actually used.
            token.ThrowIfCancellationRequested(); values["fontIdentity"] = new TorviNia.Core.Templates.TemplateTextValue(outline.Font.Key);
            var resolution = TorviNia.Core.Templates.NameplateParameterResolver.Resolve(values);
            if (!resolution.IsValid) throw new TorviNia.Geometry.Templates.NameplateGenerationException(resolution.Issues[0].ParameterId, resolution.Issues[0].Message, "C-F01");
            var patternMode = ((TorviNia.Core.Templates.TemplateEnumValue)values["pattern"]).Value;
            var pattern = _nameplatePattern;
            // "none" clears the pattern. Import ids must resolve to an imported region. Other ids
            // are loaded from the library only when the cached asset id differs.
            if (patternMode == "none") pattern = null;
            if (TorviNia.Core.Templates.DoorSignTemplateDefinition.ImportPatternIds.Contains(patternMode))
                pattern = NameplateImportedRegion(patternMode) ?? throw new Brinelor.Desktop.App.Services.TemplateHostFailureException("pattern", "Template.Host.ImportedPatternMissing");
            else if (patternMode != "none" && pattern?.AssetId != patternMode) pattern = Brinelor.Desktop.App.Services.NameplatePatternLibrary.Load(patternMode);
            var generator = _nameplateGenerator;
            timings["FontAndResolve"] = timer.Elapsed.TotalMilliseconds; timer.Restart();
            // Generation runs with the local copy of the generator taken before the awaits.
            var instance = await Task.Run(() => generator.Generate(edit.InstanceId, values, outline, pattern, token), token);
            var sources = NameplatePatternSourcesSnapshot();
            if (sources is not null) instance = instance with { PatternSources = sources };
            timings["Geometry"] = timer.Elapsed.TotalMilliseconds; timer.Restart();
            var oldDoc = _session.Document;
            // While the build is not applied, FreeNameplatePlacement may choose a new placement.
            // That placement is then stored and the candidate is prepared again.
            var candidate = await _session.PrepareTemplateInstanceAsync(instance, token, _nameplatePlacement, SelectedTemplateInsertModeOption.Mode);
            if (!settings.IsApplied)
            {
                var placement = FreeNameplatePlacement(candidate);
                if (placement is { } value) { _nameplatePlacement = value; candidate = await _session.PrepareTemplateInstanceAsync(instance, token, value, SelectedTemplateInsertModeOption.Mode); }
            }
            timings["FeatureGraph"] = timer.Elapsed.TotalMilliseconds; timer.Restart();
            // The result is accepted only if this edit is still active, the document did not
            // change during preparation, and TryAccept takes the ticket.
            if (ReferenceEquals(edit, _nameplateEdit) && ReferenceEquals(oldDoc, _session.Document) &&
                edit.TryAccept(ticket, instance, true, new TorviNia.Core.Templates.TemplateResultCapabilities(_nameplateFace is not null, true)))
            {
                // These caches let the next rebuild skip shaping and the pattern reload.
                _nameplateOutline = outline; _nameplateResolvedFace = _nameplateFace; _nameplatePattern = pattern; _nameplateCandidate = candidate; _nameplateTicket = ticket;
                SetNameplateValues(values); settings.Fields["fontIdentity"].SetFontSummary(NameplateFontSummary(outline));
                // The font preview merges the contours of every shaped cluster into one region
                // before making the thumbnail.
                settings.Fields["fontIdentity"].FontPreviewGeometry = Brinelor.Desktop.App.Services.NameplatePatternLibrary.Thumbnail(new TorviNia.Core.Templates.TemplateVectorRegion("font-preview", 1, outline.Clusters.SelectMany(c => c.Contours).ToArray(), ""));
                if (settings.IsApplied) CommitNameplate(instance, candidate, ticket);
                else { _session.ShowTemplateInstancePreview(instance, candidate); FrameNewTemplatePreview(edit.InstanceId); }
                timings["Commit"] = timer.Elapsed.TotalMilliseconds; LastTemplateBuildTimings = timings; settings.ClearGenerationIssues();
                var displayTextHeight = instance.Measurements.TextHeight;
                // The status is passed as a delegate, so IsApplied and the text are read when the
                // status is formatted, not at this point.
                settings.SetLocalizedStatus(() => settings.IsApplied ? CadTexts.Format("Nameplate.Ui.Updated", outlineText.Length, displayTextHeight, NameplateMaterialTime()) : CadTexts.Format("Nameplate.Ui.Preview", outlineText.Length, displayTextHeight, NameplateMaterialTime()));
                // The body size can differ from the generated measurements by more than 0.001, for
                // example a 5 mm thickness coming out as 3 mm, and that is reported as a depth
                // clamp.
                // The body object's id as 023 PlaceTemplateInstanceAsync derives it: program id / template node id / "template_" + node id.
                var bodyNode = candidate.Procedural!.Program.Nodes.First(n => n.Template?.InstanceId == instance.InstanceId).Id;
                var bodyId = TorviNia.Core.Procedural.CadProceduralGraph.ObjectId(candidate.Procedural.Program.Id, bodyNode, "template_" + bodyNode);
                var finalSize = candidate.Objects.Single(o => o.Id == bodyId).Transform.Size;
                // Each axis is compared with a 0.001 tolerance. A difference on any one axis
                // appends the clamped-depth note.
                if (Math.Abs(finalSize.X - instance.Measurements.Width) > 0.001 || Math.Abs(finalSize.Y - instance.Measurements.Height) > 0.001 || Math.Abs(finalSize.Z - instance.Measurements.Thickness) > 0.001)
                    settings.AppendLocalizedStatus(() => settings.IsApplied ? CadTexts.Format("Nameplate.Ui.UpdatedDepthClamped", finalSize.Z, instance.Measurements.Thickness) : CadTexts.Format("Nameplate.Ui.PreviewDepthClamped", finalSize.Z, instance.Measurements.Thickness));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A stale run, meaning a replaced edit or a rejected ticket, leaves the status of
            // newer builds untouched.
            if (ReferenceEquals(edit, _nameplateEdit) && edit.TryFail(ticket))
            {
                Brinelor.Desktop.App.Services.CadFailureDiagnostics.ReportTemplateFailure("Nameplate", exception); var rawDiagnostic = exception.Message; var fallback = Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(exception);
                settings.SetLocalizedStatus(() => CadTexts.Format("Nameplate.Ui.UpdateBlocked", fallback.Format(CadTexts)));
                // A host failure names its own field. A generation exception's field is used only
                // when settings has that field; otherwise the issue carries no field.
                var field = exception is Brinelor.Desktop.App.Services.TemplateHostFailureException f ? f.Field : exception is TorviNia.Geometry.Templates.NameplateGenerationException g && settings.Fields.ContainsKey(g.Field) ? g.Field : null;
                settings.ReportBuildFailure(field);
                settings.ReportGenerationIssues([new TemplateGenerationIssueReport(field, exception.Message, field == "fontIdentity" && _nameplateCoverableFont ? FontCoverCorrection : null, "Error.Detail.InvalidState")
                {
                    // PresentationMessage and Code stay null unless the exception is of the
                    // matching type.
                    FallbackMessage = Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(exception),
                    PresentationMessage = (exception as Brinelor.Desktop.App.Services.TemplateHostFailureException)?.Presentation,
                    Code = (exception as TorviNia.Geometry.Templates.NameplateGenerationException)?.Code
                }], false);
            }
        }
        finally { if (ReferenceEquals(edit, _nameplateEdit) && edit.Revision == ticket.Revision) settings.IsBuilding = false; UpdateNameplateEligibility(); }
    }
}
