/*
 * Scans the process command line for SessionNumber= and SessionDate= arguments. The keys match by
 * prefix, ignoring case, and the values come back through ref parameters.
 */
using System;
using System.Globalization;

namespace PRUtility
{
    /// <summary>
    /// Arguments of the host program's command line.
    /// </summary>
    public class ApplicationArgs
    {
        /// <summary>
        /// True when "SessionNumber=N" is given; "SessionDate=yyyyMMdd" then sets date (else it is unchanged).
        /// </summary>
        public bool IsSessionNumberReq(ref long session, ref DateTime date)
        {
            bool found = false;
            // The date is staged in argDate and copied out only when a session number is found, so
            // a lone SessionDate leaves date unchanged.
            DateTime argDate = date;
            try
            {
                // Every argument is checked, so when a key repeats, the last valid value wins.
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    string value;
                    if (GetValue(arg, "SessionNumber=", out value))
                    {
                        long n;
                        // NumberStyles.None takes digits only: "12" sets session, while "-12" or
                        // "1,2" is skipped without setting found.
                        if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                        {
                            session = n;
                            found = true;
                        }
                    }
                    else if (GetValue(arg, "SessionDate=", out value))
                    {
                        DateTime dt;
                        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                            argDate = dt;
                    }
                }
            }
            catch { }
            if (found)
                date = argDate;
            return found;
        }

        private static bool GetValue(string arg, string key, out string value)
        {
            value = "";
            if (arg == null || !arg.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                return false;
            // The key's length is cut off and the rest trimmed, so "sessionnumber= 7" gives "7".
            value = arg.Substring(key.Length).Trim();
            return true;
        }
    }
}
