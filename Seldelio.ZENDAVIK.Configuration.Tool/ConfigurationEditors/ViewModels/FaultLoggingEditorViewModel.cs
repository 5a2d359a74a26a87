using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ExcelInterop = Microsoft.Office.Interop.Excel;

using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.FaultLoggingConfiguration;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.J1939ManagementConfiguration;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using static Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.WPF.Controls;

using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class FaultLoggingEditorViewModel : INotifyPropertyChanged  
    {
        private const int MinSourceAddress = 0;
        private const int MaxSourceAddress = 253;

        /// <summary>
        /// Bus limits are 1-based, matching the numbering used in the file.
        /// </summary>
        private const int MinSourceBus = 1;
        private const int MaxSourceBus = 5;

        private const uint MinSPN = 0;
        /// <summary>
        /// 0x7FFFF is 524287, the largest value that fits in 19 bits.
        /// </summary>
        private const uint MaxSPN = 0x7FFFF;

        private const byte MinFMI = 0;
        private const byte MaxFMI = 31;

        private const int MinDebounceTime = 2500;
        private const int MaxDebounceTime = 20000;

        private const int MinCodeLength = 0;
        private const int MaxCodeLength = 10;

        private static readonly string[] fileHeaderLabels = { "Source Address", "Source Bus", "SPN", "FMI", "Debounce Time", "Code", "Description", "CAN Log Trigger" };

        /// <summary>
        /// These pairs are used only to build the out-of-range messages. They must stay equal to
        /// the constants passed in ValidateFaultDataRange. Their keys must match the labels in
        /// outOfRangeValues, or the lookups throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, int[]> ranges = new Dictionary<string, int[]>
        {
            { "Source Address", new int[] {MinSourceAddress, MaxSourceAddress } },
            { "Source Bus", new int[] {MinSourceBus, MaxSourceBus } },
            { "SPN", new int[] {(int)MinSPN, (int)MaxSPN} },
            { "FMI", new int[] {MinFMI, MaxFMI} },
            { "Debounce Time", new int[] {MinDebounceTime, MaxDebounceTime} },
            { "Code Length", new int[] { MinCodeLength, MaxCodeLength} },
        };

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(int hWnd, out int lpdwProcessId);

        public Dictionary<FaultLoggingConfiguration.FaultLogFullAction, string> FaultLogFullActionLookup
        {
            get
            {
                return FaultLoggingConfiguration.FaultLogFullActionLookup;
            }
        }


        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel ==
                    DataManager.UnlockLevel.Edit;
            }
        }

        public List<LoggableFault> FaultsToLog
        {
            get
            {
                // A new list is returned on every read, so raising FaultsToLog makes bindings see
                // a fresh instance. Changes made to the returned list do not reach the store.
                return new List<LoggableFault>(DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults);
            }
        }

        public FaultMetadata FaultMetadata
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Metadata;
            }
        }

        public Dictionary<int, string> CANBusEnumeration
        {
            get
            {
                return DataManager.DataStorage.CANBusEnumeration;
            }
        }

        public Dictionary<int, string> J1939SourceAddresses
        {
            get
            {
                return DataManager.DataStorage.AllowableJ1939SourceAddresses;
            }
        }


        public FaultLoggingConfiguration.FaultLogFullAction LogFullAction
        {
            get
            {
                return DataManager.DataStore.LoggingConfig.FaultLoggingConfig.LogFullAction;
            }
            set
            {
                DataManager.DataStore.LoggingConfig.FaultLoggingConfig.LogFullAction = value;
            }
        }

        public Visibility ShowConfigurationProperties
        {
            get
            {
                return Visibility.Visible;
            }
            // The getter always returns Visible and the setter ignores its value.
            set { }
        }

        private bool showLoadingOverlay = false;       

        public Visibility LoadingOverlayVisibility
        {
            get
            {
                return showLoadingOverlay ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        private bool targetConnected = false;
        private XAPIClient vsgClient = null;

        /////////////////////////////////////////////////////////////////////
        //This section is specific to this view, error notifications are not show for all editor panes, only those that need them


        private ErrorType errorType = ErrorType.None;

        private void UpdateErrorState(ErrorType e)
        {

            errorType = e;

            OnPropertyChanged("ShowErrorNotificationVisibility");
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
        }

        public FaultLoggingEditorViewModel(XAPIClient vsgClient)
        {
            this.vsgClient = vsgClient;

            // These events are static, so every live instance of this view model handles each edit
            // and delete request.
            LoggableFault.FaultDeleted += OnFaultDeleted;
            LoggableFault.FaultEdited += OnFaultEdited;
            XAPISystemInfo.Init();
        }

        public void UpdateView()
        {
            // An empty property name tells WPF bindings that every property has changed.
            OnPropertyChanged(string.Empty);
        }
        public void TargetConnectionStateChanged(bool connected)
        {
            targetConnected = connected;
        }

        public bool ValidateAll()
        {
            return true;
        }

        private enum ErrorType
        {
            None,
            J1939ManagementNotEnabled
        }

        public Visibility ShowErrorNotificationVisibility
        {
            get
            {
                // Hidden, not Collapsed, keeps the notification's layout space reserved.
                return ShowErrorNotification ? Visibility.Visible : Visibility.Hidden;
            }
        }


        public bool ShowErrorNotification
        {
            get
            {
                return errorType != ErrorType.None;
            }
        }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.J1939ManagementNotEnabled:
                        return @"The interface selected must have a J1939 management interface configured on it. ";                   
                    default:
                        return string.Empty;
                }
            }
        }


        ////////////////////////////////////////////////////////////////////////////////////////////////


        internal void CheckFaultLogsConfiguration()
        {
            bool foundBadFaultLog = false;

            // When faults exist, only the buses they use are checked. With no faults, the warning
            // appears if any J1939 configuration has management disabled.
            if (DataManager.DataStore != null && DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults != null
                && DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Count > 0)
            {
                foreach (LoggableFault fault in DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults)
                {
                    if (!DataManager.DataStore.J1939Configuration.J1939Configurations.FirstOrDefault(x => x.CANBusId == fault.SourceBus).ManagementEnabled)
                    {
                        foundBadFaultLog = true;
                    }
                }
            }
            else
            {
                foreach (J1939Config config in DataManager.DataStore.J1939Configuration.J1939Configurations)
                {
                    if (!config.ManagementEnabled)
                    {
                        foundBadFaultLog = true;
                    }
                }
            }
            DisplayJ1939ManagementEnabledWarningMessage(foundBadFaultLog);
        }

        /// <summary>
        /// True shows the J1939 management warning and false clears it.
        /// </summary>
        private void DisplayJ1939ManagementEnabledWarningMessage(bool isJ1339ManagementEnabled)
        {
            //Display or hide the error message
            if (isJ1339ManagementEnabled)
            {
                UpdateErrorState(ErrorType.J1939ManagementNotEnabled);
            }
            else if (!isJ1339ManagementEnabled)
            {
                UpdateErrorState(ErrorType.None);
            }
        }

        #region Fault Editing Functions

        /// <summary>
        /// This function handles the edit of a fault to log.  It takes in the fault to edit and will open up the 
        /// EditFaultLogConfigWindow to allow the user to edit it.  Is called from the LoggableFault class when it needs
        /// to edit itself.
        /// </summary>
        /// <param name="f">The fault selected to edit.</param>
        private void OnFaultEdited(LoggableFault f)
        {
            EditFaultLogConfigWindow efw = new EditFaultLogConfigWindow(EditFaultLogConfigWindowViewModel.Mode.Edit, f);

            efw.ShowDialog();

            if (efw.IsEdited)
            {
                DataManager.OnDataItemEdited();
            }

            OnPropertyChanged("FaultsToLog");
        }

        /// <summary>
        /// This function handles the deletion of a fault to log.  It takes in a fault and displays a message box that 
        /// allows the user to cancel out of deleting or to continue with the deletion.  This function is meant
        /// to be called from the LoggableFault class when it needs to delete itself.  Once deleted the 
        /// view is updated.
        /// </summary>
        /// <param name="f">The fault selected to delete.</param>
        private void OnFaultDeleted(LoggableFault f)
        {
            if (PMsgBox.Show("Are you sure you wish to remove this fault?", "Remove Fault", PMsgBox.Icon.Question, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
            {
                DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Remove(f);
                DataManager.OnDataItemEdited();
                OnPropertyChanged("FaultsToLog");
                // The warning is re-evaluated because removing a fault can change which buses are
                // in use.
                CheckFaultLogsConfiguration();
            }
        }

        #endregion

        #region Example Command

        private void OpenExampleDo()
        {
            if(PMsgBox.Show("The Fault Log Example will now open. Do you wish to continue?", "Open Fault Log Example", PMsgBox.Icon.Question, 
                PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
            {
                Process.Start(XAPISystemInfo.FaultLogExample);
            }
        }

        private ICommand openExample = null;
        public ICommand OpenExample
        {
            get
            {
                if(openExample == null)
                {
                    openExample = new RelayCommand(param => OpenExampleDo(), param => true);
                }
                return openExample;
            }
        }

        #endregion

        #region Add Fault Command

        private void AddFaultToLogDo()
        {
            EditFaultLogConfigWindow efw = new EditFaultLogConfigWindow(EditFaultLogConfigWindowViewModel.Mode.Add, null);
            efw.ShowDialog();

            if (efw.IsEdited)
            {
                DataManager.OnDataItemEdited();
            }
            OnPropertyChanged("FaultsToLog");
            // The warning is checked even when the dialog was cancelled, since the check reads
            // only the stored faults.
            CheckFaultLogsConfiguration();
        }
        private ICommand addFaultToLog = null;
        public ICommand AddFaultToLog
        {
            get
            {
                if (addFaultToLog == null)
                {
                    addFaultToLog = new RelayCommand(param => AddFaultToLogDo(), param => true);
                }
                return addFaultToLog;
            }
        }

        #endregion

        #region Import Faults Command

        private void ImportFaultsToLogDo()
        {
            string filename = "";
            try
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.Filter = "BRIROTIX Fault Logging Files|*.xlsx";

                // The overlay is shown before the file dialog opens. The finally block hides it on
                // every path.
                showLoadingOverlay = true;
                OnPropertyChanged("LoadingOverlayVisibility");

                // The && means the clear prompt appears only after a file is chosen. Declining to
                // clear cancels the import without opening the file, so an import always replaces
                // the list and never appends to it.
                if (ofd.ShowDialog() == true && ClearFaultsAndUpdate())
                {
                    string[,] filecontents = null;
                    filename = ofd.FileName;
                    filecontents = ReadExcelFile(filename);

                    // A null result means the file could not be read or its header failed. The
                    // list stays as ClearFaultsAndUpdate left it.
                    if(filecontents != null)
                    {
                        AddFaultsFromTable(filecontents);

                        // This runs whenever the file was read, even if no row was added.
                        DataManager.OnDataItemEdited();
                        OnPropertyChanged("FaultsToLog");
                        CheckFaultLogsConfiguration();
                    }                                   
                }
            }
            catch (Exception e)
            {
                // filename is still empty if the failure happened before a file was chosen.
                PMsgBox.Show("There was an error when attempting to load faults from:\n" + "\t" + filename + "\n" + e.ToString(), "Loading Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            }
            finally
            {
                if(showLoadingOverlay)
                {
                    showLoadingOverlay = false;
                    OnPropertyChanged("LoadingOverlayVisibility");
                }
            }
        }

        /// <summary>
        /// Read the entire contents of the Microsoft Excel file into an array.
        /// </summary>
        /// <param name="filename">Microsoft Excel file to read.</param>
        /// <returns>2D array of values from the given Excel file.</returns>
        private string[,] ReadExcelFile(string filename)
        {
            string[,] returnArray = null;
            int pid = 0;

            ExcelInterop.Application xlApp = null;
            ExcelInterop.Workbooks xlWorkbooks = null;
            ExcelInterop.Workbook xlWorkbook = null;
            ExcelInterop.Worksheet xlWorksheet = null;
            ExcelInterop.Range xlRange = null;

            try
            {
                //Create a new instance of Microsoft Excel.
                xlApp = new ExcelInterop.Application();

                //Get the process ID of the Excel instance so it can be terminated once reading is finished.
                GetWindowThreadProcessId(xlApp.Hwnd, out pid);

                xlWorkbooks = xlApp.Workbooks;
                xlWorkbook = xlWorkbooks.Open(filename, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                xlWorksheet = xlWorkbook.Sheets[1];
                xlRange = xlWorksheet.UsedRange;

                // UsedRange includes the header row, which is why the array is one row shorter
                // than numberOfRows.
                int numberOfRows = xlRange.Rows.Count;    //Number of rows, including file header row with labels
                // Columns beyond the eight known labels are never read.
                int numberOfColumns = fileHeaderLabels.Length; //Number of columns per row, given from class constant

                returnArray = new string[numberOfRows - 1, numberOfColumns];    //Initialize return array now that we have the new size

                for (int c = 1; c <= numberOfColumns; ++c)  //Go through each column in the header row to verify it's formatted correctly
                {
                    int index = c - 1;

                    // A blank header cell is accepted. Otherwise the check is a case-insensitive
                    // substring match, so "SPN (hex)" passes for "SPN". Columns are read by
                    // position, not matched by label.
                    if (xlWorksheet.Cells[1, c].Value != null && !Convert.ToString(xlWorksheet.Cells[1, c].Value).Trim().ToUpper().Contains(fileHeaderLabels[c - 1].ToUpper()))
                    {
                        PMsgBox.Show(string.Format("Column {0} must be labelled {1} in the header row with the appropriate data", c, fileHeaderLabels[index]), "Incorrect Header Label", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                        // Returning null is the caller's signal to skip adding faults.
                        returnArray = null;

                        break;
                    }

                    // The loop works column by column, so the header of each column is checked
                    // only after the earlier columns have been read in full.
                    for (int r = 2; r <= numberOfRows; ++r) //After passing the above check, iterate through each cell to get it's data
                    {
                        int rowIndex = r - 2;

                        if (xlWorksheet.Cells[r, c].Value != null)
                        {
                            returnArray[rowIndex, index] = Convert.ToString(xlWorksheet.Cells[r, c].Value);
                        }
                    }
                }
            }
            catch(Exception)
            {
                // This message is shown for any failure in the block, including a file that opens
                // but cannot be read.
                PMsgBox.Show("An error occurred while loading the application, check that Microsoft Excel is installed on this computer", "Loading Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                returnArray = null;
            }
            finally
            {
                // COM objects are released child before parent: range, sheet, workbook, workbooks,
                // application.
                if (xlRange != null)
                {
                    if (Marshal.IsComObject(xlRange)) Marshal.FinalReleaseComObject(xlRange);
                    xlRange = null;
                }
                if (xlWorksheet != null)
                {
                    if (Marshal.IsComObject(xlWorksheet)) Marshal.FinalReleaseComObject(xlWorksheet);
                    xlWorksheet = null;
                }
                if (xlWorkbook != null)
                {
                    // Passing 0 closes the workbook without saving, so the imported file is never
                    // modified.
                    xlWorkbook.Close(0);
                    if (Marshal.IsComObject(xlWorkbook)) Marshal.FinalReleaseComObject(xlWorkbook);
                    xlWorkbook = null;
                }
                if (xlWorkbooks != null)
                {
                    xlWorkbooks.Close();
                    if (Marshal.IsComObject(xlWorkbooks)) Marshal.FinalReleaseComObject(xlWorkbooks);
                    xlWorkbooks = null;
                }
                if (xlApp != null)
                {
                    xlApp.Application.Quit();
                    xlApp.Quit();
                    if (Marshal.IsComObject(xlApp)) Marshal.FinalReleaseComObject(xlApp);
                    xlApp = null;
                }

                //Terminate process ID of the Microsoft Excel instance
                try
                {
                    // Any failure is ignored, including when the process has already exited.
                    Process.GetProcessById(pid).Kill();
                }
                catch(Exception) { } //Process cannot be killed or process has already terminated         
            }

            return returnArray;
        }

        /// <summary>
        /// Parses a string into an integer, exceptions are handled by the calling methods. Takes advantage of the type of data entered
        /// when reading hexidecimal values.
        /// </summary>
        /// <param name="textToRead">The string that will be parsed.</param>
        private int ParseNumberString(string textToRead)
        { 
            int returnVal = 0;

            if(textToRead == null)
            {
                // Empty cells arrive as null. Throwing NullReferenceException here makes
                // AddFaultsFromTable report the row as formatted incorrectly instead of reading
                // the value as zero.
                throw new NullReferenceException();
            }
            else
            {
                string tempStr = textToRead.Trim();

                try
                {
                    // Only a lowercase "0x" prefix selects hex parsing, so "0x1F" gives 31 while
                    // "0X1F" goes to the decimal parse and throws FormatException. Convert.ToInt32
                    // with base 16 accepts the prefix itself.
                    if (tempStr.Length >= 2 && tempStr.Substring(0, 2).Equals("0x"))
                    {
                        returnVal = Convert.ToInt32(tempStr, 16);
                    }
                    else
                    {
                        // A number too large for an int throws OverflowException. That exception
                        // is not among those caught in AddFaultsFromTable, so it ends the whole
                        // import and is reported by ImportFaultsToLogDo. Rows added before it stay
                        // in the list.
                        returnVal = Convert.ToInt32(tempStr);
                    }
                }
                catch(FormatException)
                {
                    throw;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// This function handles adding a table of faults from a file to our current table of faults that are held in the data store.
        /// </summary>
        /// <param name="table">The table of faults that was stored in the file</param>
        /// <returns>True if all faults were correctly able to be added to the table, false otherwise.</returns>
        private bool AddFaultsFromTable(string[,] table)
        {
            List<int> badDataRows = new List<int> { };
            List<int> duplicateFaults = new List<int> { };
            List<int> faultsUsingCANLogTrigger = new List<int> { };

            bool allFaultsAdded = true;

            Dictionary<string, List<int>> outOfRangeValues = new Dictionary<string, List<int>>
            {
                { "Source Address", new List<int> { } },
                { "Source Bus", new List<int> { } }, 
                { "SPN", new List<int> { } },
                { "FMI", new List<int> { } },
                { "Debounce Time", new List<int> { } },
                { "Code Length", new List<int> { } }
            };

            for (int r = 0; r < table.GetLength(0); ++r)
            {
                // Example: table row 0 is file row 2. Every report uses this file row number.
                int dataRow = r + 2; //Header row was at row 1, so data always starts at 2 and is 1 based

                //Check to see if there is blank data in the entire row(Not just one column). This is how Microsoft Excel will import files this function reads.
                bool isEmptyRow = true; //Assume that the row is empty
                for (int c = 0; c < table.GetLength(1); c++)
                {
                    // A row is skipped only when all eight cells are empty. A partly filled row is
                    // parsed, and its missing numeric fields make it a bad row.
                    isEmptyRow = isEmptyRow && string.IsNullOrEmpty(table[r, c]);
                    if (!isEmptyRow)
                        break;
                }

                if (!isEmptyRow)
                {
                    try
                    {
                        int sourceAddress = ParseNumberString(table[r, 0]);

                        // The file numbers buses from 1 and the fault stores them from 0, so one
                        // is subtracted here. For example, a file value of 2 is stored as 1. Range
                        // checking and the CAN log trigger warning add the 1 back.
                        int sourceBus = ParseNumberString(table[r, 1]) - 1;

                        int SPN = ParseNumberString(table[r, 2]);

                        int FMI = ParseNumberString(table[r, 3]);

                        int debounceTime = ParseNumberString(table[r, 4]);

                        string code = table[r, 5];

                        string description = table[r, 6];

                        //Verify that data exists after parsing and the data is of the correct type
                        bool canLogTrigger = (table[r, 7] != null) ? bool.Parse(table[r, 7]) : false;

                        // A missing code cell makes code null, so code.Length throws here and the
                        // row is reported as badly formatted. An empty string passes, since the
                        // minimum length is 0.
                        if (ValidateFaultDataRange(sourceAddress, sourceBus, SPN, FMI, debounceTime, code.Length, dataRow, outOfRangeValues))
                        {
                            LoggableFault newFault = new LoggableFault();
                            newFault.SourceAddress = sourceAddress;
                            newFault.SourceBus = sourceBus;
                            // The range check has already passed, so SPN fits in 0..524287 and FMI
                            // in 0..31 before these casts.
                            newFault.SPN = (uint)SPN;
                            newFault.FMI = (byte)FMI;
                            newFault.DebounceTime = debounceTime;
                            newFault.Code = code;
                            newFault.Description = description;
                            newFault.CANLogTrigger = canLogTrigger;

                            // The store already holds the rows added earlier in this same import,
                            // so a fault repeated within the file is reported as a duplicate from
                            // its second occurrence on.
                            if (DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Contains(newFault))
                            {
                                duplicateFaults.Add(dataRow);
                            }
                            else
                            {
                                // Port Ids are compared with the 0-based bus, while the warning
                                // lists the 1-based bus. Each bus is listed once, however many
                                // faults use it.
                                if (canLogTrigger && DataManager.DataStore.LoggingConfig.CANLoggingConfig.PortProperties.Count(c => (c.Enabled && c.Id == sourceBus)) <= 0)
                                {
                                    if (!faultsUsingCANLogTrigger.Contains(sourceBus + 1))
                                        faultsUsingCANLogTrigger.Add(sourceBus + 1);
                                }
                                DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Add(newFault);
                            }
                        }
                        else
                        {
                            // Only out-of-range rows and badly formatted rows clear this flag.
                            // Duplicates do not.
                            allFaultsAdded = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (exception is NullReferenceException || exception is FormatException)
                        {
                            badDataRows.Add(dataRow);
                            allFaultsAdded = false;
                        }
                        else
                        {
                            // Exceptions other than null or format errors end the import and are
                            // reported by ImportFaultsToLogDo.
                            throw;
                        }
                    }
                }
            }

            //Display the proper dialogs based on how the import ran
            if (badDataRows.Any())
            {
                PMsgBox.Show("The following faults (referenced by row number in file) are formatted incorrectly. Check that the type of data in each field is appropriate:\n     " + string.Join(", ", badDataRows), "Format Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            }
            if (duplicateFaults.Any())
            {
                PMsgBox.Show("The following faults (referenced by row number in file) already exists. They will not be added to the fault log list:\n     " + string.Join(", ", duplicateFaults), "Duplicate Warning", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }
            if(faultsUsingCANLogTrigger.Any())
            {
                PMsgBox.Show("The following CAN buses are used for CAN Log Triggering. Please enable CAN Logging on the specified CAN buses for CAN Log Triggering to work:\n     " + string.Join(", ", faultsUsingCANLogTrigger), "CAN Log Trigger Warning", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }

            //Check to see if we recorded any values that were out of range
            foreach (string id in outOfRangeValues.Keys)
            {
                if (outOfRangeValues[id].Any())
                {
                    string dialogString = "";

                    if(id.ToUpper().Equals("SOURCE ADDRESS"))
                    {
                        // Source addresses are shown in hex, as 0x00 to 0xFD.
                        dialogString = string.Format("The following faults (referenced by row number in file) have a {0} that is out of range ({1} to {2}):\n     ", id, "0x" + ranges[id][0].ToString("X2"), "0x" + ranges[id][1].ToString("X2")) + string.Join(", ", outOfRangeValues[id]);
                    }                     
                    else
                    {
                        dialogString = string.Format("The following faults (referenced by row number in file) have a {0} that is out of range ({1} to {2}):\n     ", id, ranges[id][0], ranges[id][1]) + string.Join(", ", outOfRangeValues[id]);
                    }

                    PMsgBox.Show(dialogString, "Out of Range Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            }

            return allFaultsAdded;

        }

        /// <summary>
        /// Determines whether the given data is valid and is within an allowable range. If out of range, the row will be added to the given dict at the specific label key.
        /// </summary>
        /// <param name="sourceAddress">The J1939 source address.</param>
        /// <param name="sourceBus">The CAN bus on which the fault occurred.</param>
        /// <param name="spn">The J1939 suspect parameter number.</param>
        /// <param name="fmi">The J1939 failure mode indicator.</param>
        /// <param name="debounceTime">The amount of time in milliseconds the fault is experienced before it is logged.</param>
        /// <param name="rowNum">The current row in the file being processed.</param>
        /// <returns>True if all given values are within the allowable range, false otherwise.</returns>
        private bool ValidateFaultDataRange(int sourceAddress, int sourceBus, int spn, int fmi, int debounceTime, int codeLength, int rowNum, Dictionary<string, List<int>> outOfRangeValues)
        {
            // The non-short-circuit & runs every check, so a row with both a bad SPN and a bad FMI
            // is listed under both labels in the out-of-range report.
            return IsValueInRange("Source Address", sourceAddress, MinSourceAddress, MaxSourceAddress, outOfRangeValues, rowNum)
                & IsValueInRange("Source Bus", sourceBus + 1, MinSourceBus, MaxSourceBus, outOfRangeValues, rowNum)
                & IsValueInRange("SPN", spn, (int)MinSPN, (int)MaxSPN, outOfRangeValues, rowNum)
                & IsValueInRange("FMI", fmi, MinFMI, MaxFMI, outOfRangeValues, rowNum)
                & IsValueInRange("Debounce Time", debounceTime, MinDebounceTime, MaxDebounceTime, outOfRangeValues, rowNum)
                & IsValueInRange("Code Length", codeLength, MinCodeLength, MaxCodeLength, outOfRangeValues, rowNum);
        }

        /// <summary>
        /// Checks if the given value is within the given ranges, if not the row number is added to the selected dict.
        /// </summary>
        /// <param name="label">The name or label of the number data given.</param>
        /// <param name="value">The number to check if it is in range.</param>
        /// <param name="min">The minimum value of the range.</param>
        /// <param name="max">The maximum value of the range.</param>
        /// <param name="outOfRangeValues">The dict that contains all the value lists.</param>
        /// <param name="rowNum">The current row number being processed.</param>
        /// <returns>True if the value is in range, false otherwise.</returns>
        private bool IsValueInRange(string label, int value, int min, int max, Dictionary<string, List<int>> outOfRangeValues, int rowNum)
        {
            bool valueInRange = (min <= value && value <= max);

            if (!valueInRange)
            {
                outOfRangeValues[label].Add(rowNum);
            }

            return valueInRange;
        }

        /// <summary>
        /// Clears all the faults in the application's memory
        /// </summary>
        /// <returns>True if the faults are successfully cleared, false otherwise.</returns>
        private bool ClearFaultsAndUpdate()
        {
            bool success = false;
            // This returns true with no prompt when the list is already empty, and false when the
            // user cancels. The import uses the result as its gate, and the Clear Log command
            // ignores it.
            if (DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults == null || !DataManager.DataStore.LoggingConfig.FaultLoggingConfig.Faults.Any())
            {
                success = true;
            }
            else if(PMsgBox.Show("This will remove all the faults in the log. Continue?", "Remove Fault", PMsgBox.Icon.Question, PMsgBox.Buttons.OKCancel) == PMsgBox.DialogResult.OK)
            {
                DataManager.DataStore.LoggingConfig.FaultLoggingConfig.ClearConfig();
                DataManager.OnDataItemEdited();
                OnPropertyChanged("FaultsToLog");
                success = true;
            }
            return success;
        }

        private ICommand importFaultsToLog = null;
        public ICommand ImportFaultsToLog
        {
            get
            {
                if (importFaultsToLog == null)
                {
                    importFaultsToLog = new RelayCommand(param => ImportFaultsToLogDo(), param => true);
                }
                return importFaultsToLog;
            }
        }
        #endregion

        #region Clear Log Command
        private ICommand clearLog = null;
        public ICommand ClearLog
        {
            get
            {
                if (clearLog == null)
                {
                    clearLog = new RelayCommand(param => ClearFaultsAndUpdate(), param => true);
                }
                return clearLog;
            }
        }
        #endregion
        #region MVVM Code

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When the new value equals the field, nothing is assigned, no change is raised and false
        /// is returned.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName]string caller = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }

        #endregion
    }
}
