/*
 * Pairs an array of CAD 2D vectors with one side character.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record ToothbrushRackRingQuad(CadVector2[] Quad, char Side);
