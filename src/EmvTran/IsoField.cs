namespace EmvTran
{
    /// <summary>One field of a transaction record.</summary>
    public class IsoField
    {
        public string value = "";
    }
}
