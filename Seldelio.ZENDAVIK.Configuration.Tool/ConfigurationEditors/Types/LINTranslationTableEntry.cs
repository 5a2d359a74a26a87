/*
 * Models one LIN translation table row: its LIN bus, a sorted set of LIN header IDs, a 29-bit
 * J1939 identifier, filter and response options, and a link to a J1939 controller application
 * found by CAN bus and source address. The plain int and UInt32 fields are what XML serialization
 * keeps. The XmlIgnore wrapper properties turn them into enums, J1939 parts or display text.
 * Setting a wrapper updates the field, raises PropertyChanged and instance events, and raises the
 * static KeyDataChanged unless suppressed. CheckTranslationEntry drives IsFaulted and the row
 * colour. The edit and delete commands open a modal window or a confirmation and then raise static
 * events for listeners to act on.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    public class LINTranslationTableEntry : INotifyPropertyChanged
    {
        //  Delegate prototype for the function to check if the entry is a duplicate, the second argument needs to be null for
        //      new entries and points to the orgininal entry being edited.
        [XmlIgnore]
        public CheckForDuplicateDelegate CheckForDuplicate;
        /// <summary>
        /// Static, so one subscriber hears key-field changes from every entry; RaiseKeyDataChanged
        /// is the only place it is raised.
        /// </summary>
        public static event GenericProxyFunctionDelegate KeyDataChanged;

        /// <summary>
        /// Raw identifier stored for serialization; MessageId and the J1939 properties read and
        /// rebuild it.
        /// </summary>
        public UInt32 Identifier;

        /// <summary>
        /// While true, RaiseKeyDataChanged does nothing; SuppressKeyDataChangedEvents toggles it.
        /// </summary>
        private bool suppressKeyDataChangedEvents = false;

        public int LINBusId;
        public int FilterMode;
        public int ResponseOption;
        public int J1939CaSa;
        public int J1939CaBusId;

        [XmlIgnore]
        public Guid Uid;

        [XmlIgnore]
        public bool IsInError;

        public delegate bool CheckForDuplicateDelegate(LINTranslationTableEntry c, LINTranslationTableEntry copy = null);

        public delegate void TranslationEntryUIActionDelegate(LINTranslationTableEntry c);
        public static event TranslationEntryUIActionDelegate TranslationEntryEdited;
        public static event TranslationEntryUIActionDelegate TranslationEntryDeleted;

        public event PropertyChangedEventHandler PropertyChanged;

        [XmlIgnore]
        public string SelectionBorderName
        {
            get
            {
                // Gives each row a distinct element name built from its Uid.
                return "brd_" + this.Uid.ToString();
            }
        }
        [XmlIgnore]
        public Brush ElementBackground
        {
            get
            {
                // A new brush is parsed on every read, and the colour depends on whether
                // CheckTranslationEntry passes.
                if (CheckTranslationEntry())
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#2c3135");
                else
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff4e50");
            }
        }
        [XmlIgnore]
        public Brush SelectionBorderBackground
        {
            get
            {
                // Depends on IsVisuallySelected, which is a plain auto-property and raises no
                // change notification for this brush.
                if (IsVisuallySelected)
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#0081c6");
                else
                    return (SolidColorBrush)new BrushConverter().ConvertFrom("#14191e");
            }
        }
        [XmlIgnore]
        public bool SelectedInView { get; set; }
        [XmlIgnore]
        public bool IsVisuallySelected { get; set; }

        private ICommand editTranslationEntry = null;
        private ICommand deleteTranslationEntry = null;

        [XmlIgnore]
        public LINTranslationTableEntry Self => this;

        [XmlIgnore]
        public bool ErrorStatus
        {
            get
            {
                return !IsInError;
            }
        }

        [XmlIgnore]
        public int LINBus
        {
            get
            {
                return this.LINBusId;
            }

            // Writes the same field as SelectedLINBus but raises "LINBus" rather than
            // "SelectedLINBus", and does not raise SelectedLINBusChanged.
            set
            {
                LINBusId = value;
                OnPropertyChanged("LINBus");
                RaiseKeyDataChanged();
            }
        }

        public ObservableCollection<byte> SelectedLINIDs { get; set; }

        /// <summary>
        /// Keeps SelectedLINIDs ascending and free of duplicates. The loop stops at the first
        /// element not smaller than id, and id is inserted there. For example, [0x01, 0x05] plus
        /// 0x03 stops at index 1 and gives [0x01, 0x03, 0x05]. An ID that is already present is
        /// ignored with no notification. SelectedLINIDs must already exist, and the parameterless
        /// constructor does not create it.
        /// </summary>
        public void AddId(byte id)
        {

            if (SelectedLINIDs.Where(x => x == id).Count() == 0)
            {
                int i;
                for (i = 0; i < SelectedLINIDs.Count && SelectedLINIDs[i] < id; i++)
                {

                }

                SelectedLINIDs.Insert(i, id);

                OnPropertyChanged("SelectedLINIDs");
                OnPropertyChanged("SelectedLINIDsString");
            }

        }

        public void DeleteID(byte id)
        {
            // Remove drops only the first match, which is enough because AddId allows no
            // duplicates; the notifications are raised even if id was absent.
            SelectedLINIDs.Remove(id);


            OnPropertyChanged("SelectedLINIDs");
            OnPropertyChanged("SelectedLINIDsString");
        }

        /// <summary>
        /// Called with no argument it suppresses KeyDataChanged, and with true it resumes it, so
        /// bulk edits can be wrapped between the two calls.
        /// </summary>
        public void SuppressKeyDataChangedEvents(bool undo = false)
        {
            this.suppressKeyDataChangedEvents = !undo;
        }

        [XmlIgnore]
        public UInt32 MessageId
        {
            get
            {
                return this.Identifier;
            }

            // Raises KeyDataChanged and CoreIdChanged but no PropertyChanged, so bound views of
            // MessageId or the derived J1939 values are not refreshed by this setter.
            set
            {
                this.Identifier = value;
                RaiseKeyDataChanged();
                CoreIdChanged?.Invoke();
            }
        }

        [XmlIgnore]
        public string LINBusDisplayString => "LIN " + (LINBus + 1);

        [XmlIgnore]
        public string J1939CADisplayString
        {
            get
            {
                // Shows the CAN bus only when SelectedJ1939CA finds a matching configuration;
                // otherwise "None".
                if (SelectedJ1939CA != null)
                {
                    return "CAN " + (J1939CaBusId + 1);
                }
                else
                {
                    return "None";
                }
            }
        }

        [XmlIgnore]
        public int J1939Pgn
        {
            // Parses Identifier as an extended CAN frame, then as a J1939 message, to read the
            // PGN. For PDU1 formats the destination address is ORed into the result, so the low
            // byte carries it.
            get
            {
                CAN.Types.CANFrame dummy = new CAN.Types.CANFrame();
                dummy.Identifier = MessageId;
                dummy.FrameType = CAN.Types.CANFrameType.Extended;

                var msg = new J1939.Types.J1939Message(dummy);

                var pgn = msg.PGN;

                if (msg.Format == J1939.Types.J1939Message.MessageFormat.PDU1)
                {
                    pgn |= msg.DestinationAddress;
                }

                return (int)pgn;
            }
            // Decodes the current identifier so priority and source address carry over, replaces
            // the PGN, and for PDU1 also takes the destination address from the low byte. It then
            // rebuilds the identifier through MessageId so its events fire.
            set
            {
                CAN.Types.CANFrame dummy = new CAN.Types.CANFrame();
                dummy.Identifier = MessageId;
                dummy.FrameType = CAN.Types.CANFrameType.Extended;

                J1939Message msg = new J1939.Types.J1939Message(dummy);
                msg.PGN = (uint)value;

                if (msg.Format == J1939.Types.J1939Message.MessageFormat.PDU1)
                {
                    msg.DestinationAddress =(byte)( value & 0xFF);
                }

                MessageId = msg.ToCANFrame().ExtendedIdentifier();
            }
        }

        [XmlIgnore]
        public int J1939SourceAddress
        {
            get
            {

                CAN.Types.CANFrame dummy = new CAN.Types.CANFrame();
                dummy.Identifier = MessageId;
                dummy.FrameType = CAN.Types.CANFrameType.Extended;

                var msg = new J1939.Types.J1939Message(dummy);

                return msg.SourceAddress;

            }
            // The value is cast to byte, so only its low eight bits are kept; for example, 0x1FF
            // becomes 0xFF. The rest of the identifier comes from the current MessageId.
            set
            {
                CAN.Types.CANFrame dummy = new CAN.Types.CANFrame();
                dummy.Identifier = MessageId;
                dummy.FrameType = CAN.Types.CANFrameType.Extended;

                J1939Message msg = new J1939Message(dummy);
                msg.SourceAddress = (byte)value;

                MessageId = msg.ToCANFrame().ExtendedIdentifier();
            }
        }

        [XmlIgnore]
        public string SelectedLINIDsString
        {
            get
            {
                // Joins the IDs as "0x.." separated by ", ", for example [1, 63] gives "0x01,
                // 0x3F"; an empty list gives an empty string.
                string idString = string.Empty;

                for (int i = 0; i < SelectedLINIDs.Count(); i++)
                {
                    idString += "0x" + SelectedLINIDs[i].ToString("X2");
                    if (i < SelectedLINIDs.Count - 1)
                    {
                        idString += ", ";
                    }
                }

                return idString;
            }
        }

        [XmlIgnore]
        public string J1939FilterModeDisplayString => LINConfiguration.FilterModeLookup[(LINConfiguration.FilterMode)this.FilterMode];

        public bool IsFaulted
        {
            get
            {
                return !CheckTranslationEntry();
            }
        }

        public bool DoesJ1939CaExist()
        {
            try
            {
                // Requires bus, source address and ManagementEnabled to match. Any exception, such
                // as from an unset DataStore, is reported as false.
                var lookup = DataManager.DataStore.J1939Configuration.J1939Configurations.Where(config => (config.CANBusId == J1939CaBusId && config.ManagementSourceAddress == J1939CaSa && config.ManagementEnabled)).ToList();
                if (lookup != null && lookup.Count() > 0)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool IsLINEnabled()
        {
            try
            {
                // True only if a LIN port with this entry's bus Id exists and is enabled; any
                // exception yields false.
                if (DataManager.DataStore.LINConfig.LINProperties.Where(port => port.Id == LINBusId && port.Enabled).ToList().Any())
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public LINTranslationTableEntry(int physicalBusCount)
        {
            this.Uid = Guid.NewGuid();
            IsInError = false;
            // Set through the property, so it raises PropertyChanged and the static KeyDataChanged
            // during construction.
            LINBus = 0;
            SelectedLINIDs = new ObservableCollection<byte>();
        }

        public LINTranslationTableEntry()
        {
            // Leaves SelectedLINIDs null and IsInError false; XmlSerializer needs a public
            // parameterless constructor like this one.
            this.Uid = Guid.NewGuid();
        }

        public LINTranslationTableEntry(LINTranslationTableEntry c)
        {
            UpdateFrom(c);
        }

        /// <summary>
        /// Assigns fields directly, so no PropertyChanged, instance events or KeyDataChanged are
        /// raised. SelectedLINIDs is copied into a new collection so changing the copy leaves the
        /// source list unchanged. IsInError, the selection flags and event subscribers are not
        /// copied.
        /// </summary>
        public void UpdateFrom(LINTranslationTableEntry c)
        {
            this.Identifier = c.Identifier;
            this.FilterMode = c.FilterMode;
            this.ResponseOption = c.ResponseOption;
            this.SelectedLINIDs = new ObservableCollection<byte>(c.SelectedLINIDs);
            this.LINBusId = c.LINBusId;
            this.J1939CaBusId = c.J1939CaBusId;
            this.J1939CaSa = c.J1939CaSa;
            this.CheckForDuplicate = c.CheckForDuplicate;
            this.Uid = c.Uid;
        }

        # region Wrappers

        [XmlIgnore]
        public bool EnableJ1939SourceAddress
        {
            get
            {
                // True for J1939PgnAndSa and any higher value, so source-address editing is
                // enabled only in that mode.
                return this.FilterMode > 0;
            }
        }

        [XmlIgnore]
        public int SelectedLINBus
        {
            get
            {
                return this.LINBusId;
            }

            // Raises its own PropertyChanged, then the instance SelectedLINBusChanged, then
            // KeyDataChanged, in that order.
            set
            {
                LINBusId = value;
                OnPropertyChanged("SelectedLINBus");
                SelectedLINBusChanged?.Invoke();
                RaiseKeyDataChanged();
            }
        }

        [XmlIgnore]
        public J1939ManagementConfiguration.J1939Config SelectedJ1939CA
        {
            get
            {
                // Unlike DoesJ1939CaExist, this ignores ManagementEnabled and returns the first
                // configuration matching bus and source address, or null when none match.
                var lookup = Seldelio.ZENDAVIK.Configuration.Tool.Data.DataManager.DataStore.J1939Configuration.J1939Configurations.Where(config => (config.CANBusId == J1939CaBusId && config.ManagementSourceAddress == J1939CaSa)).ToList();
                if (lookup != null)
                {
                    return lookup.FirstOrDefault();
                }
                else
                {
                    return null;
                }
            }

            set
            {
                // A null value leaves bus and source address as they were, but every event below
                // is still raised.
                if (value != null)
                {
                    J1939CaBusId = value.CANBusId;
                    J1939CaSa = value.ManagementSourceAddress;
                }

                CoreIdChanged?.Invoke();
                TranslatedJ1939CAChanged?.Invoke();

                // Notifies "SelectedFilterMode" rather than "SelectedJ1939CA", so views bound to
                // the latter are not refreshed by this setter.
                OnPropertyChanged("SelectedFilterMode");
                OnPropertyChanged("J1939CADisplayString");
                RaiseKeyDataChanged();
            }
        }

        [XmlIgnore]
        public LINConfiguration.FilterMode SelectedFilterMode
        {
            get
            {
                return (LINConfiguration.FilterMode)this.FilterMode;
            }

            set
            {

                this.FilterMode = (int)value; ;
                CoreIdChanged?.Invoke();

                OnPropertyChanged("SelectedFilterMode");
                // EnableJ1939SourceAddress depends on FilterMode, so it is notified here too.
                OnPropertyChanged("EnableJ1939SourceAddress");
                RaiseKeyDataChanged();
            }
        }

        [XmlIgnore]
        public LINConfiguration.ResponseOption SelectedResponseOption
        {
            get
            {
                return (LINConfiguration.ResponseOption)this.ResponseOption;
            }

            set
            {
                this.ResponseOption = (int)value;

                OnPropertyChanged("SelectedResponseOption");
                RaiseKeyDataChanged();
            }
        }

        [XmlIgnore]
        public string SelectedReponseSourceString => LINConfiguration.ResponseOptionLookup[this.SelectedResponseOption];

        # endregion

        public bool CheckTranslationEntry()
        {
            // The local starts true and any failed check clears it, so a true result means the
            // entry passed every check. The checks are: IsInError not set, Identifier within 29
            // bits (0x20000000 fails), filter mode and response option below their Count
            // sentinels, and each LIN ID no greater than 63.
            bool isInError = true;

            if (IsInError)
            {
                isInError = false;
            }

            if (Identifier > 0x1FFFFFFF)
            {
                isInError = false;
            }

            if (SelectedFilterMode >= LINConfiguration.FilterMode.FilterModeCount)
            {
                isInError = false;
            }

            if (SelectedResponseOption >= LINConfiguration.ResponseOption.ResponseOptionCount)
            {
                isInError = false;
            }

            foreach (var id in SelectedLINIDs)
            {
                if (id > LINConfiguration.MAX_LIN_HEADER_ID)
                {
                    isInError = false;
                }
            }

            return isInError;
        }

        private void RaiseKeyDataChanged()
        {
            if (!this.suppressKeyDataChangedEvents)
            {
                KeyDataChanged?.Invoke();
            }
        }

        private void DeleteTranslationEntryDo()
        {
            // Only raises the static deleted event on Yes; removing the entry is left to whoever
            // subscribes.
            var message = PMsgBox.Show("Are you sure you wish to delete this entry?", "Delete Entry", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo);
            if (message == PMsgBox.DialogResult.Yes)
            {
                TranslationEntryDeleted?.Invoke(this.Self);
            }
        }

        public void RaiseEntryEdited()
        {
            TranslationEntryEdited?.Invoke(this);
        }

        private void EditTranslationEntryDo()
        {
            EditLINTranslationEntryWindow editWindow = new EditLINTranslationEntryWindow(this);
            // ShowDialog blocks until the window closes; the window receives this entry itself.
            editWindow.ShowDialog();
        }

        [XmlIgnore]
        public ICommand EditTranslationEntry
        {
            get
            {

                // Created once on first read and reused; the can-execute lambda always returns
                // true.
                if (editTranslationEntry == null)
                {
                    editTranslationEntry = new WPF.Controls.RelayCommand(
                        param => this.EditTranslationEntryDo(),
                        param => true
                        );
                }

                return editTranslationEntry;
            }
        }

        [XmlIgnore]
        public ICommand DeleteTranslationEntry
        {
            get
            {

                // Lazily built like the edit command and always executable.
                if (deleteTranslationEntry == null)
                {
                    deleteTranslationEntry = new WPF.Controls.RelayCommand(
                        param => this.DeleteTranslationEntryDo(),
                        param => true
                        );
                }

                return deleteTranslationEntry;
            }
        }

       
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Assigns and notifies only when the value changes under default equality, and returns
            // whether it changed.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // Copies the handler first so a concurrent unsubscribe cannot make the call hit null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }

        /// <summary>
        /// These are instance events, unlike the static edited, deleted and key-data events, so
        /// subscribers attach to one entry at a time.
        /// </summary>
        public event GenericProxyFunctionDelegate TranslatedJ1939CAChanged;
        public event GenericProxyFunctionDelegate SelectedLINBusChanged;
        public event GenericProxyFunctionDelegate CoreIdChanged;

        private void OnTranslatedJ1939CaChanged()
        {
            TranslatedJ1939CAChanged?.Invoke();
        }
    }
}
