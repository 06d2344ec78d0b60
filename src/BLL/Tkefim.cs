using Model;

namespace BLL
{
    /// <summary>Messages 1059..1066.</summary>
    public class Tkefim : XmlData<TkefimInfo>
    {
    }
}
