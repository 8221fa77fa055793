/*
 * Carries the inputs for generating one bag clip part set: instance id, named parameter values,
 * item ids, member names, origin, suite name and result version. It also defines a section plane
 * given by axis, position and a keep-low flag.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.BagClip;

public sealed record BagClipGenerationRequest(
    Guid InstanceId,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyDictionary<string, Guid> ItemIds,
    IReadOnlyDictionary<string, string> MemberNames,
    CadVector3 Origin,
    string SuiteName,
    int ResultVersion)
{
    /// <summary>
    /// Previous and Model are optional, init-only, and stay null unless set in an object
    /// initializer or a with expression.
    /// </summary>
    public CadPartSetTemplateInstance? Previous { get; init; }
    public BagClipModel? Model { get; init; }
}

public sealed record BagClipSectionPlane(int Axis, double Position, bool KeepLow);
