using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FranticX.Processes
{
    public static class Process2
    {
        private static Mutex m_applicationMutex;

        /// <summary>
        /// Takes the mutex of this program for its client folder (DEADLINE_HOME); false when another instance
        /// holds it.
        /// </summary>
        public static bool GetApplicationMutex()
        {
            string key = AppDomain.CurrentDomain.FriendlyName + "|" + ( Environment.GetEnvironmentVariable( "DEADLINE_HOME" ) ?? Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ) );
            Mutex mutex = new Mutex( false, "app-" + Convert.ToHexString( SHA1.HashData( Encoding.UTF8.GetBytes( key ) ) ) );
            try
            {
                if( !mutex.WaitOne( 0 ) )
                {
                    mutex.Dispose();
                    return false;
                }
            }
            catch( AbandonedMutexException )
            {
                // The last holder died without returning it: it is ours now.
            }
            m_applicationMutex = mutex;
            return true;
        }

        public static void ReturnApplicationMutex()
        {
            m_applicationMutex?.ReleaseMutex();
            m_applicationMutex?.Dispose();
            m_applicationMutex = null;
        }
    }
}
