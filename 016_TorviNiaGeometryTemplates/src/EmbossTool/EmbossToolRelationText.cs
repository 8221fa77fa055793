using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool
{
    /// <summary>
    /// Wording for the emboss-tool relation step, looked up by phrase key.
    /// </summary>
    public static class EmbossToolRelationText
    {
        /// <summary>The phrase keys and their texts.</summary>
        public static IReadOnlyList<(string Key, string Text)> Phrases => EmbossToolParameterResolver.RelationPhrases;

        /// <summary>
        /// Built once from Phrases with ordinal keys; ToDictionary throws if two phrases share a
        /// key, which fails the type's static initialisation.
        /// </summary>
        private static readonly Dictionary<string, string> Table =
            Phrases.ToDictionary(p => p.Key, p => p.Text, StringComparer.Ordinal);

        public static string T(string key, params object[] args)
        {
            // An unknown key throws KeyNotFoundException.
            string template = Table[key];
            // With no arguments the template is returned unformatted, so literal braces survive.
            return args.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, args);
        }
    }
}
