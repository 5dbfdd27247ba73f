namespace Deadline.ProxyServer.API.ServiceModels
{
    /// <summary>
    /// The outcome of storing an uploaded file; an error description means it failed.
    /// </summary>
    public class BatchStatus
    {
        public string ErrorDescription { get; set; }
    }
}
