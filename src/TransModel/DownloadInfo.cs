namespace TransModel
{
    /// <summary>A downloaded file as listed in download.xml.</summary>
    public class DownloadInfo
    {
        public string FileName = "";
        public string ManufId = "";
        public string Model = "";
        public string FileVersion = "";
        public long FileLen;
        public string FVV = "";
        public string FvvType = "";
    }
}
