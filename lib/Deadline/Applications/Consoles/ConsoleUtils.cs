using System;

using Deadline.Configuration;
using FranticX.Applications.Consoles;

namespace Deadline.Applications.Consoles
{
    public static partial class ConsoleUtils
    {
        /// <summary>
        /// A console program has its console on every system here, so there is nothing to attach.
        /// </summary>
        public static void AttachConsoleWindowIfNeeded( CommandLineParser parser )
        {
        }

        /// <summary>
        /// Prints the usage (-help), the about text (-about) or the version (-version) when asked; true when
        /// one of them was.
        /// </summary>
        public static bool ParserInformationRequested( CommandLineParser parser )
        {
            bool requested = false;
            if( parser.GetFlag( "-help" ) )
            {
                Console.Write( parser.GetUsage() );
                requested = true;
            }
            if( parser.GetFlag( "-about" ) )
            {
                Console.WriteLine( DeadlineConfig.GetAboutText() );
                requested = true;
            }
            if( parser.GetFlag( "-version" ) )
            {
                Console.WriteLine( DeadlineConfig.VersionText );
                requested = true;
            }
            return requested;
        }
    }
}
