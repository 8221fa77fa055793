/*
 * Declares three bearing housing enums: structure variants, a J03 state with eight values starting
 * at None, and an outside-band setting.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum BearingHousingStructure { S01, S02, S03 }
public enum BearingHousingJ03State { None, Unfit, Match, Geometry, Process, Condition, Missing, Service }
public enum BearingHousingOutsideBand { Forbid, Unknown }
