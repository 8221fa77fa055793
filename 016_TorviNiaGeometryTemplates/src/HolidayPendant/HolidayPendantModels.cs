using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;
