/*
 * Holds a named mesh with its appearance, and an exported file's name, MIME type and bytes.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public sealed record CadExchangeMesh(
    string Name,
    CadMeshData Mesh,
    CadAppearance Appearance);

public sealed record CadExportFile(
    string FileName,
    string MimeType,
    byte[] Data);
