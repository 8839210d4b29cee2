/*
 * Classifies product display names as Lite or Ultimate using a table of name pairs. GetEdition
 * checks the Ultimate column first, then the Lite column, and calls any unlisted name Lite. The
 * other methods map a name to its pair or to the name in the other column.
 */
using System.Collections.Generic;
using System.Linq;

namespace SetupLibrary {
    class EditionHelper {
        private class EditionMap {
            public string Lite;
            public string Ultimate;
        }

        /// <summary>
        /// Every entry has the same name in both columns, so GetEdition returns Ultimate for any
        /// listed name.
        /// </summary>
        private static readonly List<EditionMap> EditionMaps = new List<EditionMap> {
            new EditionMap {Lite = "TX Mascot", Ultimate = "TX Mascot"},
            new EditionMap {Lite = "天選姬", Ultimate = "天選姬"},
            new EditionMap {Lite = "天选姬", Ultimate = "天选姬"},
        };

        public enum Edition {
            Lite,
            Ultimate
        }

        public static List<string> GetRelatedEditionList(string name) {
            var editionMap = EditionMaps.FirstOrDefault(x => x.Lite == name || x.Ultimate == name);
            if (editionMap == null) {
                return new List<string>();
            }
            return new List<string>() { editionMap.Lite, editionMap.Ultimate };
        }

        /// <summary>
        /// The name must be in the table for this and ConvertUltimateToLite; otherwise
        /// FirstOrDefault gives null and reading its field throws.
        /// </summary>
        public static string ConvertLiteToUltimate(string name) {
            return EditionMaps.FirstOrDefault(x => x.Lite == name).Ultimate;
        }
        public static string ConvertUltimateToLite(string name) {
            return EditionMaps.FirstOrDefault(x => x.Ultimate == name).Lite;
        }
        public static Edition GetEdition(string displayName) {
            // Ultimate Edition
            if (EditionMaps.Any(x => x.Ultimate == displayName))
                return Edition.Ultimate;
            // Lite Edition
            if (EditionMaps.Any(x => x.Lite == displayName))
                return Edition.Lite;
            // Default, Lite Edition
            return Edition.Lite;
        }
        public static bool IsLiteEdition(string displayName) {
            return GetEdition(displayName) == Edition.Lite;
        }
        public static bool IsUltimateEdition(string displayName) {
            return GetEdition(displayName) == Edition.Ultimate;
        }
    }
}
