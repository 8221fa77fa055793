/*
 * Declares a marker attribute for properties, at most one per property, inherited.
 */
namespace TorviNia.Core.Procedural;

[AttributeUsage(AttributeTargets.Property, Inherited=true, AllowMultiple=false)]
public sealed class CadFingerprintExcludedAttribute : Attribute { }
