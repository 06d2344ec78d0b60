namespace EmvTran
{
    /// <summary>
    /// The fields of one transaction record. PAN and track 2 are held masked with '*'.
    /// </summary>
    public class clsISO
    {
        public string uid = "";
        public IsoField mti_00 = new IsoField();
        public IsoField pan_02 = new IsoField();
        public IsoField tranType_03 = new IsoField();
        public IsoField transAmount_04 = new IsoField();
        public IsoField track2Data_35 = new IsoField();
        public IsoField currency_49 = new IsoField();
        public MessageSpecs messageSpecs_59 = new MessageSpecs();
    }

    /// <summary>Field 59 of the record.</summary>
    public class MessageSpecs
    {
        public IsoField solek = new IsoField();
    }
}
