/*
 * Small enums for design kind, chat message roles and preview shape types.
 */
namespace Brinelor.Desktop.AiCad.Models;

public enum AiCadDesignKind
{
    New,
    ModifyProject
}

public enum AiCadMessageRole
{
    User,
    Ai,
    System
}

public enum AiCadShapeType
{
    Empty,
    Stand,
    Box,
    Plate,
    Frustum
}
