using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// This class is responsible for looking up application specific registry keys
/// </summary>
class SystemInformationResolver
{
    #region -- Member Variables --

    private static string DRIVER_BIN_DIR_KEY_VALUE = "DriverBinDir";
    private static string driverBinDir = null;

    #endregion

    /// <summary>
    /// Looks up the specified registry value from weird locations.
    /// </summary>
    /// <param name="value">Name of the registry value.</param>
    /// <returns>Registry key value</returns>
    private static object LookupRegValueData(string value)
    {
        //  Variables
        //----------------------------------------------------------------------
        RegistryKey devicesRegKey = null;
        RegistryKey parentRegKey = null;
        object returnValue = null;


        //  Code
        //----------------------------------------------------------------------
        try
        {
            // The view is chosen opposite to the OS bitness: a 64-bit OS reads the 32-bit view and
            // a 32-bit OS reads the 64-bit view.
            RegistryView view;

            //  Looks up device identifier in path that is swapped depending
            //  on 64/32 bits OS and .NET (OpenBaseKey searches wrong location)
            if (Environment.Is64BitOperatingSystem)
                view = RegistryView.Registry32;
            else
                view = RegistryView.Registry64;

            parentRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            if (parentRegKey != null)
            {
                devicesRegKey = parentRegKey.OpenSubKey("SOFTWARE\\Seldelio\\ECD\\PVSG", false);

                if (devicesRegKey != null)
                {
                    // Returns null when the value is absent. Any registry exception is swallowed
                    // below, so callers only ever see null, never an error.
                    returnValue = devicesRegKey.GetValue(value);
                    devicesRegKey.Close();
                }

                parentRegKey.Close();
            }
        }
        catch (Exception) { }

        return returnValue;
    }//end LookupRegValueData


    /// <summary>
    /// Reads the driver directory once into a static field and warns the user with a dialog when it
    /// is missing, empty or whitespace, or names a directory that does not exist. It never throws;
    /// on failure DriverBinDir returns null or the bad path.
    /// </summary>
    public static void Init()
    {
        //  Code
        //----------------------------------------------------------------------      
        try
        {
            // The cast throws if the value is stored as a non-string type. The catch leaves
            // driverBinDir null, which then shows the "invalid" dialog.
            driverBinDir = (string)LookupRegValueData(DRIVER_BIN_DIR_KEY_VALUE);

        }
        catch (Exception) { }
        

        //  Finished, verify and exit
        //----------------------------------------------------------------------
        if (!string.IsNullOrEmpty(driverBinDir) && !string.IsNullOrWhiteSpace(driverBinDir))
        {
            if (!Directory.Exists(driverBinDir))
                MessageBox.Show("The specified driver directory for the Seldelio Vehicle System Gateway is missing. Please reinstall the driver."
                                , "PVSG Driver"
                                , MessageBoxButtons.OK
                                , MessageBoxIcon.Hand);
        }//end if
        else
            MessageBox.Show("The specified driver directory for the Seldelio Vehicle System Gateway is invalid. Please reinstall the driver"
                            , "PVSG Driver"
                            , MessageBoxButtons.OK
                            , MessageBoxIcon.Hand);

    }//end func
    
    /// <summary>
    /// Returns null until Init has run or when the lookup failed.
    /// </summary>
    public static string DriverBinDir()
    {
        return driverBinDir;
    }

}//end class
