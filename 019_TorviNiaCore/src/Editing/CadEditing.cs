using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Editing;
