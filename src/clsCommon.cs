/*
 * Parses text as a double in the invariant culture and returns _default when parsing fails, so
 * "1,5" or null gives _default.
 */
using System;
using System.Globalization;

namespace common
{
    internal static class clsCommon
    {
        public static double StringToDouble(string _value, double _default)
        {
            double ret = _default;
            if (!Double.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out ret))
            {
                ret = _default;
            }
            return ret;
        }
    }
}
