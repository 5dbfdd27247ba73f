namespace FranticX.Diagnostics
{
    /// <summary>
    /// Declared from least to most severe. The underlying values 0, 1 and 2 follow that order.
    /// </summary>
    public enum TraceLogLevel
    {
        Info,
        Warning,
        Error
    }
}
