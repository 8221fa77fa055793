using System.Numerics;
using System.Text.Json;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Contours;
using TorviNia.Geometry.Templates.Bookmark;

namespace TorviNia.Geometry.Templates.EmbossTool;
