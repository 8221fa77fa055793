using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.TubeCap;

/// <summary>One realised body.</summary>
public sealed record TubeCapTrialPiece(TubeCapTrialVariant Variant, CadMeshData Mesh, double[] Size, string Fingerprint);
