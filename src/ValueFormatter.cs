/*
 * Converts runtime values to display text: null becomes empty, booleans become vero or falso, and
 * doubles use up to 15 significant digits in the invariant culture.
 */
using System;
using System.Globalization;

namespace Drasaza
{
    public static class ValueFormatter
    {
        public static string Format(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "vero" : "falso";
            if (value is double)
            {
                double d = (double)value;
                // Both 0.0 and -0.0 are written as "0".
                if (d == 0) return "0";
                return d.ToString("G15", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
