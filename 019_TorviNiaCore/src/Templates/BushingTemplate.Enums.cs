/*
 * Enumerations for bushing templates: two structures, minus and plus profile sides, five wall
 * tags, overlap kinds, and a radial classification.
 */
using System.Collections.Immutable;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum BushingStructure { S01, S02 }
public enum BushingProfileSide { Minus, Plus }
public enum BushingWallTag { StartMouth, StartChamferEnd, EndChamferEnd, EndMouth, Shoulder }
public enum BushingOverlapKind { None, Partial, Through }
public enum BushingRadialClass { Pen, Press, Touch, Near, Sep, Unres }
