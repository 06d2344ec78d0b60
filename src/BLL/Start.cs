using Model;

namespace BLL
{
    public class Start : XmlData<StartInfo>
    {
        /// <summary>wd + "START.txt"; missing: null and err.</summary>
        public StartInfo GetStartInfo(ref string err, string wd)
        {
            return ReadFile(ref err, wd + "START.txt", false);
        }
    }
}
