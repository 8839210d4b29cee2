/*
 * Wraps Convert's conversions so that an exception returns the caller's default instead, e.g.
 * ToInt32(3000000000L, 0) gives 0. A null value is converted by Convert itself, not replaced by
 * the default.
 */
using System;

namespace SetupLibrary {
    class Converter {
        internal static bool ToBoolean(object value, bool _default) {
            try {
                return Convert.ToBoolean(value);
            } catch { }
            return _default;
        }
        internal static string ToString(object value, string _default) {
            try {
                return Convert.ToString(value);
            } catch { }
            return _default;
        }
        internal static int ToInt32(object value, int _default) {
            try {
                return Convert.ToInt32(value);
            } catch { }
            return _default;
        }
    }
}
