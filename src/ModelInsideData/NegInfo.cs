namespace ModelInsideData
{
    /// <summary>A text blacklist record (NEG.txt).</summary>
    public class NegInfo
    {
        public string CardNumber = "";
    }
}
