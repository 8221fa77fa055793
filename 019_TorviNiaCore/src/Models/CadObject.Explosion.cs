/*
 * Two kinds of explosion operation: translation or rotation, numbered 0 and 1.
 */
namespace TorviNia.Core.Models;

public enum CadExplosionOperation
{
    Translation,
    Rotation
}
