namespace FranticX.Diagnostics.Tracing
{
    /// <summary>
    /// Where Trace2 output goes: Always writes to the console and the log writer, WriteLog to the log writer only.
    /// </summary>
    public enum TraceRouting
    {
        Always,
        WriteLog
    }
}
