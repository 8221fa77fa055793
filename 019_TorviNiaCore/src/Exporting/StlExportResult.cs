/*
 * Holds exported STL bytes together with the triangle count they contain.
 */
namespace TorviNia.Core.Exporting;

public sealed record StlExportResult(byte[] Data, int TriangleCount);
