/*
 * Names three generated solid kinds used by device stand templates.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public enum DeviceStandSolidKind { Xp, Zp, Box }
