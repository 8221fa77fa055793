using TorviNia.Ai.Contracts;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;
