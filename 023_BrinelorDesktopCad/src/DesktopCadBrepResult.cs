/*
 * Holds a B-rep preview mesh, source fingerprint, evidence JSON and optional selection.
 */
using TorviNia.Core.Models; namespace Brinelor.Desktop.Cad;
public sealed record DesktopCadBrepResult(CadMeshData Preview,string SourceFingerprint,System.Text.Json.JsonElement Evidence,DesktopCadBrepSelection? Selection=null);
