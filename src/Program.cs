/*
 * Reads application settings from the appSettings section into public fields, replacing missing,
 * unparsable or out-of-range values with defaults. Each setting has its own try/catch, so one bad
 * value cannot stop the others from loading. The directory settings get a trailing backslash so
 * file names can be appended directly, and the log directory is created while loading.
 */
using System;
using System.Windows.Forms;
using System.Configuration;

public class ConfigApp
{
    public int MaxTranInBlock;
    public bool DuplicateTransmit;
    public int ReceiveTimeOut = 30000;
    public int ConnectTimeOut = 10000;
    public string TracePath = "";
    public Int64 MaxSizeLogFile = 1;
    public int ReceiveRetries = 1;
    public string WorkingDirectory = "";
    public string LogDirectoryPath = "";
    public int ProtectionScope = 1;
    public string DownloadDirectory = "";
    public string ReceiveEncoding = "";
    public string NegPath = "";
    public ConfigApp()
    {
        try
        {
            try
            {
                // Convert.ToInt32 turns a missing key (null) into 0, which falls below 500 and
                // becomes 30000. For example, "200" becomes 30000, while "5000" is kept.
                ReceiveTimeOut = Convert.ToInt32(ConfigurationManager.AppSettings["ReceiveTimeOut"]);
                if (ReceiveTimeOut < 500)
                    ReceiveTimeOut = 30000;
            }
            catch { ReceiveTimeOut = 30000; }

            try
            {
                // Same rule as ReceiveTimeOut: values under 500, a missing key included, become
                // 10000. The result is the upper bound for TCPConnection.Connect's wait.
                ConnectTimeOut = Convert.ToInt32(ConfigurationManager.AppSettings["ConnectTimeOut"]);
                if (ConnectTimeOut < 500)
                    ConnectTimeOut = 10000;
            }
            catch { ConnectTimeOut = 10000; }

            try
            {
                // A missing key defaults to "1" through the null-coalescing operator, and a
                // non-numeric value falls to the catch, which also gives 1.
                ReceiveRetries = Convert.ToInt32(ConfigurationManager.AppSettings["ReceiveRetries"] ?? "1");
            }
            catch { ReceiveRetries = 1; }

            try
            {
                TracePath = ConfigurationManager.AppSettings["TracePath"];
            }
            catch { TracePath = ""; }

            try
            {
                // A missing key gives 0, and anything below 1000 becomes 3000000.
                MaxSizeLogFile = Convert.ToInt64(ConfigurationManager.AppSettings["MaxSizeLogFile"]);
                if (MaxSizeLogFile < 1000)
                    MaxSizeLogFile = 3000000;
            }
            catch { MaxSizeLogFile = 3000000; }

            try
            {
                WorkingDirectory = ConfigurationManager.AppSettings["WorkingDirectory"];
                // A missing key yields null; its Substring call throws, and the catch sets an
                // empty string.
                if (WorkingDirectory != "" && WorkingDirectory.Substring(WorkingDirectory.Length - 1, 1) != @"\")
                    WorkingDirectory += @"\";
            }
            catch { WorkingDirectory = ""; }

            try
            {
                try
                {
                    LogDirectoryPath = ConfigurationManager.AppSettings["LogDirectoryPath"];
                }
                catch
                {
                    LogDirectoryPath = "";
                }

                // Without a configured path, the log directory is "LOGS", under WorkingDirectory
                // when that is set.
                if (string.IsNullOrEmpty(LogDirectoryPath))
                {
                    LogDirectoryPath = "LOGS";
                    if (WorkingDirectory != "")
                        LogDirectoryPath = WorkingDirectory + LogDirectoryPath;
                }
                // Called before the backslash is added. Any exception in this block leaves
                // LogDirectoryPath empty.
                PRUtility.Helper.CreateDir(LogDirectoryPath);
                if (LogDirectoryPath != "" && LogDirectoryPath.Substring(LogDirectoryPath.Length - 1, 1) != @"\")
                    LogDirectoryPath += @"\";
            }
            catch { LogDirectoryPath = ""; }

            try
            {
                MaxTranInBlock = Convert.ToInt32(ConfigurationManager.AppSettings["MaxTranInBlock"]);
                // Zero, a missing key included, becomes 10.
                if (MaxTranInBlock == 0)
                    MaxTranInBlock = 10;
            }
            catch { MaxTranInBlock = 10; }

            try
            {
                ProtectionScope = Convert.ToInt32(ConfigurationManager.AppSettings["ProtectionScope"]);
                // Zero or a missing key becomes 2, but an unparsable value becomes 1.
                if (ProtectionScope == 0)
                    ProtectionScope = 2;
            }
            catch { ProtectionScope = 1; }

            try
            {
                // Used by TCPConnection.SendRequest to decode reply headers and bodies.
                if (ConfigurationManager.AppSettings["ReceiveEncoding"] != null && ConfigurationManager.AppSettings["ReceiveEncoding"] != "")
                    ReceiveEncoding = ConfigurationManager.AppSettings["ReceiveEncoding"];
                else
                    ReceiveEncoding = "iso-8859-8";
            }
            catch { ReceiveEncoding = "iso-8859-8"; }

            try
            {
                DownloadDirectory = ConfigurationManager.AppSettings["DownloadDirectory"];
                if (DownloadDirectory != "" && DownloadDirectory.Substring(DownloadDirectory.Length - 1, 1) != @"\")
                    DownloadDirectory += @"\";
            }
            catch { DownloadDirectory = ""; }

            try
            {
                string sDuplicateTransmit = ConfigurationManager.AppSettings["DuplicateTransmit"];
                // Only a case-insensitive "TRUE" gives true. A missing or empty key keeps the
                // field's default of false.
                if (!string.IsNullOrEmpty(sDuplicateTransmit))
                    DuplicateTransmit = sDuplicateTransmit.ToUpper() == "TRUE" ? true : false;
            }
            catch { DuplicateTransmit = false; }

            try
            {
                NegPath = ConfigurationManager.AppSettings["NegPath"];
                if (NegPath != "" && NegPath.Substring(NegPath.Length - 1, 1) != @"\")
                    NegPath += @"\";
            }
            catch { NegPath = ""; }
        }
        catch { }
    }
}
