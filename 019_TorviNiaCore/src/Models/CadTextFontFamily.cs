/*
 * Two text font families, numbered 0 and 1 in declaration order.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TorviNia.Core.Exporting;

namespace TorviNia.Core.Models;

public enum CadTextFontFamily
{
    NotoSansMonoCjkScBold,
    NotoSerifCjkScRegular
}
