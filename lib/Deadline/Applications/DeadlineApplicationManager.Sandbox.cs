using System;

namespace Deadline.Applications
{
    public partial class DeadlineApplicationManager : IDisposable
    {
        /// <summary>
        /// Ends the program's connection to the repository.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
