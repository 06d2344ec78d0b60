namespace Model
{
    /// <summary>How the terminal connects to the host.</summary>
    public enum ConnectType
    {
        TCP = 0,
        SSL = 1
    }
}
