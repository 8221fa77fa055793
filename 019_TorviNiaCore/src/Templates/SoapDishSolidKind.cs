using System.Collections.Immutable;
using System.Security.Cryptography;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Runtime-only boundary evidence. Role pairs and label multiset are identity; session handles are not.</summary>
public enum SoapDishSolidKind { Xp, Yp, Zp, Cv }
