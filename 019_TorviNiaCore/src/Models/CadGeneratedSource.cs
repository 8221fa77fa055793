using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TorviNia.Core.Models;
