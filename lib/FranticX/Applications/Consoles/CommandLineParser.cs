using System;
using System.Collections.Generic;
using System.Text;

namespace FranticX.Applications.Consoles
{
    /// <summary>
    /// What the parser does with an argument it does not know, or a setting given without its value.
    /// </summary>
    public enum CommandLineParserErrorMode
    {
        /// <summary>
        /// Exception, ExceptionErrors and Strict all throw an ArgumentException carrying only the
        /// message.
        /// </summary>
        Exception,
        ExceptionErrors,
        Strict,
        IncludeUsage,
        Exit,
        Ignore,
        CommandIgnoreUnknownArgs
    }

    /// <summary>
    /// Reads "-flag" and "-setting value" arguments that the program registered, with their help texts.
    /// </summary>
    public class CommandLineParser
    {
        private class Option
        {
            public string Name;
            public string Help;
            public bool IsSetting;
            public string DefaultValue;
            public string Value;
            public bool Given;
        }

        /// <summary>
        /// Options are kept in registration order, and the usage lists them in that order. If a
        /// name is registered twice, the first registration wins.
        /// </summary>
        private readonly List<Option> m_options = new List<Option>();
        private readonly CommandLineParserErrorMode m_errorMode;
        private readonly StringComparison m_comparison;
        private readonly string m_programName;

        /// <summary>
        /// Names are matched without regard to case unless caseSensitive; the usage names programName, else
        /// this process.
        /// </summary>
        public CommandLineParser( CommandLineParserErrorMode errorMode, bool caseSensitive = false, string programName = null )
        {
            m_errorMode = errorMode;
            m_comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            m_programName = programName ?? AppDomain.CurrentDomain.FriendlyName;
        }

        public void AddFlag( string name, string help )
        {
            m_options.Add( new Option { Name = name, Help = help } );
        }

        public void AddSetting( string name, string help )
        {
            AddSetting( name, null, help );
        }

        public void AddSetting( string name, string defaultValue, string help )
        {
            m_options.Add( new Option { Name = name, Help = help, IsSetting = true, DefaultValue = defaultValue } );
        }

        public void ParseArguments( string[] args )
        {
            for( int i = 0; i < args.Length; i++ )
            {
                // A setting's value is consumed by ++i below and never looked up as an option,
                // even if it spells one.
                Option option = Find( args[i] );
                if( option == null )
                {
                    // In the two ignore modes, the unknown argument is skipped and parsing goes on
                    // with the next one.
                    Error( "Unknown argument: " + args[i] );
                }
                else if( !option.IsSetting )
                {
                    option.Given = true;
                }
                else if( i + 1 < args.Length )
                {
                    option.Given = true;
                    // A setting given twice keeps its last value. A flag given twice is the same
                    // as given once.
                    option.Value = args[++i];
                }
                else
                {
                    // In the ignore modes, the setting stays not given, so GetSetting returns its
                    // default.
                    Error( "The setting " + option.Name + " needs a value." );
                }
            }
        }

        /// <summary>
        /// Whether the flag was given; false for a name that was never registered.
        /// </summary>
        public bool GetFlag( string name )
        {
            Option option = Find( name );
            return option != null && !option.IsSetting && option.Given;
        }

        /// <summary>
        /// The setting's value, its default when it was not given, or null.
        /// </summary>
        public string GetSetting( string name )
        {
            Option option = Find( name );
            return option == null || !option.IsSetting ? null : option.Given ? option.Value : option.DefaultValue;
        }

        public string GetUsage()
        {
            StringBuilder usage = new StringBuilder( "Usage: " + m_programName + " [options]" + Environment.NewLine );
            foreach( Option option in m_options )
            {
                string name = option.IsSetting ? option.Name + " <value>" : option.Name;
                // Names are padded to 24 columns. A longer name pushes its help text further
                // right.
                usage.Append( "  " ).Append( name.PadRight( 24 ) ).Append( ' ' ).Append( option.Help ).Append( Environment.NewLine );
            }
            return usage.ToString();
        }

        private Option Find( string name )
        {
            return m_options.Find( o => string.Equals( o.Name, name, m_comparison ) );
        }

        private void Error( string message )
        {
            switch( m_errorMode )
            {
                case CommandLineParserErrorMode.Ignore:
                case CommandLineParserErrorMode.CommandIgnoreUnknownArgs:
                    return;
                case CommandLineParserErrorMode.Exit:
                    Console.WriteLine( message );
                    Console.Write( GetUsage() );
                    // The process ends here with the error code, so the return is never reached.
                    Environment.Exit( Application2.ErrorCode );
                    return;
                case CommandLineParserErrorMode.IncludeUsage:
                    throw new ArgumentException( message + Environment.NewLine + GetUsage() );
                default:
                    throw new ArgumentException( message );
            }
        }
    }
}
