using System.Buffers.Binary;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Core.Importing;
