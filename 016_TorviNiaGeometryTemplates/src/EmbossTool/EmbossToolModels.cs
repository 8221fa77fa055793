/*
 * Records that hold emboss tool data: plate layers spanning a Z range with a region, issues raised
 * against the template, and keyed parts with a region. Issue display values are computed from
 * other classes each time they are read, so they follow Code, Field, Message and Subject.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool
{
    /// <summary>
    /// 底板 1 レイヤー。Z 方向は Z0..Z1 の範囲を占める。
    /// </summary>
    public sealed record EmbossToolPlateLayer(
        double Z0, double Z1, Paths64 Region, string Name, string Part);

    public sealed record EmbossToolIssue(string Code, string Level, string Message,
        string? Field = null, CookieCutterPoint? At = null)
    {
        /// <summary>
        /// Only the exact string "error" counts; any other Level, including different casing, is
        /// not an error.
        /// </summary>
        public bool IsError => Level == "error";

        public string NativeCode => EmbossToolTemplateDefinition.NativeCode(Code);

        public string Item { get; init; }
        public string Subject { get; init; }
        /// <summary>
        /// A set PlaceOverride wins; otherwise the place is looked up from Code and Field.
        /// </summary>
        public (string Item, string Subject) Place => PlaceOverride ??
            EmbossToolTemplateDefinition.IssuePlace(Code, Field, false);
        public string Head => EmbossToolParameterResolver.Head(Message);
        /// <summary>
        /// Example: Subject "A" with definition tag "T" gives "A：T"; an empty Subject gives "T"; a
        /// missing or empty tag falls back to Code.
        /// </summary>
        public string Tag => (Subject is { Length: > 0 } s ? s + "：" : "") +
            (EmbossToolTemplateDefinition.Issue(Code)?.Tag is { Length: > 0 } t ? t : Code);
        public double? Area { get; init; }
        public double? Width { get; init; }
        public int? Count { get; init; }
        public double? CandidateRadius { get; init; }
        public int? CandidateCount { get; init; }
        public IReadOnlyList<EmbossToolRun> Runs { get; init; } = Array.Empty<EmbossToolRun>();
        public (string Item, string Subject)? PlaceOverride { get; init; }
    }

    public sealed record EmbossToolPart(string Key, EmbossToolPartKind Kind, string Unit,
        Paths64 Region, string Name)
    {
        public int Line { get; init; }
        /// <summary>
        /// Defaults to -1 when not set.
        /// </summary>
        public int Index { get; init; } = -1;
        public string Character { get; init; } = "";
        public CookieCutterItem? Item { get; init; }
    }
}
