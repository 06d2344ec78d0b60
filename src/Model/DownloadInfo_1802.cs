/*
 * Message 1802's file list; each entry keeps all its values as strings that default to "".
 */
namespace Model
{
    /// <summary>Message 1802: the list of files to download.</summary>
    public class DownloadInfo_1802
    {
        /// <summary>
        /// This has no initializer, so a new object holds null here, not an empty array.
        /// </summary>
        public RecordsDataDownload_1802[] records;
    }

    public class RecordsDataDownload_1802
    {
        public string File_Name = "";
        public string File_version = "";
        public string File_len = "";
        public string manuf_id = "";
        public string model = "";
        public string FVV = "";
        public string fvv_type = "";
    }
}
