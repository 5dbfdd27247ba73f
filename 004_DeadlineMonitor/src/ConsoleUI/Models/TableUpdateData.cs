namespace DeadlineMonitor.ConsoleUI.Models
{
    /// <summary>
    /// What a table model sends its observers when its rows change; it carries nothing, so they
    /// read the model again.
    /// </summary>
    public struct TableUpdateData
    {
    }
}
