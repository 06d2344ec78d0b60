namespace ModelInsideData
{
    /// <summary>A hashed blacklist record (NEG.bin).</summary>
    public class NegHashInfo
    {
        public static int HASH_LEN = 20;

        /// <summary>Uppercase hex of the HASH_LEN hash bytes.</summary>
        public string CardNumber = "";
        public byte ListType;

        /// <summary>Record length in bytes: the hash and the list type.</summary>
        public static int GetLength()
        {
            return HASH_LEN + 1;
        }
    }
}
