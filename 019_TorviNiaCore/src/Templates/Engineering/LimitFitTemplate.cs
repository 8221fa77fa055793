/*
 * Enums for engineering limit-fit checks: a size scope of product, member or pose, a hole-shaft
 * comparison outcome, and a ten-value fit state.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Core.Validation;
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates.Engineering;

public enum EngineeringSizeScope { Product, Member, Pose }
public enum HoleShaftFitComparison { Checked, Miss, Unk }
public enum HoleShaftFitState { None, Missing, Match, Size, Process, Condition, Format, Source, Stale, Service }
