using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>
/// Runtime-only neighbor-role evidence. Role pair and neighbor label join identity; neighbor session handles never do.
/// </summary>
public enum ToothbrushRackSolidKind { Xp, Yp, Zp, Cv }
