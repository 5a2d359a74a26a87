/*
 * Holds process-wide automation settings that the command-line parser fills in, the result code
 * that becomes the process exit code, and the text for each result shown in the help.
 */
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    public static class AutoRun
    {
        /// <summary>
        /// The numeric values are the exit codes callers see and the numbers printed in the help,
        /// so changing one changes what outside scripts receive.
        /// </summary>
        public enum OperationResult
        {
            Success = 0,
            GeneralFailure = 1,
            BadConfigFile = 2,
            ConfigNotCompatible = 3,
            BadCommandLineArgs = 4,
            ConfigurationBuildError = 5,
            NotConnected = 6,
            ConfigurationInvalid = 7,
            NoPermission = 8
        }

        public static string ConfigFile;
        public static bool DeployConfig;
        public static bool SuppressReboot;
        public static OperationResult Result;
        public static bool RunAutomatically;

        static AutoRun()
        {
            Result = OperationResult.Success;
            // An empty string, not null, means no file was given on the command line.
            ConfigFile = string.Empty;
            DeployConfig = false;
            SuppressReboot = false;
            RunAutomatically = false;
        }

        /// <summary>
        /// Builds a new dictionary on each call. A result added to the enum but not here will be
        /// missing from the help text.
        /// </summary>
        public static Dictionary<OperationResult, string> OperationResultLookup()
        {
            return new Dictionary<OperationResult, string>()
            {
                { OperationResult.Success, "Success" },
                { OperationResult.GeneralFailure, "General failure" },
                { OperationResult.BadConfigFile, "Configuration file could not be opened" },
                { OperationResult.ConfigNotCompatible, "Configuration is not compatible with the connected target" },
                { OperationResult.BadCommandLineArgs, "Bad command line arguments" },
                { OperationResult.ConfigurationBuildError, "Configuration failed to build" },
                { OperationResult.NotConnected, "Could not establish a connection to the target" },
                { OperationResult.ConfigurationInvalid, "Configuration loaded but has configuration errors" },
                { OperationResult.NoPermission, "The current user does not have permission to perform the operation" }
            };
        }
    }
}
