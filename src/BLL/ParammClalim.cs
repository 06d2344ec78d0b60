using Model;

namespace BLL
{
    public class ParammClalim : XmlData<ParammClalimInfo>
    {
        /// <summary>wd + "ParammClalim.txt" (message 1003); missing: null and err.</summary>
        public ParammClalimInfo GetParammClalim(ref string err, string wd)
        {
            return ReadFile(ref err, wd + "ParammClalim.txt", false);
        }
    }
}
