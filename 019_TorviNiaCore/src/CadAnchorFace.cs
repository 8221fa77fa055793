using System.Globalization; using System.Numerics; using TorviNia.Core.Editing; using TorviNia.Core.Printing; using TorviNia.Core.Procedural; namespace TorviNia.Core.Models;
