namespace ModelInsideData
{
    /// <summary>Hashes of the PIN-pad files the terminal holds.</summary>
    public class PPHashInfo
    {
        public string PinPadParamsHash = "";
        public string CAKeysHash = "";
        public string BinHash = "";
    }
}
