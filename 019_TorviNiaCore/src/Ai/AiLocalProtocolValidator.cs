namespace TorviNia.Core.Ai;
