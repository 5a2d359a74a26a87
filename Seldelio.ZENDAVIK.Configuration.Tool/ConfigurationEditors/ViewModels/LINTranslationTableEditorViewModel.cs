/*
 * Backs a WPF editor for the LIN translation table held in
 * DataManager.DataStore.LINTranslationTable. No list is kept here: LocalTranslationTable builds a
 * fresh ObservableCollection from the store on each read, and add, paste, remove and clear edit
 * the store's list directly, then run TestData and raise "LocalTranslationTable" so the grid
 * rebinds. TestData clears every entry's error flag, then marks entries that fail their own checks
 * or clash with a PGN-filtered entry, and publishes message lists for the error panels. Static
 * entry events and DataManager events subscribed in the constructor rerun validation; copy, paste
 * and delete-selection work is done through delegates the view supplies.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
	public class LINTranslationTableEditorViewModel : INotifyPropertyChanged
	{
		#region Public Delegates

		/// <summary>
		/// Callback type taking the item to select; the constructor stores one in SelectTableItem.
		/// </summary>
		public delegate void SelectItemDelegate(Object item);        
        #endregion

        #region Public Delegates

        /// <summary>
        /// Supplied by the view through the constructor; the Copy, Paste and Delete commands invoke
        /// them once editing is enabled, so each must be non-null by the time its command runs.
        /// </summary>
        public GenericProxyFunctionDelegate CopyTableEntries;
        public GenericProxyFunctionDelegate PasteTableEntries;
        private GenericProxyFunctionDelegate ScrollSelectedEntryIntoView;
        public GenericProxyFunctionDelegate RemoveSelectedEntriesProvider;
	    #endregion

		#region Public Methods
        
        /// <summary>
        /// Its value never changes; ForceVisualSelectionRebuild raises a change for it so anything
        /// bound to it re-evaluates.
        /// </summary>
        public object SelectionBorderMaster => true;

	    public bool IsEditEnabled => DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;

	    public void ClearAllVisualSelections()
		{
			// The collection is new on each read but holds the store's own entry objects, so the
			// flag change lands on the stored entries.
			foreach (LINTranslationTableEntry entry in LocalTranslationTable)
			{
				entry.IsVisuallySelected = false;
			}
		}

	    public void ForceVisualSelectionRebuild()
	    {
		    OnPropertyChanged("SelectionBorderMaster");
	    }

	    #endregion

		#region Private Methods

		/// <summary>
		/// Runs when DataManager.LINEnabledEdited fires; the check's result is discarded and
		/// TestData records the resulting messages.
		/// </summary>
		private void LINBusEnabledChanged()
		{
			CheckEntryLINBus();
			TestData();
		}

		/// <summary>
		/// CheckEntryJ1939CA runs for its side effect of resetting the CA fields of the first entry
		/// whose CA no longer exists, before TestData revalidates.
		/// </summary>
		private void J1939ConfigChanged()
		{
			CheckEntryJ1939CA();
			TestData();
		}

		private void OnTranslationEntryDeleted(LINTranslationTableEntry entry)
		{
			// The handler is on a static event, so it runs for deletions raised by any entry; null
			// entries and entries no longer in the store's table are ignored.
			if (entry != null)
			{
				if (LocalTranslationTable.Contains(entry))
				{
					// DeleteEntry - Confirmed by the user as part of the UI action
					RemoveTranslationEntries(new List<LINTranslationTableEntry> { entry });
				}
			}
		}

		/// <summary>
		/// Marks the configuration edited, then revalidates and rebinds through
		/// HandleTranslationTableKeyDataChanged.
		/// </summary>
		private void OnTranslationEntryEdited(LINTranslationTableEntry entry)
		{
			DataManager.OnDataItemEdited();
			HandleTranslationTableKeyDataChanged();
		}

		private void HandleTranslationTableKeyDataChanged()
		{
			// While DataManager.ConfigurationUpdating is set, neither validation nor the rebind
			// happens.
			if (!DataManager.ConfigurationUpdating)
			{
				TestData();

                // Needed to make the visibilty condition to update correctly
				OnPropertyChanged("LocalTranslationTable");
			}
		}

		#endregion

        #region Public Properties

	    /// <summary>
	    /// The view binds to LoadingOverlayVisibility, not to the flag, so that is the property
	    /// notified.
	    /// </summary>
	    public void SetLoadingOverlay(bool visible)
	    {
		    showLoadingOverlay = visible;
		    OnPropertyChanged("LoadingOverlayVisibility");
	    }

		/// <summary>
		/// Holds the messages from the last duplicate check; this class only ever swaps in a new
		/// list, never mutates it in place.
		/// </summary>
		public List<string> DuplicateTranslationEntries
		{
			get { return duplicateTranslationEntries; }
			set
			{
			}
		}

		public List<string> InvalidTranslationEntries
		{
			get { return invalidTranslationEntries; }
			set
			{
			}
		}

		/// <summary>
		/// Visible when either message list has at least one item; a null list counts as empty.
		/// </summary>
		public Visibility ShowErrorInfo
		{
			get
			{
				if ((DuplicateTranslationEntries != null && DuplicateTranslationEntries.Count > 0) ||
					(InvalidTranslationEntries != null && InvalidTranslationEntries.Count > 0))
				{
					return Visibility.Visible;
				}

				return Visibility.Collapsed;
			}
		}

		public Visibility ShowDuplicateTranslationEntries
		{
			get
			{
				if (DuplicateTranslationEntries != null && DuplicateTranslationEntries.Count > 0)
				{
					return Visibility.Visible;
				}

				return Visibility.Collapsed;
			}
		}

		public Visibility ShowInvalidTranslationEntries
		{
			get
			{
				if (InvalidTranslationEntries != null && InvalidTranslationEntries.Count > 0)
				{
					return Visibility.Visible;
				}

				return Visibility.Collapsed;
			}
		}
		public Visibility LoadingOverlayVisibility
		{
			get
			{
				if (showLoadingOverlay)
				{
					return Visibility.Visible;
				}
				return Visibility.Collapsed;
			}
		}


		/// <summary>
		/// Clears SelectedInView on every stored entry and sets it on the new one, so at most one
		/// entry is marked and null clears all; no PropertyChanged is raised here, so callers raise
		/// "SelectedTranslationEntry" themselves.
		/// </summary>
		public LINTranslationTableEntry SelectedTranslationEntry
		{
			get { return selectedTranslationEntry; }
			set
			{
				selectedTranslationEntry = value;
				foreach (LINTranslationTableEntry entry in LocalTranslationTable)
				{
					entry.SelectedInView = false;
				}
				if (selectedTranslationEntry != null)
				{
					selectedTranslationEntry.SelectedInView = true;
				}
			}
		}
		public ObservableCollection<LINTranslationTableEntry> LocalTranslationTable
		{
			get
			{
                try
                {
	                // Adding to the returned collection does not change the store; if reading the
	                // store throws, for example because the entry list is null, an empty
	                // collection is returned instead.
	                return new ObservableCollection<LINTranslationTableEntry>(DataManager.DataStore.LINTranslationTable.TranslationTableEntries);
                }
                catch (Exception)
                {
                    return new ObservableCollection<LINTranslationTableEntry>();
                }
			}
			set
			{
				// Copies the items into a new list, so later changes to the passed collection do
				// not reach the store.
				DataManager.DataStore.LINTranslationTable.TranslationTableEntries = new List<LINTranslationTableEntry>(value);
				OnPropertyChanged("LocalTranslationTable");
			}
		}
		/// <summary>
		/// LINTranslationTableEditorViewModel constructor.
		/// </summary>
		public LINTranslationTableEditorViewModel(SelectItemDelegate selectTableItem, GenericProxyFunctionDelegate copyEntries, GenericProxyFunctionDelegate pasteEntries, GenericProxyFunctionDelegate scrollSelectedIntoView, GenericProxyFunctionDelegate removeSelectedEntries)
		{
			SelectTableItem = selectTableItem;
			CopyTableEntries = copyEntries;
			PasteTableEntries = pasteEntries;
            ScrollSelectedEntryIntoView = scrollSelectedIntoView;
            RemoveSelectedEntriesProvider = removeSelectedEntries;
			
            

			// Subscribe to events for the global data model
			LINTranslationTableEntry.TranslationEntryDeleted += OnTranslationEntryDeleted;
			// These entry events are static, so this instance hears edits and deletions from every
			// entry.
			LINTranslationTableEntry.TranslationEntryEdited += OnTranslationEntryEdited;
			DataManager.J1939ManagementEdited += J1939ConfigChanged;
			DataManager.LINEnabledEdited += LINBusEnabledChanged;

			LINTranslationTable.KeyDataChanged += HandleTranslationTableKeyDataChanged;

			// Starting with empty lists lets IsConfigurationValid and the visibility properties
			// read Count before TestData has ever run.
			invalidTranslationEntries = new List<string>();
			duplicateTranslationEntries = new List<string>();

			XAPISystemInfo.Init();
		}
		#endregion

		#region Private Properties

		private SelectItemDelegate SelectTableItem;
		private LINTranslationTableEntry selectedTranslationEntry;
	    private bool showLoadingOverlay = false;
		private List<string> duplicateTranslationEntries;
		private List<string> invalidTranslationEntries;


		#endregion

		#region Populating and Validating

		/// <summary>
		/// Every IsInError flag is cleared first and the two checks only ever set flags, so an
		/// entry ends in error if either check fails it.
		/// </summary>
		private void TestData()
		{
			if (LocalTranslationTable != null)
			{
				foreach (LINTranslationTableEntry entry in LocalTranslationTable)
				{
                    entry.IsInError = false;
				}

                QueryEntryTest();
				CheckForDuplicatesEntries();
			}
		}

		/// <summary>
		/// Clears SelectedJ1939CA where no J1939 configuration matches the entry's bus ID and
		/// source address with management enabled; e.g. an entry on bus 1, SA 0x80 is cleared when
		/// the bus 1, SA 0x80 configuration has ManagementEnabled false.
		/// </summary>
		private void CheckJ1939CAStillValid()
		{
			if (LocalTranslationTable != null)
			{
				foreach (LINTranslationTableEntry entry in LocalTranslationTable)
				{
					if (!DataManager.DataStore.J1939Configuration.J1939Configurations.Where(j => (j.CANBusId == entry.J1939CaBusId) && (j.ManagementSourceAddress == entry.J1939CaSa) && j.ManagementEnabled).Any())
					{
						entry.SelectedJ1939CA = null;
					}
				}
			}
		}

		private void QueryEntryTest()
		{
            // An entry may add one message per failed check; the set drops repeated text, so two
            // entries with MessageId 26 that both fail the first check give a single "Invalid
            // message with Id 0x1A".
            var invalidEntryTextSet = new HashSet<string>();

			foreach (LINTranslationTableEntry entry in LocalTranslationTable)
			{
				if (!entry.CheckTranslationEntry())
				{
					// Invalid
					entry.IsInError = true;
				    invalidEntryTextSet.Add("Invalid message with Id 0x" + entry.MessageId.ToString("X"));
				}

				if (!entry.IsLINEnabled())
				{
					// Invalid LIN bus enabled state
					entry.IsInError = true;
                    invalidEntryTextSet.Add("LIN is not enabled on " + entry.LINBusDisplayString);
				}

				if (!entry.DoesJ1939CaExist())
				{
					// Invalid J1939 CA
					entry.IsInError = true;
				    invalidEntryTextSet.Add("Id 0x" + entry.MessageId.ToString("X") + " does not have a valid J1939 CA to translate with");
				}
			}

		    // Replaces the list rather than clearing it, then notifies the three properties that
		    // depend on it so the error panels re-read.
		    invalidTranslationEntries = new List<string>(invalidEntryTextSet);
			OnPropertyChanged("ShowErrorInfo");
			OnPropertyChanged("InvalidTranslationEntries");
			OnPropertyChanged("ShowInvalidTranslationEntries");
		}

		#endregion
        #region Copy and Paste

        /// <summary>
        /// Wraps the entries in a LINTranslationTable, serializes it to XML and puts it on the
        /// clipboard inside a ClipboardCarrier; any exception is caught and ignored, so a failed
        /// copy shows nothing.
        /// </summary>
        public void CopySelectedEntriesToClipboard(List<LINTranslationTableEntry> entries)
        {
            try
            {
                var table = new LINTranslationTable { TranslationTableEntries = entries };
                var c = new ClipboardCarrier { Payload = XmlSerialisation.XmlSerialize(table) };
                ExtensionMethods.ClipboardSetData(c, typeof(ClipboardCarrier));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the last pasted entry, or null when the clipboard holds no carrier, the payload
        /// holds no entries, or any step throws.
        /// </summary>
        public object PasteTranslationEntries()
        {
            try
            {
                ClipboardCarrier payload;
                if (ExtensionMethods.ClipboardGetData(out payload, typeof (ClipboardCarrier)))
                {
                    LINTranslationTableEntry newEntry = null;
                    var o = XmlSerialisation.XmlDeserialize<LINTranslationTable>(payload.Payload);
                    foreach (LINTranslationTableEntry newTranslationEntry in o.TranslationTableEntries)
                    {
                        // Appended in clipboard order straight to the store's list; nothing is
                        // rejected here, clashes are flagged afterwards by TestData.
                        DataManager.DataStore.LINTranslationTable.TranslationTableEntries.Add(newTranslationEntry);
                        newEntry = newTranslationEntry;
                    }
                    DataManager.PostLoad();
                    // Marks the data edited only when the clipboard actually holds entries. This
                    // comes after PostLoad, which clears the edited flag.
                    if (o.TranslationTableEntries.Count > 0)
                    {
                        DataManager.OnDataItemEdited();
                    }
                    TestData();
                    // The last pasted entry becomes the selection; with an empty payload newEntry
                    // stays null and the selection is cleared.
                    SelectedTranslationEntry = newEntry;

                    OnPropertyChanged("LocalTranslationTable");
                    OnPropertyChanged("SelectedTranslationEntry");
                    return newEntry;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Valid only when both message lists are empty and every entry passes the CA and LIN
        /// checks; &amp;&amp; short-circuits, so CheckEntryJ1939CA, which can reset an entry's CA
        /// fields, runs only once both lists are empty.
        /// </summary>
        public bool IsConfigurationValid()
        {
            return invalidTranslationEntries.Count <= 0 &&
                   duplicateTranslationEntries.Count <= 0 &&
                   CheckEntryJ1939CA() &&
                   CheckEntryLINBus();
        }

        /// <summary>
        /// Stops at the first entry whose LIN bus is not enabled; an empty table counts as valid.
        /// </summary>
        private bool CheckEntryLINBus()
        {
            foreach (LINTranslationTableEntry entry in LocalTranslationTable)
            {
                if (!entry.IsLINEnabled())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets the CA fields of the first failing entry and returns at once, so later failing
        /// entries keep their values until the next call.
        /// </summary>
        private bool CheckEntryJ1939CA()
        {
            foreach (LINTranslationTableEntry entry in LocalTranslationTable)
            {
                if (!entry.DoesJ1939CaExist())
                {
                    entry.J1939CaBusId = 0;
                    entry.J1939CaSa = 0;
                    entry.SelectedJ1939CA = null;
                    return false;
                }
            }

            return true;
        }

		/// <summary>
		/// An entry is a duplicate when another entry shares its LINBus, J1939Pgn and J1939CaBusId
		/// and that other entry uses the J1939Pgn filter mode; e.g. A and B on the same bus, PGN
		/// 0xFEF1 and CA bus 0 with B in PGN mode flag both and add "PGN 0xFEF1", and the set keeps
		/// one message per PGN.
		/// </summary>
		private void CheckForDuplicatesEntries()
		{
            var processedEntries = new HashSet<string>();

			foreach (LINTranslationTableEntry entry in LocalTranslationTable)
			{
				var matchingEntries = LocalTranslationTable.Where(x => x.LINBus == entry.LINBus &&
							x.J1939Pgn == entry.J1939Pgn &&
							x.J1939CaBusId == entry.J1939CaBusId).ToList();

				// Removes the entry itself so it cannot match itself.
				matchingEntries.Remove(entry);

				LINTranslationTableEntry duplicateEntry = matchingEntries.FirstOrDefault(x => x.SelectedFilterMode == LINConfiguration.FilterMode.J1939Pgn);

				if (duplicateEntry != null)
				{
					entry.IsInError = true;
					duplicateEntry.IsInError = true;
                    processedEntries.Add("PGN 0x" + entry.J1939Pgn.ToString("X"));
				}
			}

		    duplicateTranslationEntries = new List<string>(processedEntries);
			OnPropertyChanged("ShowErrorInfo");
			OnPropertyChanged("DuplicateTranslationEntries");
			OnPropertyChanged("ShowDuplicateTranslationEntries");
		}

		public object AddTranslationEntry()
		{
            // Copies the table's CheckForDuplicate setting onto the new entry; it is validated and
            // selected before the edited mark is set.
            var newEntry = new LINTranslationTableEntry(4) { CheckForDuplicate = DataManager.DataStore.LINTranslationTable.CheckForDuplicate };
            

			DataManager.DataStore.LINTranslationTable.TranslationTableEntries.Add(newEntry);
			TestData();
            
			SelectedTranslationEntry = newEntry;
			OnPropertyChanged("LocalTranslationTable");
            OnPropertyChanged("SelectedTranslationEntry");

			DataManager.OnDataItemEdited();

			return newEntry;
		}

		/// <summary>
		/// Entries not in the store's list are skipped by List.Remove, yet the data is still marked
		/// edited even if nothing was removed.
		/// </summary>
		public void RemoveTranslationEntries(List<LINTranslationTableEntry> entries)
		{
			foreach (LINTranslationTableEntry entry in entries)
			{
				DataManager.DataStore.LINTranslationTable.TranslationTableEntries.Remove(entry);
			}

			DataManager.OnDataItemEdited();

			TestData();

			OnPropertyChanged("LocalTranslationTable");
		}

		#region PropertyChanged

        public void UpdateView()
        {
            // Refreshes all bindings first; TestData then recomputes the error lists and raises
            // their properties again.
            OnPropertyChanged(string.Empty);
            TestData();
        }

        private ICommand copyCommand;
        private ICommand pasteCommand;
        private ICommand deleteCommand;

        private void _CopyCommand()
        {
            // The command's can-execute always returns true, so in read-only mode the command
            // stays enabled but this check makes it do nothing.
            if (IsEditEnabled)
            {
                CopyTableEntries();
            }
        }

        public ICommand CopyCommand
        {
            get
            {
                // Created on first read and cached in copyCommand, so every binding gets the same
                // command instance.
                return copyCommand ?? (copyCommand = new RelayCommand(param =>
                {
                    _CopyCommand();
                },
                        param => { return true; })
                );
            }
        }

	    private void _PasteCommand()
	    {
		    if (IsEditEnabled)
		    {
			    PasteTableEntries();
			}
	    }
		public ICommand PasteCommand
        {
            get {
                return pasteCommand ?? (pasteCommand = new RelayCommand(param =>
                {
                    _PasteCommand();
                },
                        param => { return true; })
                );
            }
        }

        private void _DeleteCommand()
        {
            if (IsEditEnabled)
            {
                RemoveSelectedEntriesProvider();
            }
        }
		public ICommand DeleteCommand
        {
            get {
                return deleteCommand ?? (deleteCommand = new RelayCommand(param =>
                {
                    _DeleteCommand();
                },
                        param => { return true; })
                );
            }
        }

        private ICommand deleteCurrentCommand;

        private void _DeleteCurrentCommand(object param)
        {
            if (param != null)
            { 
                // Acts only on a LINTranslationTableEntry parameter, and only after the user
                // answers Yes to the prompt.
                if(param is LINTranslationTableEntry)
                { 
            if (PMsgBox.Show("Are you sure you wish to delete the selected entry?", "Delete Entry", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
            {
                RemoveTranslationEntries(new List<LINTranslationTableEntry> { param as LINTranslationTableEntry });
            }
                }
            }
        }

        public ICommand DeleteCurrentCommand
        {
            get
            {
                return deleteCurrentCommand ?? (deleteCurrentCommand = new RelayCommand(param =>
                {
                    _DeleteCurrentCommand(param);
                },
                        param => { return true; })
                );
            }
        }

        /// <summary>
        /// Returns true when the table was already null or empty, or when the user confirmed and it
        /// was cleared; false only when the user answered No, and the command ignores the result.
        /// </summary>
        private bool ClearTranslationsAndUpdate()
        {
            bool updateDone = false;
            if (DataManager.DataStore.LINTranslationTable.TranslationTableEntries == null ||
                !DataManager.DataStore.LINTranslationTable.TranslationTableEntries.Any())
            {
                updateDone = true;
            }
            else
            {
                if (PMsgBox.Show("This will remove all the LIN Translation entries. " + "Would you like to continue?",
                    "Remove All Entries?",
                    PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                {
                    DataManager.DataStore.LINTranslationTable.ClearLog();
                    DataManager.OnDataItemEdited();
                    OnPropertyChanged("LocalTranslationTable");
                    // Runs after clearing, so both message lists come back empty and the error
                    // panels collapse.
                    TestData();
                    updateDone = true;
                }
            }

            return updateDone;
        }

          private ICommand clearTranslations;
public ICommand ClearTranslations
  {
      get
          {
              return clearTranslations ?? (clearTranslations = new RelayCommand(param =>
                  {
                      ClearTranslationsAndUpdate();
                  },
                  param => true)
                  );
          }
  }

            #endregion

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigns and notifies only when object.Equals reports a difference; CallerMemberName
        /// supplies the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }


        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // The local copy keeps a handler removed on another thread between the check and the
            // call from causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
        #endregion
    }
}
