using System;

namespace Model
{
    /// <summary>Messages 1059..1066 data.</summary>
    public class TkefimInfo
    {
        /// <summary>
        /// DateTime.MinValue when the XML leaves it out.
        /// </summary>
        public DateTime FutureDate;
        public string Data = "";
    }
}
