/*
 * Holds ManufID: "WS" or "POS" from the bool constructor, "" from the parameterless one.
 */
namespace Model
{
    public class SoftwareTypeInfo
    {
        public string ManufID = "";

        public SoftwareTypeInfo()
        {
        }

        public SoftwareTypeInfo(bool ws)
        {
            ManufID = ws ? "WS" : "POS";
        }
    }
}
