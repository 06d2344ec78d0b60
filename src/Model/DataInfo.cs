/*
 * Session counters and timestamps, stored in DATA.txt by Data.
 */
using System;

namespace Model
{
    /// <summary>Session progress data (DATA.txt).</summary>
    public class DataInfo
    {
        public string FinishTransac = "0";
        public int FileNumber;
        public DateTime FileOpenDate;
        public DateTime LastTransmitBlock;
        public DateTime LastTransmitTransaction;

        /// <summary>
        /// FileNumber runs 1..999999: incrementing from 999999 wraps to 1, so 0 appears only before
        /// the first increment.
        /// </summary>
        public void IncrementFileNumber()
        {
            FileNumber++;
            if (FileNumber > 999999)
                FileNumber = 1;
        }
    }
}
