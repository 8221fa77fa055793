/*
 * Lists four QR error-correction levels from Low to High, named like the QR standard's L, M, Q and
 * H levels; Low is zero and the default.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Clipper2Lib;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Contours;
using TorviNia.Geometry.Templates.Relief;
using QRCoder;

namespace TorviNia.Geometry.Templates.Creative;

public enum QrErrorCorrectionLevel { Low, Medium, Quartile, High }
