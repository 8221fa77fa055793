/*
 * Declares two immutable records: a generation request whose positional members must be supplied
 * at construction, and a plane given by a normal, a D value, a horizontal flag and an At value.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.PatternCoaster
{
    public sealed record PatternCoasterGenerationRequest(
        Guid InstanceId,
        IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
        IReadOnlyDictionary<string, Guid> ItemIds,
        IReadOnlyDictionary<string, string> Names,
        CadVector3 Origin,
        string? SuiteName,
        int ResultVersion)
    {
        /// <summary>
        /// These optional members are init-only and may stay null, so they can be set only in an
        /// object initializer or a with expression.
        /// </summary>
        public CadPartSetTemplateInstance? Previous { get; init; }
        public PatternCoasterModel? Model { get; init; }
        public string? MigrationHow { get; init; }
        public string? MigrationAt { get; init; }
        public PatternCoasterDevice? Device { get; init; }
        public string? SvgSource { get; init; }
    }

    public sealed record PatternCoasterSectionPlane(string Id, CadVector3 Normal, double D, bool Horizontal, double At);
}
