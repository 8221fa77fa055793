/*
 * Three split-collar bearing verdicts; Ok, numbered zero, is the default.
 */
using System.Collections.Immutable;
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

public enum SplitCollarBearingVerdict { Ok, None, Partial }
