using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;
