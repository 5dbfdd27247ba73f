using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace FranticX.Threading
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task and throws its own exception, not an AggregateException.
        /// </summary>
        public static void NiceResult( this Task task )
        {
            try
            {
                task.Wait();
            }
            catch( System.AggregateException e ) when( e.InnerExceptions.Count == 1 )
            {
                ExceptionDispatchInfo.Capture( e.InnerException ).Throw();
            }
        }
    }
}
