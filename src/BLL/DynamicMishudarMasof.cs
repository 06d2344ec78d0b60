/*
 * Reads DynamicMishudarMasofInfo from wd + "DynamicMishudarMasof.txt". It has no write method, and
 * a missing or blank file gives null.
 */
using Model;

namespace BLL
{
    public class DynamicMishudarMasof : XmlData<DynamicMishudarMasofInfo>
    {
        /// <summary>wd + "DynamicMishudarMasof.txt" (message 1002); missing: null and err.</summary>
        public DynamicMishudarMasofInfo GetDynamicMishudarMasof(ref string err, string wd)
        {
            return ReadFile(ref err, wd + "DynamicMishudarMasof.txt", false);
        }
    }
}
