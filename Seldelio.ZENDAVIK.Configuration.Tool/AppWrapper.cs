/*
 * Starts the configuration tool: the static constructor reads three directory paths from a
 * machine-wide registry key and hooks assembly resolution, so libraries that normal probing cannot
 * find are loaded from those directories. Main then sets up the license and data manager, parses
 * the command line into AutoRun's static fields, and runs the WPF App unless help was requested.
 * When parsing succeeds, the exit code is AutoRun.Result after the App ends. When parsing fails,
 * no window opens and the exit code is BadCommandLineArgs (4).
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.ModuleIdentity;
using System.Text;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    public class AppWrapper
    {
        /// <summary>
        /// Directories searched by ResolveDependency, in priority order. An entry is null when its
        /// registry value is missing, unreadable or not a string, and such entries are skipped.
        /// </summary>
        static List<string> assemblyLookupDirectories;
        /// <summary>
        /// Set by -h or --help. Main then skips the UI but still returns AutoRun.Result.
        /// </summary>
        static bool showHelp;

        static AppWrapper()
        {
            assemblyLookupDirectories = new List<string>()
            {
                LookupRegValueData( "DriverBinDir" ) as string,
                LookupRegValueData( "CommonBinDir" ) as string,
                LookupRegValueData( "UtilsDir" ) as string
            };
            // Registered in the static constructor so the handler is in place before any statement
            // in Main runs.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler( ResolveDependency );
        }
        // Entry point
        [STAThread]
        static int Main( string[] args )
        {
#region Laser - Initialize License
            LicenseProvider.License = new LicenseHandler();
            LicenseProvider.License.LoadLicense( null );
#endregion

#region New data source scheme
            Data.DataManager.InitDataManager( false );
#endregion
            // A false return means an unknown argument or a missing file path, and the user has
            // already seen a message box about it.
            if( ProcessCommandLineArgs( args ) )
            {
                if( showHelp == false )
                {
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
                return (int)AutoRun.Result;
            }
            else
                return (int)AutoRun.OperationResult.BadCommandLineArgs;
        }
        static bool ProcessCommandLineArgs( string[] args )
        {
            if(args != null)
            {
                for(int i=0; i<args.Length; i++)
                {
                    // Number of arguments left after this one. For example, with {"--open-file",
                    // "a.cfg"} at i = 0, count is 1, so a path is available.
                    int count = args.Length - ( i + 1 );
                    switch( args[i] )
                    {
                        case "--open-file":
                            if( count >= 1 )
                            {
                                // The pre-increment consumes the path so the loop does not parse
                                // it as a flag. Any text is accepted, and a repeated --open-file
                                // keeps the last path.
                                AutoRun.ConfigFile = args[++i];
                            }
                            else
                            {
                                MessageBox.Show( "The target package software argument was specified but no package file path was provided.", "Argument Failure", MessageBoxButton.OK, MessageBoxImage.Hand );
                                return false;
                            }
                            break;
                        case "--deploy-config":
                            // Deploying also marks the run as automatic.
                            AutoRun.DeployConfig = true;
                            AutoRun.RunAutomatically = true;
                            break;
                        case "--no-reboot":
                            AutoRun.SuppressReboot = true;
                            break;
                        case "--help":
                        case "-h":
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine( "Seldelio Vehicle System Gateway Configuration Tool (1051646)" );
                                sb.AppendLine( "\nThe following command line arguments may be specified:\n" );
                                sb.AppendLine( "-h, --help\t\tShows this help information" );
                                sb.AppendLine( "--open-file [FILE]\tSpecifies the configuration file to open" );
                                sb.AppendLine( "--deploy-config\tDeploys the configuration to the target" );
                                sb.AppendLine( "--no-reboot\tSuppresses the post deploy reboot" );
                                sb.AppendLine( "\nThe following return codes may be issued:\n" );
                                // Each return code is listed as its number and its text, e.g.
                                // "4<tab>Bad command line arguments".
                                foreach( KeyValuePair<AutoRun.OperationResult, string> pair in AutoRun.OperationResultLookup() )
                                    sb.AppendLine( ( (int)pair.Key ).ToString() + "\t" + pair.Value );
                                sb.AppendLine();
                                MessageBox.Show( sb.ToString(), "Tool Help", MessageBoxButton.OK, MessageBoxImage.Asterisk );
                                // Parsing continues after help, so a later unknown argument still
                                // makes the method return false.
                                showHelp = true;
                            }
                            break;
                        default:
                            MessageBox.Show( $"An unknown argument \"{args[i]}\" was specified.", "Argument Failure", MessageBoxButton.OK, MessageBoxImage.Hand );
                            return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Reads a named value under the LocalMachine subkey, choosing the 64-bit registry view on
        /// a 64-bit OS so a 32-bit process reads the same key. Any exception is swallowed,
        /// including the NullReferenceException raised when the subkey is absent and OpenSubKey
        /// returns null. The caller therefore gets null for every failure as well as for a missing
        /// value.
        /// </summary>
        static object LookupRegValueData( string value )
        {
#region static object LookupRegValueData( string value )===========================
            object resultData = null;
            try
            {
                if( Environment.Is64BitOperatingSystem )
                {
                    using( RegistryKey baseKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) )
                    using( RegistryKey subKey = baseKey.OpenSubKey( @"SOFTWARE\Seldelio\ECD\BRIROTIX", false ) )
                        resultData = (subKey.GetValue( value ));
                }
                else
                {
                    using( RegistryKey baseKey = RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32 ) )
                    using( RegistryKey subKey = baseKey.OpenSubKey( @"SOFTWARE\Seldelio\ECD\BRIROTIX", false ) )
                        resultData = (subKey.GetValue( value ));
                }
            }
            catch
            {
            }
            return resultData;
#endregion
        }
        static Assembly ResolveDependency( object sender, ResolveEventArgs e )
        {
#region static Assembly ResolveDependency( object sender, ResolveEventArgs e )=====
            Assembly assembly = null;
            AssemblyName assemblyName = new AssemblyName( e.Name );
            // Filter out attempts to resolve our satellite assemblies (or else we will fail)
            if( !assemblyName.Name.EndsWith( ".resources" ) )
            {
                foreach( string path in assemblyLookupDirectories )
                {
                    if( path == null )
                        continue;
                    string assemblyPath = Path.Combine( path, $"{assemblyName.Name}.dll" );
                    if( File.Exists( assemblyPath ) )
                    {
                        assembly = Assembly.LoadFrom( assemblyPath );
                        break;
                    }
                }
            }
            return assembly;
#endregion
        }
    }
}
