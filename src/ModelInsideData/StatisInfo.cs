/*
 * Statistics for one transactions file: its number, open date, session and backup name, plus
 * per-solek and per-currency totals that SetSolek builds one transaction at a time.
 */
using System;
using System.Collections.Generic;

namespace ModelInsideData
{
    /// <summary>Statistics of one transmitted transactions file.</summary>
    public class StatisInfo
    {
        public int FileNumber;
        public DateTime DateOpenFile;
        public long SessionNumber;
        public DateTime Date;
        public string BackupFileName = "";
        public List<SolekInfo> Soleks = new List<SolekInfo>();

        public StatisInfo()
        {
        }

        public StatisInfo(int fileNumber, DateTime dateOpenFile)
        {
            FileNumber = fileNumber;
            DateOpenFile = dateOpenFile;
        }

        /// <summary>Counts a transaction in the totals of its solek and currency (refund "20" is debit).</summary>
        public void SetSolek(int solek, string currency, string tranType, string amount, string mti)
        {
            // Totals are keyed by the solek and currency pair; the first transaction of a new pair
            // adds its entry.
            SolekInfo info = Soleks.Find(x => x.Solek == solek && x.Currency == currency);
            if (info == null)
            {
                info = new SolekInfo();
                info.Solek = solek;
                info.Currency = currency;
                Soleks.Add(info);
            }
            long sum;
            // An amount that does not parse leaves sum at 0 but is still counted. Two
            // "000000001500" credits give Count 2 and CreditSum 3000.
            long.TryParse(amount, out sum);
            info.Count++;
            if (tranType == "20")
                info.DebitSum += sum;
            else
                info.CreditSum += sum;
        }
    }

    public class SolekInfo
    {
        public int Solek;
        public string Currency = "";
        public int Count;
        public long CreditSum;
        public long DebitSum;
    }
}
