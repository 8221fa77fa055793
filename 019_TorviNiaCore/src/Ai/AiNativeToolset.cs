/*
 * Declares the two delegate shapes: one runs a boolean of a given kind through an editor on
 * objects picked by id, the other builds an object from a profile with name, role and transform.
 */
using System.Collections.Generic;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Core.Ai;

public delegate CadObject AiBooleanOperationExecutor(
    CadEditor editor,
    BooleanOperationKind operation,
    IReadOnlyList<Guid> objectIds);

public delegate CadObject AiProfileGeometryExecutor(
    CadProfileDefinition profile,
    string name,
    CadObjectRole role,
    CadTransform transform);
