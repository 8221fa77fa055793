/*
 * Records describing a template's text outline, a hashed vector pattern asset and measured
 * geometry; the vector region can check itself by rehashing its own fields and comparing the
 * result with the stored digest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
/// <summary>
/// Version defaults to 1 when an initializer leaves it unset.
/// </summary>
public sealed record TemplateTextOutline(string Text, TemplateFontIdentity Font, TemplateGlyphCluster[] Clusters) { public int Version { get; init; } = 1; }
/// <summary>
/// Validate first checks FormatVersion is exactly 1, AssetVersion is at least 1, AssetId is
/// non-blank and at most 64 characters, and Tolerance is finite within (0, 0.01]; it then checks
/// the contours, then recomputes Hash and throws on mismatch. Hash always writes formatVersion 1,
/// which matches because that version is enforced first.
/// </summary>
public sealed record TemplateVectorRegion(string AssetId, int AssetVersion, TorviNia.Core.Models.CadVector2[][] Contours, string ContentSha256) { public int FormatVersion { get; init; } = 1; public double Tolerance { get; init; } = 0.001; public static string Hash(string id, int version, TorviNia.Core.Models.CadVector2[][] contours, double tolerance = .001) => CadTemplateInstance.Hash(new { id, version, contours, tolerance, formatVersion = 1 }); public void Validate() { if (FormatVersion != 1 || AssetVersion < 1 || string.IsNullOrWhiteSpace(AssetId) || AssetId.Length > 64 || !double.IsFinite(Tolerance) || Tolerance <= 0 || Tolerance > .01) throw new System.IO.InvalidDataException("图案资源版本或精度无效。"); CadTemplateInstance.ValidateContours(Contours, 1000d); if (ContentSha256 != Hash(AssetId, AssetVersion, Contours, Tolerance)) throw new System.IO.InvalidDataException("图案资源摘要不匹配，请明确重新选择图案。"); } }
/// <summary>
/// MinimumClearanceScope is left out of serialized JSON when null.
/// </summary>
public sealed record TemplateGeometryMeasurements(double Width,double Height,double Thickness,double TextHeight,double PatternLongestSide,double MinimumClearance){[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? MinimumClearanceScope { get; init; }}
