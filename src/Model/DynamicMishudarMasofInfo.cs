/*
 * Message 1002 values, with the host's timestamp kept as text and parsed on demand.
 */
using System;
using System.Globalization;

namespace Model
{
    /// <summary>Message 1002 data.</summary>
    public class DynamicMishudarMasofInfo
    {
        public int Version;
        public int BlackListGen;
        public string download = "0";
        public string HostDateTime = "";

        /// <summary>HostDateTime (yyyyMMddHHmmss), DateTime.Now when not valid.</summary>
        public DateTime GetDT()
        {
            DateTime dt;
            // Only the exact 14-digit form is accepted after trimming; an empty value or one
            // missing its seconds falls back to the local DateTime.Now.
            if (DateTime.TryParseExact((HostDateTime ?? "").Trim(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            return DateTime.Now;
        }
    }
}
