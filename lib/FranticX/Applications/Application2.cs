namespace FranticX.Applications
{
    /// <summary>
    /// The exit codes that the programs return.
    /// </summary>
    public static class Application2
    {
        public const int SuccessCode = 0;
        public const int ErrorCode = 1;
    }
}
