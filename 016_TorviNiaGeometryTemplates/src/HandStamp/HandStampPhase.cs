/*
 * Three hand-stamp phases; Approach, numbered zero, is the default.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Numerics;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

public enum HandStampPhase { Approach, Hold, Leave }
