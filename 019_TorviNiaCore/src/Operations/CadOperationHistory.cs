/*
 * Declares the delegate shapes through which operations run advanced geometry, booleans and
 * profile builds, each returning the resulting CadObject. The advanced executor always takes a
 * CancellationToken. Boolean and profile each come in a plain form and a form that adds a trailing
 * token.
 */
using System.Collections.Generic;
using System.Runtime;
using TorviNia.Core.Ai;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Operations;

public delegate CadObject CadOperationAdvancedExecutor(
    CadAdvancedGeometryDefinition definition,
    CadObject source,
    string name,
    CadObjectRole role,
    CancellationToken cancellationToken);

public delegate CadObject CadOperationBooleanExecutor(
    CadEditor editor, BooleanOperationKind operation, IReadOnlyList<Guid> objectIds);

/// <summary>
/// Same parameters as the boolean executor above plus a trailing token, so a long boolean can be
/// asked to stop.
/// </summary>
public delegate CadObject CadOperationCancelableBooleanExecutor(
    CadEditor editor,
    BooleanOperationKind operation,
    IReadOnlyList<Guid> objectIds,
    CancellationToken cancellationToken);

public delegate CadObject CadOperationProfileExecutor(
    CadProfileDefinition profile, string name, CadObjectRole role, CadTransform transform);

/// <summary>
/// Same parameters as the profile executor above plus a trailing token.
/// </summary>
public delegate CadObject CadOperationCancelableProfileExecutor(
    CadProfileDefinition profile,
    string name,
    CadObjectRole role,
    CadTransform transform,
    CancellationToken cancellationToken);
