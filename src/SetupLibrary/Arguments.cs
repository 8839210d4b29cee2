/*
 * Holds the command line as a key-to-value map shared by all callers. Parse must run first;
 * afterwards Get looks up single values and Print formats the whole set. Before a successful
 * Parse, Get and Print return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SetupLibrary {
    class Arguments {
        /// <summary>
        /// Null until a Parse succeeds; a failed Parse leaves the earlier value in place.
        /// </summary>
        static Dictionary<string, string> ParsedArgs;

        internal static bool Parse(string[] args) {
            try {
                // Convert Arguments.
                ParsedArgs = args.Select(s => s.Split(new char[] { '=' }, 2)).ToDictionary(s => s[0], s => s[1]);
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Parse Arguments Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Keys match case-sensitively; a missing key gives null.
        /// </summary>
        internal static string Get(string key) {
            if (ParsedArgs == null)
                return null;
            try {
                string value;
                if (ParsedArgs.TryGetValue(key, out value)) {
                    return value;
                }
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Get Arguments Exception, Reason:\n{0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// The defaults give "[job=install, launch=true]". Main passes "", "", " ", "=" to get
        /// "job=install launch=true" for the elevated relaunch, which Parse reads back in the
        /// child.
        /// </summary>
        internal static string Print(string left = "[", string right = "]", string comma = ", ", string equal = "=") {
            if (ParsedArgs == null)
                return null;
            try {
                return $"{left}{String.Join(comma, ParsedArgs.Select(s => s.Key + equal + s.Value).ToArray())}{right}";
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Print Arguments Exception, Reason:\n{0}", e.ToString());
            }
            return null;
        }
    }
}
