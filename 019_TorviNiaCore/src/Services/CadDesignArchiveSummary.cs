/*
 * Builds a plain-text, localized record of a CAD project's design data from a snapshot. It reads
 * the document's design data and appends sections in a fixed order: checkpoints, project id and
 * revision with a content hash, inputs, requirements, assumptions, optional context, tasks,
 * templates, changes, validation and optional lineage. Headings and status words go through the
 * caller's localize function as keys, while ids, texts and hashes are written as stored. Most
 * interpolated lines are formatted with the invariant culture, so numbers read the same on every
 * machine.
 */
using System;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Services;

public static class CadDesignArchiveSummary
{
    public static string Create(CadProjectSnapshot snapshot, Func<string, string> localize)
    {
        // A null DesignData falls back to a default instance, so the summary is still produced.
        var data = snapshot.Document.DesignData ?? new();
        var text = new System.Text.StringBuilder();
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        text.AppendLine(localize("Design.Record.Hint"));
        text.AppendLine(culture, $"{localize("Design.Record.Checkpoints")}: {data.Checkpoints.Length}");
        foreach (var mark in data.Checkpoints) text.AppendLine($"{mark.Id}: {mark.Label}");
        text.AppendLine(culture, $"{snapshot.Document.ProjectId} / v{snapshot.Document.Revision}");
        // The hash comes from the archive contract's content hash over the whole snapshot, so a
        // reader can match this record against that contract's value.
        text.AppendLine("SHA256: " + Services.CadDesignArchiveContract.DesignContentHash(snapshot));
        // The leading newline plus AppendLine's own line end leaves a blank line before each
        // section heading.
        text.AppendLine("\n" + localize("Design.Record.Inputs"));
        foreach (var input in data.SourceInputs) text.AppendLine(culture, $"[{input.Id}] {input.Text}\n{string.Join(", ", input.AssetHashes)}");
        text.AppendLine("\n" + localize("Design.Record.Requirements"));
        foreach (var requirement in data.DesignSemantics.Requirements) text.AppendLine(culture, $"[{requirement.Id} / v{requirement.Version} / {localize(requirement.Active ? "Design.Record.Active" : "Design.Record.Inactive")}] {requirement.Text}");
        text.AppendLine("\n" + localize("Design.Record.Assumptions"));
        // Unlike requirements, an assumption whose Active is null counts as active, because only
        // an explicit false selects the Inactive key. A null BasisIds list prints as empty.
        foreach (var assumption in data.DesignSemantics.Assumptions) text.AppendLine(culture, $"[{assumption.Id} / v{assumption.Version} / {localize(assumption.Active != false ? "Design.Record.Active" : "Design.Record.Inactive")}] {assumption.Text}\n{assumption.Source}: {string.Join(", ", assumption.BasisIds ?? System.Array.Empty<string>())} → {assumption.Supersedes}");
        var context = data.AiContext;
        // The context section, heading included, appears only when context data exists.
        if (context is not null)
        {
            text.AppendLine("\n" + localize("Design.Record.Context"));
            text.AppendLine(culture, $"v{context.ContextRevision}: {context.DesignBrief}");
            foreach (var limitation in context.KnownLimitations) text.AppendLine(limitation);
            foreach (var image in context.ReferenceAssets) text.AppendLine(culture, $"{image.Id}: {image.MediaType} / {image.StorageStatus} / {image.ContentHash}");
        }
        text.AppendLine("\n" + localize("Design.Record.Tasks"));
        // A null task list still prints the Tasks heading, followed by no entries.
        foreach (var task in data.Tasks ?? System.Array.Empty<CadDesignTaskRecord>())
        {
            // The arrow links each task to its parent task id, which prints empty when that id is
            // null or empty.
            text.AppendLine(culture, $"{task.TaskId} ← {task.ParentTaskId}\n{task.Provider} / {task.ModelId}: {task.OutputStatus} / {task.QualityReviewStatus} / {task.StopReason}");
            if (task.Instruction is not null) text.AppendLine(task.Instruction);
            foreach (var attempt in task.Attempts) text.AppendLine(culture, $"{attempt.CandidateId}: {attempt.BuildStatus} / {attempt.Receipt.ExecutionStatus}");
            foreach (var item in task.UnverifiedItems) text.AppendLine(item);
        }
        text.AppendLine("\n" + localize("Design.Record.Templates"));
        foreach (var item in data.DesignSemantics.EntitySemantics) text.AppendLine(culture, $"{item.Label}: {item.Purpose} [{item.ObjectId} / {item.FeatureId}]");
        foreach (var template in data.DesignSemantics.Templates) text.AppendLine(culture, $"{template.CatalogKey} / {template.GeneratorId} v{template.GeneratorVersion}\n{string.Join(", ", template.Parameters.Select(p => p.Key + "=" + p.Value))}");
        text.AppendLine("\n" + localize("Design.Record.Changes"));
        foreach (var import in data.DesignSemantics.Imports) text.AppendLine(culture, $"{import.FileName} / {import.Format} / SHA256 {import.Sha256}\n{localize("Design.Record.ImportHint")}");
        foreach (var item in data.History) text.AppendLine(culture, $"{item.Source}: {item.Summary}\n{item.BeforeHash} → {item.AfterHash}");
        // Retention info is written only when present. It lists any missing history ranges,
        // comma-separated.
        if (data.Retention is { } retained)
            text.AppendLine(culture, $"{retained.Completeness}: {retained.HistoryStart}; missing={string.Join(", ", retained.MissingRanges)}");
        text.AppendLine("\n" + localize("Design.Record.Validation"));
        foreach (var item in data.Validation)
        {
            // Both status words become lookup keys by prefixing Design.Record. to the stored
            // status and to the applicability that CadValidationApplicability.Current computes for
            // this snapshot and item. For example, a status of Passed looks up
            // Design.Record.Passed.
            text.AppendLine(culture, $"{item.Method} v{item.MethodVersion}: {localize("Design.Record." + item.Status)} / {localize("Design.Record." + TorviNia.Core.Services.CadValidationApplicability.Current(snapshot, item))} ({item.Actor})");
            // A null measurement list adds no lines, and a null Actual prints as an em dash
            // instead of a number.
            foreach (var measurement in item.Measurements ?? System.Array.Empty<CadValidationMeasurement>())
                text.AppendLine(culture, $"{measurement.TargetRef}: {measurement.Actual?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"} {measurement.Unit}; {localize("Design.Record.Expected")}: {measurement.Expected}; ±{measurement.Tolerance} / {measurement.Source}");
        }
        // Lineage is optional. When present, it prints the origin project, its revision, the
        // design hash and the loss report entries.
        if (data.Lineage is { } lineage)
            text.AppendLine(culture, $"\n{localize("Design.Record.Origin")}: {lineage.OriginProjectId} / {lineage.OriginRevision}\n{lineage.OriginDesignHash}\n{string.Join(", ", lineage.LossReport)}");
        return text.ToString();
    }
}
