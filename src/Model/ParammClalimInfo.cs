/*
 * Two integers from message 1003 XML, read by ParammClalim; both default to 0.
 */
namespace Model
{
    /// <summary>Message 1003 data.</summary>
    public class ParammClalimInfo
    {
        public int Version;
        public int num_of_neg_records;
    }
}
