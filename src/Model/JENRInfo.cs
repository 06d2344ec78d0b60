/*
 * Terminal state saved in JENR.txt, including a fixed set of TkefimManpik entries.
 */
using System;

namespace Model
{
    public class TkefimManpik
    {
        public int manpik;
        public DateTime TkefimFutureManpik;
    }

    /// <summary>Terminal state kept between sessions (JENR.txt).</summary>
    public class JENRInfo
    {
        public long Retailer;
        public int NegRestartCode;
        public int BlackListGen;
        public int DynamicMishudarMasofVer;
        public int ParammClalimVer;
        public TkefimManpik[] repeatTkefimManpik;

        /// <summary>
        /// Fills all eight slots with empty entries, so a fresh JENRInfo, as ReadFile returns for a
        /// missing JENR.txt, has no null elements.
        /// </summary>
        public JENRInfo()
        {
            repeatTkefimManpik = new TkefimManpik[8];
            for (int i = 0; i < repeatTkefimManpik.Length; i++)
                repeatTkefimManpik[i] = new TkefimManpik();
        }
    }
}
