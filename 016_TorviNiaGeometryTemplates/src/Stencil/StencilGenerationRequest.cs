using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;
/// <summary>
/// Being a record, equality compares the dictionary, list and array members by reference, so two
/// requests with equal contents but separate collections are not equal.
/// </summary>
public sealed record StencilGenerationRequest(Guid InstanceId, IReadOnlyDictionary<string, TemplateParameterValue> Parameters, Guid ItemId, string Name, CadVector3 Origin, string SuiteName, int ResultVersion)
{
    /// <summary>
    /// TemplateTextOutlines : 解決済み「文字」パラメータの輪郭（実体生成前に
    /// TemplateTextResolver が事前解決済み）。null ⇔ 文字指定なし。
    /// </summary>
    public IReadOnlyDictionary<string, TemplateTextOutline>? TextOutlines { get; init; }
    /// <summary>
    /// Null when there is no previous instance to build on.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public StencilEvaluation Result { get; init; }
    public StencilDevice Device { get; init; }
    /// <summary>
    /// Both migration fields are optional strings; null means the value was not supplied.
    /// </summary>
    public string? MigrationHow { get; init; }
    public string? MigrationAt { get; init; }
    // v11: kind=pattern param slot name → 解決済みパターン写像 JSON（shaper の pattern
    // ソース同梱: TemplatePatternResolver.ResolveSources と同型）。コントローラが
    // 同解決器で生成して渡す。null/欠落 slot は未解決診断で消費側に流れる。
    public IReadOnlyDictionary<string, string>? PatternSources { get; init; }
    // v13: kind=image param slot name → 8-bit グレースケール PNG バイト列
    // （shaper の image ソース同梱: TemplateImageResolver.ResolveSources と同型）。
    // コントローラの同解決器が生成して渡す。null/欠落 slot は未解決診断で消費側へ。
    public IReadOnlyDictionary<string, byte[]>? ImageSources { get; init; }
};
