using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum BearingHousingStructure { S01, S02, S03,
    // Names part 016 uses: S01 the pillow block on its base, S02 the flange, S03 the split housing.
    PillowBlock = S01, Flange = S02, Flanged = S02, Split = S03, SplitHousing = S03 }
/// <summary>
/// None is the first member, so a default-initialized value reads as no state rather than a fit
/// result.
/// </summary>
public enum BearingHousingJ03State { None, Unfit, Match, Geometry, Process, Condition, Missing, Service }
/// <summary>
/// Only two outside-band policies exist; nothing defaults to allowing values outside the band.
/// </summary>
public enum BearingHousingOutsideBand { Forbid, Unknown }
