/*
 * Commands and helpers for the CAN routing table editor. The ICommand properties are each created
 * once, on first access, and hand off to private handlers. Copy, paste and delete-selected run
 * only while IsEditEnabled is set. Single delete, clear and opening the example ask for
 * confirmation first. Removing and clearing work on the 11-bit or 29-bit table in
 * DataManager.DataStore, chosen by routingTableType. Both then mark the data edited, rerun
 * TestData and raise LocalRoutingTable so the bound grid refreshes. ParseNumberOrString,
 * IsValueInRange and Cell let validation turn text into numbers and record out-of-range positions
 * as spreadsheet-style addresses.
 */
#pragma warning disable 612

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;
    using System;
    using System.Runtime.CompilerServices;
    using System.ComponentModel;
    using System.Windows.Input;
    using Types;
    using DataManager = Data.DataManager;
    using System.Diagnostics;
    using static ConfigurationEditors.Types.CANRoutingTable;
    using Support.Delegates;
    using DriverSuite.XAPI.Common;
    using WPF.Controls;

    public partial class CANRoutingTableEditorViewModel : INotifyPropertyChanged
    {
        #region variables
        public delegate void SelectItemDelegate(object item);
        #endregion

        #region Sort Field Defs
        /// <summary>
        /// Fields the table can be sorted by, with explicit values from 0 to 5.
        /// </summary>
        public enum SortableField
        {
            MessageId = 0,
            J1939PGN = 1,
            J1939Priority = 2,
            J1939SourceAddress = 3,
            SourceBus = 4,
            Error = 5
        }
        #endregion
        #region Properties
        /// <summary>
        /// Helper function to parse strings into integer values. Will also Handle numbers expressed in hex.
        /// </summary>
        /// <param name="text">The input string containing a number, either hex or decimal, to be converted</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="OverflowException"></exception>
        /// <exception cref="FormatException"></exception>
        private int ParseNumberOrString(string text)
        {
            // A null input is reported as ArgumentOutOfRangeException, not ArgumentNullException,
            // so callers catching by type must expect that exception.
            if (text == null)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            // Trimming and lowercasing mean padded input such as " 0X1F " takes the same path as
            // "0x1f".
            var processed = text.Trim().ToLower();
            var returnValue = 0;
            // The length check keeps Substring from throwing on inputs shorter than two
            // characters, such as "7".
            if (processed.Length >= 2 && processed.Substring(0, 2).Equals(@"0x"))
            {
                // Convert.ToInt32 with base 16 accepts the 0x prefix, so "0x1f" gives 31; values
                // of 0x80000000 and above wrap to negative ints, so "0xffffffff" gives -1 rather
                // than overflowing.
                returnValue = Convert.ToInt32(processed, 16);
            }
            else
            {
                // Decimal path: "1f" without a prefix or an empty string throws FormatException,
                // and a number beyond the int range throws OverflowException.
                returnValue = Convert.ToInt32(processed);
            }
            return returnValue;
        }

        /// <summary>
        /// Helper function to preform range checking
        /// </summary>
        /// <param name="label">The column/property name to check</param>
        /// <param name="value">The value itself that we are checking to see if it is inclusively between, min and max</param>
        /// <param name="min">The inclusive minimum allowed in the range</param>
        /// <param name="max">The inclusive maximum allowed in the range</param>
        /// <param name="outOfRangeValues">An associated array of keys(column names) and values (An array of row indexes where the error occured)</param>
        /// <param name="rowNum">The row index of the value being checked</param>
        /// <param name="colNum">The column index of the value we are checking. If known, declare it or else it will assume we are checking column 0</param>
        /// <returns>True if inclusively between our boundaries</returns>
        private bool IsValueInRange(string label, int value, int min, int max, Dictionary<string, List<Cell>> outOfRangeValues, int rowNum, int colNum = 0)
        {
            // Both bounds are inclusive: with min 0 and max 7, the value 7 passes and 8 fails.
            var ret = ((min <= value) && !(value > max));
            if (!ret)
            {
                var cell = new Cell(colNum, rowNum);
                // The dictionary indexer throws KeyNotFoundException for an unknown label, so the
                // caller must add a list for every label before validating.
                outOfRangeValues[label].Add(cell);
            }
            return ret;
        }

        /// <summary>
        /// Given a found Routing entry in our collection, remove it.
        /// </summary>
        /// <param name="entries">Selected entries to remove from the underlying routing table</param>
        public void RemoveRoutingEntries(List<CANRoutingTableEntry> entries)
        {
            // The switch has no default, so any other table type removes nothing but still runs
            // the notifications below.
            switch (routingTableType)
            {
                case CANRoutingTableType.x11Bit:
                    foreach (var entry in entries)
                    {
                        DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries.Remove(entry);
                    }
                    break;
                case CANRoutingTableType.x29Bit:
                    foreach (var entry in entries)
                    {
                        DataManager.DataStore.CANRoutingTable29Bit.RoutingTableEntries.Remove(entry);
                    }
                    break;
            }
            // The order is mark edited, revalidate, then refresh, so the grid redraws with the
            // error state recomputed after the removal.
            DataManager.OnDataItemEdited();
            TestData();
            OnPropertyChanged("LocalRoutingTable");
        }
        public void UpdateView()
        {
            // An empty property name tells WPF bindings that every property changed, forcing a
            // full rebind before the data is retested.
            OnPropertyChanged(string.Empty);
            TestData();
        }

        /// <summary>
        /// Returns true when the table is null or already empty, or when the user confirms and it
        /// is cleared; returns false only when the user answers No.
        /// </summary>
        private bool ClearRoutesAndUpdate()
        {
            var wasSuccessful = false;
            switch (routingTableType)
            {
                case CANRoutingTableType.x11Bit:
                    if (DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries == null ||
                        DataManager.DataStore.CANRoutingTable11Bit.RoutingTableEntries.Any() != true)
                    {
                        wasSuccessful = true;
                        // This break leaves the switch early, so an empty 11-bit table never shows
                        // the confirmation dialog.
                        break;
                    }

                    var result = PMsgBox.Show("This will remove all the 11 Bit CAN Message Filters. Would you like to continue?",
                                            "Remove All Filters?", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo);
                    if (PMsgBox.DialogResult.Yes == result)
                    {
                        // Clears the 11-bit table, then follows the same notify, refresh and
                        // revalidate sequence as RemoveRoutingEntries.
                        DataManager.DataStore.CANRoutingTable11Bit.ClearLog();
                        DataManager.OnDataItemEdited();
                        OnPropertyChanged("LocalRoutingTable");
                        TestData();
                        wasSuccessful = true;
                    }
                    break;
                case CANRoutingTableType.x29Bit:
                    if (DataManager.DataStore.CANRoutingTable29Bit.RoutingTableEntries == null ||
                        DataManager.DataStore.CANRoutingTable29Bit.RoutingTableEntries.Any() == false)
                    {
                        // Same rule as the 11-bit case, written with else instead of an early
                        // break.
                        wasSuccessful = true;
                    }
                    else
                    {
                        var result2 =
                             PMsgBox.Show("This will remove all the 29 Bit CAN Message Filters. Would you like to continue?",
                                                     "Remove All Filters?", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo);
                        if (PMsgBox.DialogResult.Yes == result2)
                        {
                            DataManager.DataStore.CANRoutingTable29Bit.ClearLog();
                            DataManager.OnDataItemEdited();
                            OnPropertyChanged("LocalRoutingTable");
                            TestData();
                            wasSuccessful = true;
                        }
                    }
                    break;
            }

            return wasSuccessful;
        }

        #endregion
        #region Command Methods
        #region Copy
        public ICommand CopyCommand
        {
            get
            {
                // The command is built once and cached. CanExecute is always true, so whether
                // anything happens is decided inside the handler.
                if (copyCommand == null)
                    copyCommand = new RelayCommand(param => { _CopyCommand(); }, param => true);
                return copyCommand;
            }
        }
        private void _CopyCommand()
        {
            // With editing disabled the command returns silently. CopyTableEntries must be
            // assigned beforehand, because Invoke on a null delegate throws
            // NullReferenceException.
            if (IsEditEnabled)
            {
                CopyTableEntries.Invoke();
            }
        }
        #endregion
        #region paste
        public ICommand PasteCommand
        {
            get
            {
                if (pasteCommand == null)
                    pasteCommand = new RelayCommand(param => { _PasteCommand(); }, param => true);
                return pasteCommand;
            }
        }
        private void _PasteCommand()
        {
            // Same gating as copy, and PasteTableEntries must likewise be assigned before the
            // command fires.
            if (IsEditEnabled)
            {
                PasteTableEntries.Invoke();
            }
        }
        #endregion
        #region Delete

        /// <summary>
        /// Same lazy caching as the other commands, written with the null-coalescing form.
        /// </summary>
        public ICommand DeleteCommand => deleteCommand ?? (deleteCommand = new RelayCommand(param => { _DeleteCommand(); }, param => true));

        private void _DeleteCommand()
        {
            if (IsEditEnabled)
            {
                // The provider delegate decides which entries are selected; this handler only
                // applies the IsEditEnabled gate.
                RemoveSelectedEntriesProvider.Invoke();
            }
        }
        #endregion

        #region DeleteCurrent

        public ICommand DeleteCurrentCommand
        {
            get
            {
                if (deleteCurrentCommand == null)
                    deleteCurrentCommand = new RelayCommand(param => { _DeleteCurrentCommand(param); }, param => true);
                return deleteCurrentCommand;
            }
        }

        private void _DeleteCurrentCommand(object param)
        {
            // The command parameter is expected to be the row's entry; null or any other type is
            // ignored. This path asks for confirmation but does not check IsEditEnabled.
            if (param != null && param is CANRoutingTableEntry)
            {
                var result = PMsgBox.Show("Are you sure you wish to delete the selected entry?", "Delete Entry",
                    PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo);
                if (PMsgBox.DialogResult.Yes == result)
                {
                    // The single entry is wrapped in a list so it goes through the same removal
                    // and notification path as a multi-row delete.
                    RemoveRoutingEntries(new List<CANRoutingTableEntry>() { param as CANRoutingTableEntry });
                }
            }
        }
        #endregion

        #region Clear Routes

        public ICommand ClearRoutes
        {
            get
            {
                if (clearRoutes == null)
                    clearRoutes = new RelayCommand(param => { this.ClearRoutesAndUpdate(); }, param => true);
                return clearRoutes;
            }
        }
        #endregion
        #region Import Filters

        public ICommand ImportFilters => importFilters ?? (importFilters = new RelayCommand(param => { ImportRoutingEntriesDo(); }, param => true));

        /// <summary>
        /// Tab indices start at 1 for the 11-bit tab and 2 for the 29-bit tab.
        /// </summary>
        private enum ImportTabIndex
        {
            x11BitTab = 1,
            x29BitTab = 2
        } 

        /// <summary>
        /// Column and row position of a value that failed validation, printable as a spreadsheet
        /// address.
        /// </summary>
        public class Cell
        {
            public Cell(int col, int row)
            {
                this.col = col;
                this.row = row;
            }


            public int col;
            public int row;

            public override string ToString()
            {
                // Column letters followed by the row number, so col 3 and row 5 give "C5"; col 0
                // gives no letters, so only the row number appears.
                return ColName() + row;
            }
            private string ColName()
            {
                // Bijective base-26 conversion: 1 gives A and 26 gives Z. For 28, modulo is 1,
                // giving B, and dividend becomes 1. Then modulo is 0, giving A, so the result is
                // "AB". Zero or negative columns yield an empty string.
                int dividend = this.col;
                string columnName = String.Empty;
                while (dividend > 0)
                {
                    int modulo = (dividend - 1) % 26;
                    columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                    // Subtracting modulo before dividing by 26 drops the digit just emitted, which
                    // keeps 26 as Z instead of rolling over to AZ.
                    dividend = (int)((dividend - modulo) / 26);
                }

                    return columnName;
            }

        }
        #endregion
        #region Open Example
        /// <summary>
        /// Open Default CAN Filter Example file as a system command. This should launch whatever program
        /// system -> dev PC has associated with XML extensions (sometimes this is just a text editor)
        /// </summary>
        private void OpenExampleDo()
        {
            var msg = "The CAN Filter Example will now open. Do you wish to continue?";
            var result = PMsgBox.Show(msg, "Open CAN Filter Example", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo);
            if ((PMsgBox.DialogResult.Yes == result))
            {
                // The path is handed to Process.Start, so the operating system decides which
                // program opens it.
                Process.Start(XAPISystemInfo.CANFilterExample);
            }
        }
        /// <summary>
        /// Main public access member for a bound control
        /// </summary>
        public ICommand OpenExample
        {
            get
            {
                // Cached on first access like the other commands, with CanExecute always true.
                if (openExample == null)
                    openExample = new RelayCommand(param => { this.OpenExampleDo(); }, param => true);
                return openExample;
            }
        }

        #endregion
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged under the calling property's name only when
        /// it differs by the default equality comparer; returns whether a change happened.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([CallerMemberName]string caller = null)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
#pragma warning restore 612
