/*
 * Terminal settings read from START.txt by Start, with two helpers that derive values from the
 * stored fields.
 */
using System.Xml.Serialization;

namespace Model
{
    /// <summary>Terminal settings (START.txt).</summary>
    public class StartInfo
    {
        public long RetailerNumber;
        public string Address = "";
        public int TcpipPort;
        public ConnectType ConnectByType;
        public string ThumbPrint = "";
        public bool DynamicPrint;
        public bool PrintOnScreen;
        public bool PrintOnPrinter;
        public string PrinterName = "";
        public int BackUpTran;
        public string SizeOfNegBlock = "";
        public bool AutoSetDateTime;
        public int MsgBxTimeOut;
        public bool ReceiptHebrewReverse;

        /// <summary>
        /// XmlIgnore keeps this computed string out of START.txt; it is just RetailerNumber's
        /// decimal text.
        /// </summary>
        [XmlIgnore]
        public string RetailerNumber_s { get { return RetailerNumber.ToString(); } }

        /// <summary>SizeOfNegBlock as a number, 0 when not numeric.</summary>
        public int GetNegBlockValue()
        {
            // int.TryParse accepts surrounding spaces and a sign, so " 12 " gives 12 and "-3"
            // gives -3, while "" or "abc" gives 0.
            int n;
            return int.TryParse(SizeOfNegBlock, out n) ? n : 0;
        }
    }
}
