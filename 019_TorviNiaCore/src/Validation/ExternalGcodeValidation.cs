namespace TorviNia.Core.Validation;
