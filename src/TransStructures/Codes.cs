using System.Collections.Generic;

namespace TransStructures
{
    public static class TransError
    {
        /// <summary>Text of a known reason code, "" otherwise.</summary>
        public static string GetReasonCodeText(int reason)
        {
            switch (reason)
            {
                case (int)ReasonFailed.NoFuther_1:
                    return "נדרשת התחלה מחדש";
                case (int)ReasonFailed.NewRetailer_1023:
                    return "מסוף חדש";
                case (int)ReasonFailed.NewBlackList_9999:
                    return "קיים קובץ חסומים חדש";
                default:
                    return "";
            }
        }
    }

    public static class AshEMVCodes
    {
        /// <summary>By DataFinishTransac: the stage that runs after that step was saved.</summary>
        public static readonly List<string> FinishTransacDesc = new List<string>
        {
            "",                         // Command
            "עדכון פרמטרים",            // Connect
            "שידור עסקאות",             // UpdateParamam
            "קבלת קובץ חסומים",         // SendNeg
            "עדכון פרמטרים ל-PINPAD",   // PinPadParam
            "עדכון גירסה",              // UpdateFromDonwLoad
            ""                          // Done
        };
    }

    public static class PPConst
    {
        /// <summary>Names of the PIN-pad files (.xml data, .txt hash).</summary>
        public static string[] GetPPConst()
        {
            return new[] { "Config", "CAKey", "BinTable" };
        }
    }
}
