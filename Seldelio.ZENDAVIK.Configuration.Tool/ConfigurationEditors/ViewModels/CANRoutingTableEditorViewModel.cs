/*
 * Holds the editing state for one CAN routing table and keeps its entries validated while the user
 * adds, pastes, edits, deletes and imports them. The table is picked by the type given to the
 * constructor and read from the shared data store on every access. The constructor also subscribes
 * to static entry and table events; their handlers re-run TestData and raise a change for
 * LocalRoutingTable so the view reloads. Add and paste append entries to the store's table,
 * validate, select the newest entry and report the edit. Import opens a workbook through Excel
 * interop and hands the sheet that matches the table type to a reader for that format.
 */
namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Microsoft.Win32;
    using Types;
    using DataManager = Data.DataManager;
    using static ConfigurationEditors.Types.CANRoutingTable;
    using Support;
    using Support.Delegates;
    using DriverSuite.XAPI.Common;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// The routing table editor's state, construction, validation, copy/paste and import. One
    /// instance edits either the 11-bit or the 29-bit table of DataManager.DataStore.
    /// </summary>
    public partial class CANRoutingTableEditorViewModel
    {
        #region Fields
        /// <summary>
        /// Fixed at construction. It decides which store table Table returns, the FilterType given
        /// to new entries, and which workbook tab the import reads.
        /// </summary>
        private readonly CANRoutingTableType routingTableType;
        private SelectItemDelegate SelectTableItem;
        private GenericProxyFunctionDelegate ScrollSelectedEntryIntoView;
        private CANRoutingTableEntry selectedRoutingEntry;
        /// <summary>
        /// Both lists start empty, so the properties return empty lists before the first
        /// validation. TestData replaces them rather than changing them in place.
        /// </summary>
        private List<string> duplicateRoutingEntries = new List<string>();
        private List<string> invalidRoutingEntries = new List<string>();

        private ICommand copyCommand;
        private ICommand pasteCommand;
        private ICommand deleteCommand;
        private ICommand deleteCurrentCommand;
        private ICommand clearRoutes;
        private ICommand importFilters;
        private ICommand openExample;
        #endregion

        #region Delegates
        /// <summary>
        /// These are public so the view can call them, unlike the selection and scroll callbacks,
        /// which stay private.
        /// </summary>
        public GenericProxyFunctionDelegate CopyTableEntries;
        public GenericProxyFunctionDelegate PasteTableEntries;
        public GenericProxyFunctionDelegate RemoveSelectedEntriesProvider;
        #endregion

        #region Import tables
        /// <summary>
        /// The 11-bit tab's columns: message id, source bus, the five destination buses and the
        /// comment. The 29-bit tab shares the destination and comment columns (indices 2 to 7).
        /// </summary>
        private static readonly string[] ImportColumnNames11Bit = { "Message ID", "Source Bus", "CAN 1", "CAN 2", "CAN 3", "CAN 4", "CAN 5", "Comment" };

        /// <summary>
        /// The 29-bit tab's own columns: message id, J1939 priority, PGN, source address and
        /// source bus.
        /// </summary>
        private static readonly string[] ImportColumnNames29Bit = { "Message ID", "Priority", "PGN", "Source Address", "Source Bus" };

        /// <summary>
        /// Inclusive [min, max] of each range-checked 11-bit column.
        /// </summary>
        private static readonly Dictionary<string, int[]> ranges11BitFilters = new Dictionary<string, int[]>
        {
            { ImportColumnNames11Bit[0], new[] { 0, 0x7FF } },
            { ImportColumnNames11Bit[1], new[] { 1, Data.DataManager.DataStorage.PhysicalCANBusCountMax } }
        };

        /// <summary>
        /// Inclusive [min, max] of each range-checked 29-bit column.
        /// </summary>
        private static readonly Dictionary<string, int[]> ranges29BitFilters = new Dictionary<string, int[]>
        {
            { ImportColumnNames29Bit[0], new[] { 0, 0x1FFFFFFF } },
            { ImportColumnNames29Bit[1], new[] { 0, 7 } },
            { ImportColumnNames29Bit[2], new[] { 0, 0x3FFFF } },
            { ImportColumnNames29Bit[3], new[] { 0, 0xFF } },
            { ImportColumnNames29Bit[4], new[] { 1, Data.DataManager.DataStorage.PhysicalCANBusCountMax } }
        };

        /// <summary>
        /// The workbook's tabs, 11-bit first.
        /// </summary>
        private static readonly Dictionary<ImportTabIndex, string> ImportTabNameLookUp = new Dictionary<ImportTabIndex, string>
        {
            { ImportTabIndex.x11BitTab, "11-Bit CAN Filters" },
            { ImportTabIndex.x29BitTab, "29-Bit CAN Filters" }
        };

        /// <summary>
        /// Every column a tab must have.
        /// </summary>
        private string[] ImportColumnNames(ImportTabIndex tabIndex)
        {
            // The 11-bit tab needs only its own eight columns.
            if (tabIndex == ImportTabIndex.x11BitTab)
            {
                return ImportColumnNames11Bit;
            }
            // Skip(2) drops "Message ID" and "Source Bus" from the 11-bit names, so they are not
            // listed twice. The result has 5 + 6 = 11 names: the five 29-bit key columns, CAN 1 to
            // CAN 5, then Comment.
            return ImportColumnNames29Bit.Concat(ImportColumnNames11Bit.Skip(2)).ToArray();
        }
        #endregion

        #region Construction
        /// <summary>
        /// The handlers are attached to static events, so each instance is told about entries in
        /// either table. Each handler checks Table before it acts.
        /// </summary>
        public CANRoutingTableEditorViewModel(CANRoutingTableType type, SelectItemDelegate selectTableItem, GenericProxyFunctionDelegate copyEntries, GenericProxyFunctionDelegate pasteEntries, GenericProxyFunctionDelegate scrollSelectedIntoView, GenericProxyFunctionDelegate removeSelectedEntries)
        {
            routingTableType = type;
            SelectTableItem = selectTableItem;
            CopyTableEntries = copyEntries;
            PasteTableEntries = pasteEntries;
            ScrollSelectedEntryIntoView = scrollSelectedIntoView;
            RemoveSelectedEntriesProvider = removeSelectedEntries;

            CANRoutingTableEntry.RoutingEntryDeleted += OnRoutingEntryDeleted;
            CANRoutingTableEntry.RoutingEntryEdited += OnRoutingEntryEdited;
            CANRoutingTable.KeyDataChanged += HandleRoutingTableKeyDataChanged;

            XAPISystemInfo.Init();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Import returns at once unless this is true.
        /// </summary>
        public bool IsEditEnabled => DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;

        /// <summary>
        /// The value is constant; ForceVisualSelectionRebuild raises a change for it so that
        /// bindings built on it are evaluated again.
        /// </summary>
        public object SelectionBorderMaster => true;

        private CANRoutingTable Table
        {
            // The table is read again on each access, so the editor follows the store if it
            // replaces its table object.
            get { return routingTableType == CANRoutingTableType.x11Bit ? DataManager.DataStore.CANRoutingTable11Bit : DataManager.DataStore.CANRoutingTable29Bit; }
        }

        public ObservableCollection<CANRoutingTableEntry> LocalRoutingTable
        {
            // A new collection is built on each read, so a change notification gives the view a
            // fresh list. Adding to this copy does not change the store.
            get { return new ObservableCollection<CANRoutingTableEntry>(Table.RoutingTableEntries); }
        }

        public CANRoutingTableEntry SelectedRoutingEntry
        {
            get { return selectedRoutingEntry; }
            set
            {
                selectedRoutingEntry = value;
                // Every entry is cleared first so that at most one is marked; setting null leaves
                // none marked.
                foreach (CANRoutingTableEntry entry in Table.RoutingTableEntries)
                {
                    entry.SelectedInView = false;
                }
                if (selectedRoutingEntry != null)
                {
                    selectedRoutingEntry.SelectedInView = true;
                }
            }
        }

        /// <summary>
        /// This returns the current list object. TestData swaps in a new one, so a reference kept
        /// by a caller will not see later results.
        /// </summary>
        public List<string> DuplicateRoutingEntries { get { return duplicateRoutingEntries; } }

        public List<string> InvalidRoutingEntries { get { return invalidRoutingEntries; } }
        #endregion

        #region Selection
        public void ClearAllVisualSelections()
        {
            foreach (CANRoutingTableEntry entry in Table.RoutingTableEntries)
            {
                entry.IsVisuallySelected = false;
            }
        }

        public void ForceVisualSelectionRebuild()
        {
            OnPropertyChanged("SelectionBorderMaster");
        }
        #endregion

        #region Entry events
        private void OnRoutingEntryDeleted(CANRoutingTableEntry entry)
        {
            // The delete event is static and fires for any entry, so act only on this table's.
            if (entry != null && Table.RoutingTableEntries.Contains(entry))
            {
                RemoveRoutingEntries(new List<CANRoutingTableEntry> { entry });
            }
        }

        private void OnRoutingEntryEdited(CANRoutingTableEntry entry)
        {
            // The edit is reported before validation and the refresh run.
            if (entry != null && Table.RoutingTableEntries.Contains(entry))
            {
                DataManager.OnDataItemEdited();
                HandleRoutingTableKeyDataChanged();
            }
        }

        private void HandleRoutingTableKeyDataChanged()
        {
            // While ConfigurationUpdating is set, nothing is validated or refreshed.
            if (!DataManager.ConfigurationUpdating)
            {
                TestData();
                OnPropertyChanged("LocalRoutingTable");
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// Marks every entry that is invalid, has no destination or repeats another entry's
        /// source bus and message id, and lists them.
        /// </summary>
        private void TestData()
        {
            var entries = Table.RoutingTableEntries;
            // Flags are reset first because the passes below only ever set them to true.
            foreach (var entry in entries)
            {
                entry.IsInError = false;
            }

            // A set keeps each message once; two bad entries with the same id and text give one
            // line.
            var invalid = new HashSet<string>();
            foreach (var entry in entries)
            {
                if (!entry.CheckRoutingEntry())
                {
                    entry.IsInError = true;
                    invalid.Add("Invalid message with Id 0x" + entry.MessageId.ToString("X"));
                }
                // An entry can fail both checks and then add both messages.
                if (!entry.DoesRouteExist())
                {
                    entry.IsInError = true;
                    invalid.Add("Id 0x" + entry.MessageId.ToString("X") + " on " + entry.SourceBusDisplayString + " has no destination");
                }
            }

            var duplicates = new HashSet<string>();
            // Entries are grouped by source bus and message id. For example, two entries with id
            // 0x100 and SourceBus 0 are both flagged, and one line, "Id 0x100 on CAN 1", is added
            // because the text adds 1 to SourceBus.
            foreach (var group in entries.GroupBy(x => new { x.SourceBus, x.MessageId }).Where(g => g.Count() > 1))
            {
                foreach (var entry in group)
                {
                    entry.IsInError = true;
                }
                duplicates.Add("Id 0x" + group.Key.MessageId.ToString("X") + " on CAN " + (group.Key.SourceBus + 1));
            }

            // The lists are replaced before the notifications, so bindings read the new results.
            invalidRoutingEntries = new List<string>(invalid);
            duplicateRoutingEntries = new List<string>(duplicates);
            OnPropertyChanged("InvalidRoutingEntries");
            OnPropertyChanged("DuplicateRoutingEntries");
        }

        public bool IsConfigurationValid()
        {
            // Validation runs first, so the answer reflects the table as it is now, not the last
            // event.
            TestData();
            return invalidRoutingEntries.Count == 0 && duplicateRoutingEntries.Count == 0;
        }
        #endregion

        #region Add, copy and paste
        public object AddRoutingEntry()
        {
            // The new entry takes this table's filter type and its duplicate-check delegate, the
            // same settings that PostLoad gives to pasted entries.
            var newEntry = new CANRoutingTableEntry(Data.DataManager.DataStorage.PhysicalCANBusCountMax)
            {
                FilterType = routingTableType,
                CheckForDuplicate = Table.CheckForDuplicate
            };
            Table.RoutingTableEntries.Add(newEntry);
            TestData();

            SelectedRoutingEntry = newEntry;
            OnPropertyChanged("LocalRoutingTable");
            OnPropertyChanged("SelectedRoutingEntry");

            // The new entry is reported as an edit even though its fields are still at their
            // defaults.
            DataManager.OnDataItemEdited();
            return newEntry;
        }

        public void CopySelectedEntriesToClipboard(List<CANRoutingTableEntry> entries)
        {
            try
            {
                // The entries are wrapped in a table so that the same XML form can be read back by
                // PasteRoutingEntries. Any exception is ignored, so the user is told nothing when
                // a copy fails.
                var table = new CANRoutingTable { RoutingTableEntries = entries };
                var c = new ClipboardCarrier { Payload = XmlSerialisation.XmlSerialize(table) };
                ExtensionMethods.ClipboardSetData(c, typeof(ClipboardCarrier));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the copied entries to this table, each as a new entry; returns the last one, or
        /// null when the clipboard holds none.
        /// </summary>
        public object PasteRoutingEntries()
        {
            try
            {
                ClipboardCarrier payload;
                if (ExtensionMethods.ClipboardGetData(out payload, typeof(ClipboardCarrier)))
                {
                    CANRoutingTableEntry newEntry = null;
                    var o = XmlSerialisation.XmlDeserialize<CANRoutingTable>(payload.Payload);
                    foreach (CANRoutingTableEntry pasted in o.RoutingTableEntries)
                    {
                        // Each pasted entry gets a new Uid, so pasting the same clipboard twice
                        // gives distinct entries. Entries with the same source bus and id as
                        // existing ones are then flagged as duplicates by TestData.
                        pasted.Uid = Guid.NewGuid();
                        Table.RoutingTableEntries.Add(pasted);
                        newEntry = pasted;
                    }
                    // PostLoad sets the filter type, duplicate check and route delegates of the
                    // pasted entries, and clears the edited flag, so the edit is reported after it.
                    DataManager.PostLoad();
                    // An empty payload changes nothing, so no edit is reported.
                    if (o.RoutingTableEntries.Count > 0)
                    {
                        DataManager.OnDataItemEdited();
                    }
                    TestData();
                    // When nothing was pasted, newEntry is null and this clears the selection.
                    SelectedRoutingEntry = newEntry;
                    OnPropertyChanged("LocalRoutingTable");
                    OnPropertyChanged("SelectedRoutingEntry");
                    return newEntry;
                }
            }
            catch (Exception)
            {
            }
            // Reached when the clipboard holds no carrier or when deserialising throws.
            return null;
        }
        #endregion

        #region Import
        /// <summary>
        /// Imports this table's tab (the first for 11-bit, the second for 29-bit) of an .xlsx
        /// workbook.
        /// </summary>
        private void ImportRoutingEntriesDo()
        {
            // Importing without edit rights does nothing and shows no message.
            if (!IsEditEnabled)
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Excel workbooks|*.xlsx" };
            // ShowDialog returns a nullable bool, so a cancel or a null result both stop here.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // The Excel instance is created before the try block so the finally block can always
            // quit it, including when the workbook fails to open.
            Excel.Application xlApp = new Excel.Application();
            Excel.Workbook xlWorkbook = null;
            try
            {
                xlWorkbook = xlApp.Workbooks.Open(dialog.FileName);
                if (routingTableType == CANRoutingTableType.x11Bit)
                {
                    // Each table reads only its own tab. Rows on the other tab are ignored.
                    AddFiltersFrom11BitTable(xlWorkbook.Sheets[(int)ImportTabIndex.x11BitTab], ImportTabIndex.x11BitTab);
                }
                else
                {
                    AddFiltersFrom29BitTable(xlWorkbook.Sheets[(int)ImportTabIndex.x29BitTab], ImportTabIndex.x29BitTab);
                }
            }
            catch (Exception)
            {
                // Any failure while opening or reading, including a bad row that throws, ends up
                // here. Entries added before the failure are not removed.
                WPF.Controls.PMsgBox.Show("The workbook could not be read. Check that it is an .xlsx file with the " + ImportTabNameLookUp[ImportTabIndex.x11BitTab] + " and " + ImportTabNameLookUp[ImportTabIndex.x29BitTab] + " tabs.", "Import Failed", WPF.Controls.PMsgBox.Icon.Stop, WPF.Controls.PMsgBox.Buttons.OK);
            }
            finally
            {
                if (xlWorkbook != null)
                {
                    // Passing 0 closes the workbook without saving it, so the import never writes
                    // to the chosen file.
                    xlWorkbook.Close(0);
                }
                // Closing all workbooks before Quit stops Excel from waiting on an open book.
                xlApp.Workbooks.Close();
                xlApp.Quit();
            }
        }
        #endregion
    }
}
