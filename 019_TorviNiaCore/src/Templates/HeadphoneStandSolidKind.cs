using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime generated solids for the deliberately straight native-operation ledger.</summary>
public enum HeadphoneStandSolidKind { Xp, Yp, Zp, Ob }
