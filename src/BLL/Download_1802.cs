using Model;

namespace BLL
{
    /// <summary>Message 1802.</summary>
    public class Download_1802 : XmlData<DownloadInfo_1802>
    {
    }
}
