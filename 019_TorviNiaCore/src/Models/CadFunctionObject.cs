using TorviNia.Core.Ai;
using TorviNia.Core.Editing;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Models;
