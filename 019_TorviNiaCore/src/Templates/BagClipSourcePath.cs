/*
 * Three immutable positional records share a string Key and an int Progress, and each adds its own
 * detail fields.
 */
namespace TorviNia.Core.Templates;

public sealed record BagClipPathHit(string Key, int Progress, int Phase, string Message,
                                    bool Rigid, string Part, string Field, string Fix);

/// <summary>
/// The only one of these records that holds a double measure, D.
/// </summary>
public sealed record BagClipPathPress(string Key, int Progress, double D, string Kind);

public sealed record BagClipPathMaybe(string Key, int Progress, int Phase, string Message,
                                      string With, string Field);
