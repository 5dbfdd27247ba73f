using System;

using Deadline.Configuration;
using FranticX.Applications;

namespace Deadline.Submission
{
    /// <summary>
    /// Carries out a deadlinecommand command line.
    /// </summary>
    public static class Submit
    {
        public static int Perform( string[] args )
        {
            if( args.Length == 1 && string.Equals( args[0], "Version", StringComparison.OrdinalIgnoreCase ) )
            {
                Console.WriteLine( DeadlineConfig.VersionText );
                return Application2.SuccessCode;
            }

            PrintUsage();
            return Application2.ErrorCode;
        }

        private static void PrintUsage()
        {
            Console.WriteLine( "Usage: deadlinecommand <command>" );
            Console.WriteLine( "Commands:" );
            Console.WriteLine( "  Version    Prints the version." );
        }
    }
}
