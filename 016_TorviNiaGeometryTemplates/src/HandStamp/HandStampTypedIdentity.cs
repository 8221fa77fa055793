using System.Security.Cryptography;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;
