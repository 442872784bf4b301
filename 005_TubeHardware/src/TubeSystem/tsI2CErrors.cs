namespace TubeSystem
{
    /// <summary>
    /// Counts the failed I2C transfers of a camera, separately for reading and writing.
    /// </summary>
    public class tsI2CErrors
    {
        public class tsI2CTransferErrors
        {
            public int Errors;

            public void ParseReturnCode(int aReturnCode)
            {
                if (aReturnCode != 0)
                {
                    Errors++;
                }
            }
        }

        public readonly tsI2CTransferErrors Read = new tsI2CTransferErrors();
        public readonly tsI2CTransferErrors Write = new tsI2CTransferErrors();

        public int Errors { get { return Read.Errors + Write.Errors; } }
    }
}
