using System.Threading;

namespace FranticX.Threading
{
    public static class Thread2
    {
        /// <summary>
        /// A new thread, not yet started.
        /// </summary>
        public static Thread CreateThread( ThreadStart start )
        {
            return new Thread( start );
        }

        /// <summary>
        /// Sleeps; there is no window message queue to pump here.
        /// </summary>
        public static void SleepAndPump( int milliseconds )
        {
            Thread.Sleep( milliseconds );
        }
    }
}
