/*
 * Version plus four identity lookup tables for objects, groups, features and parameters.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Models
{
    /// <summary>
    /// Object and group values are nullable Guids, so a key can map to null; record equality
    /// compares the dictionary references, not their contents.
    /// </summary>
    public sealed record CadDesignIdentityMap(
        int Version,
        Dictionary<Guid, Guid?> Objects,
        Dictionary<Guid, Guid?> Groups,
        Dictionary<string, string> Features,
        Dictionary<string, string> Parameters);
}
