/*
 * Prepares the process before the WPF application starts, then turns the outcome into an exit
 * code. The static constructor reads three install directories from the registry and hooks an
 * assembly resolver that searches them for DLLs the runtime cannot find. Main checks free memory,
 * parses the command line into the static AutoRun settings, runs App unless help was requested,
 * and returns AutoRun.Result, which the windows may change while the application runs. AutoRun is
 * the state shared between the argument parser, App and MainWindow, and its OperationResult values
 * are also the return codes listed in the help text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Seldelio.ZENDAVIK.WPF.Controls;
using Microsoft.VisualBasic.Devices;

namespace Seldelio.ZENDAVIK.GUS.GUI
{
    public class AppWrapper
    {
        /// <summary>
        /// Search order for ResolveDependency; an entry is null when its registry value is absent
        /// or could not be read.
        /// </summary>
        private static List<string> assemblyLookupDirectories;
        /// <summary>
        /// Set by --help or -h so Main skips the GUI but still returns AutoRun.Result.
        /// </summary>
        private static bool showHelp = false;

        /// <summary>
        /// Runs before Main executes, because Main is a static member of this class, so the
        /// resolver is in place before any type from the referenced libraries is loaded.
        /// </summary>
        static AppWrapper()
        {
            assemblyLookupDirectories = new List<string>
            {
                LookupRegValueData("DriverBinDir") as string,
                LookupRegValueData("CommonBinDir") as string,
                LookupRegValueData("UtilsDir") as string,
            };

            // Hook up our custom assembly resolver.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveDependency;
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Physical and virtual figures are added together, so the check below fails only when
            // their sum is under the threshold.
            ulong available_phys = new ComputerInfo().AvailablePhysicalMemory;
            ulong available_virt = new ComputerInfo().AvailableVirtualMemory;

            if((available_phys + available_virt) < 209700000) // Roughly 200 Megabytes.
            {
                PMsgBox.Show("There is insufficient system memory available to run the PVSG System Update tool. Please close some open applications and try again.", "Out of Memory", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                return (int)AutoRun.OperationResult.InsufficientMemory;
            }
            
            // A false result means an error dialog has already been shown for an unknown argument
            // or a missing value.
            if(ProcessCommandLineArgs(args))
            {
                if(!showHelp)
                {
                    // Now initialize the real program.
                    App app = new App();
                    app.InitializeComponent();
                    // Run blocks until the application shuts down; App or MainWindow may set
                    // AutoRun.Result in the meantime, and that value becomes the exit code below.
                    app.Run();                    
                }

                // With only --help no window runs, so Result is still the Success set by the
                // AutoRun static constructor and the code is 0.
                return (int)AutoRun.Result;
            }
            else
            {
                return (int)AutoRun.OperationResult.BadCommandLineArgs;
            }            
        }

        /// <summary>
        /// Walks the arguments left to right, and options that take a value consume the next entry
        /// by advancing i, so "--pkg a.pkg --autorun" sets the package to "a.pkg" and then sets
        /// RunAutomatically. Returns true for a null array or when every argument was accepted.
        /// </summary>
        private static bool ProcessCommandLineArgs(string[] args)
        {
            if(args != null)
            {
                for(int i = 0; i < args.Length; i++)
                {
                    // Number of arguments after the current one, used to check that a value
                    // follows the option.
                    int remaining = args.Length - (i + 1);

                    switch(args[i])
                    {
                        default:
                            PMsgBox.Show("An unknown argument \"" + args[i] + "\" was specified.", "Argument Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                            return false;

                        case "--pkg":
                            // The value must exist and must not look like another option, so
                            // "--pkg --autorun" is rejected rather than taking "--autorun" as the
                            // path.
                            if(remaining >= 1 && !args[i + 1].StartsWith("--"))
                            {
                                AutoRun.TargetSoftwarePackage = args[++i];
                            }
                            else
                            {
                                PMsgBox.Show("The target package software argument was specified but no package file path was provided.", "Argument Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                return false;
                            }
                            break;

                        case "--autorun":
                            AutoRun.RunAutomatically = true;
                            break;

                        case "--no-confirm":
                            AutoRun.NoConfirm = true;
                            break;

                        case "--pwd":
                            if(remaining >= 1 && !args[i + 1].StartsWith("--"))
                            {
                                AutoRun.PackagePassword = args[++i];
                            }
                            else
                            {
                                PMsgBox.Show("The package password argument was specified but no password was provided.", "Argument Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                                return false;
                            }
                            break;

                        // Help does not end parsing: later arguments are still processed, and an
                        // unknown one still makes the method return false.
                        case "--help":
                        case "-h":
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Seldelio Vehicle System Gateway Update Tool (1051606)");
                            sb.AppendLine("\nThe following command line arguments may be specified:\n");
                            sb.AppendLine("-h, --help\t\tShows this help information.");
                            sb.AppendLine("--pkg [PACKAGE]\tSpecifies the target software package to use.");
                            sb.AppendLine("--autorun\t\tTool operation is semi-automatic. To facilitate\t\t\tautomatic operation, other commands must\t\t\tbe specified in addition. Dialog boxes will be\t\t\tsuppressed where possible.");
                            sb.AppendLine("--no-confirm\tTool will not check for a successful update after\t\t\tcompletion. Success is immediately assumed.");
                            sb.AppendLine("--pwd [PASSWORD]\tThe password for the package specified at --pkg.");
                            sb.AppendLine("\nThe following return codes may be issued:\n");
                            // Lists every OperationResult with its numeric value, which is the
                            // exit code Main can return.
                            foreach(KeyValuePair<AutoRun.OperationResult, string> kvp in AutoRun.OperationResultLookup())
                            {
                                sb.AppendLine((int)kvp.Key + "\t" + kvp.Value);
                            }
                            sb.AppendLine();
                            System.Windows.MessageBox.Show(sb.ToString(), "Tool Help", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                            showHelp = true;
                            break;
                    }
                }
            }
            else return true;

            return true;
        }

        /// <summary>
        /// Reads a named value under the vendor key in HKLM; returns null if the key or value is
        /// missing or any access fails, because the catch discards the error.
        /// </summary>
        private static object LookupRegValueData(string value)
        {
            object readValue = null;
            try
            {
                // Choosing the 64-bit view explicitly on a 64-bit system means a 32-bit process
                // reads the same key rather than the redirected WOW6432Node copy.
                if (Environment.Is64BitOperatingSystem)
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                    {
                        readValue = key.GetValue(value);
                    }
                }
                else
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Seldelio\ECD\PVSG", false))
                    {
                        readValue = key.GetValue(value);
                    }
                }
            }
            catch { }
            return readValue;
        }

        /// <summary>
        /// AssemblyResolve handler: turns a failed load into a search of the registry directories,
        /// returning the first match, or null so the runtime reports the original failure.
        /// </summary>
        private static System.Reflection.Assembly ResolveDependency(object sender, ResolveEventArgs e)
        {
            System.Reflection.Assembly assemblyAsNeeded = null;
            // Parsing the display name drops culture and key details, so "Foo, Culture=neutral,
            // PublicKeyToken=null" yields "Foo", which is looked for as "Foo.dll".
            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName(e.Name);
            string dllName = assemblyName.Name;

            // Requests for satellite resource assemblies are left unresolved, so no directory is
            // searched for them.
            if (!dllName.EndsWith(".resources"))
            {
                foreach (string fqAssemblyName in assemblyLookupDirectories)
                {
                    // Skips directories whose registry value could not be read.
                    if (string.IsNullOrEmpty(fqAssemblyName)) continue;

                    string candidate = Path.Combine(fqAssemblyName, (dllName + ".dll"));
                    if (File.Exists(candidate))
                    {
                        // The first directory that contains the file wins, in the order
                        // DriverBinDir, CommonBinDir, UtilsDir.
                        assemblyAsNeeded = System.Reflection.Assembly.LoadFrom(candidate);
                        break;
                    }
                }
            }

            return assemblyAsNeeded;
        }
    }

    /// <summary>
    /// Process-wide settings filled from the command line and read by the GUI, plus the result that
    /// Main returns as the exit code.
    /// </summary>
    public static class AutoRun
    {
        /// <summary>
        /// Members take consecutive values from 0, so their order fixes the exit codes; inserting a
        /// member renumbers every later code.
        /// </summary>
        public enum OperationResult
        {
            Success = 0,
            FailedWrongMode,
            GeneralFailure,
            FailedNoSuchFile,
            FailedWrongPassword,
            InsufficientMemory,
            BadCommandLineArgs,
            PasswordRequired,
            CommsFailure,
            DriverFailure,
            PackageOpenFailure,
            OperationTimeout,
            PackageNotCompatible
        }

        /// <summary>
        /// Starts as Success; failing paths set it before the application shuts down.
        /// </summary>
        public static OperationResult Result;
        public static string TargetSoftwarePackage = string.Empty;
        public static string PackagePassword = string.Empty;

        public static bool RunAutomatically = false;
        public static bool NoConfirm = false;

        static AutoRun()
        {
            Result = OperationResult.Success;
        }

        /// <summary>
        /// Builds a new table on each call; each member may be added only once, because Add throws
        /// on a duplicate key, and a member left out does not appear in the help text.
        /// </summary>
        public static Dictionary<OperationResult, string> OperationResultLookup()
        {
            Dictionary<OperationResult, string> d = new Dictionary<OperationResult, string>();
            d.Add(OperationResult.Success, "Success");
            d.Add(OperationResult.FailedWrongMode, "Target is in the wrong mode");
            d.Add(OperationResult.GeneralFailure, "General failure");
            d.Add(OperationResult.FailedNoSuchFile, "Specified package does not exist");
            d.Add(OperationResult.FailedWrongPassword, "Wrong package password");
            d.Add(OperationResult.InsufficientMemory, "Insufficient RAM to run update tool");
            d.Add(OperationResult.BadCommandLineArgs, "One or more command line arguments were malformed");
            d.Add(OperationResult.PasswordRequired, "Password required for package, but none specified");
            d.Add(OperationResult.CommsFailure, "Target did not respond as expected");
            d.Add(OperationResult.DriverFailure, "Could not communicate with PVSG driver");
            d.Add(OperationResult.PackageOpenFailure, "The package exists, but it could not be processed");
            d.Add(OperationResult.OperationTimeout, "The operation timed out");
            d.Add(OperationResult.PackageNotCompatible, "The package is not compatible with the target");
            return d;
        }
    }
}
