namespace TubeBase
{
    /// <summary> Registration result of a repeat: shift in X and Y against the reference </summary>
    public struct sRegistration
    {
        public int RegX;
        public int RegY;
        public bool MayBeWrong;

        public static readonly sRegistration Zero = new sRegistration();
    }
}
