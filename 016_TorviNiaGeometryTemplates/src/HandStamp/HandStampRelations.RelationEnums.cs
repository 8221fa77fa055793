/*
 * Declares relation kinds and objects, reference scope, paper coverage and unknown reasons; each
 * numbers from zero, so Hit, Paper, Off, Full and SizeUnknown are defaults.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

public enum HandStampRelationKind { Hit, Poss, Touch, PTouch }

public enum HandStampRelationObject { Paper, Obstacle }

public enum HandStampReferenceScope { Off, Unknown, Known }

public enum HandStampPaperCoverage { Full, Partial, Edge, Off, None }

public enum HandStampUnknownWhy { SizeUnknown, InvalidValue, ProcessInput }
