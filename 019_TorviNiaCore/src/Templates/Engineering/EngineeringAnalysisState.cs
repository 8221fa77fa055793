namespace TorviNia.Core.Templates.Engineering;
