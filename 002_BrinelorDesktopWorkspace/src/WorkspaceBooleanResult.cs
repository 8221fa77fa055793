/*
 * Reports a boolean operation's kind and operand count, and the resulting object with its triangle
 * count.
 */
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceBooleanResult(
    BooleanOperationKind Operation,
    int OperandCount,
    Guid ResultObjectId,
    int ResultTriangles);
