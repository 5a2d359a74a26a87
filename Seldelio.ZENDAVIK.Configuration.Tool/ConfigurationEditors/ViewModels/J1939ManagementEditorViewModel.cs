/*
 * Backs the J1939 management editor by binding the per-bus J1939 stack list in
 * DataManager.DataStore and checking it against the system module list. CheckForErrors walks each
 * module that has any of four identity flags set. It records buses whose stack is missing or
 * disabled, and module addresses equal to their stack's management source address; a missing stack
 * outranks an address clash. The result lives in errorType plus two detail lists, and
 * UpdateErrorState notifies the error banner, its text and the save button. Checks run through
 * IsInError and whenever a module is edited or deleted, via static ModuleIdentity events
 * subscribed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xaml;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class J1939ManagementEditorViewModel : INotifyPropertyChanged
    {
        public enum ErrorTrackerAction
        {
            Add,
            Remove
        }

        enum ErrorType
        {
            None,
            StackRequiredDueToModuleConfiguration,
            ModuleDuplicateAddress
        }

        /// <summary>
        /// The one error kind currently reported; the detail lists below supply its text.
        /// </summary>
        private ErrorType errorType;
        /// <summary>
        /// Bus labels such as "CAN 1", built from the zero-based bus id plus one and kept free of
        /// duplicates.
        /// </summary>
        private List<string> stackRequiredForModuleConfig;
        /// <summary>
        /// Clashing module addresses; not deduplicated, so two clashing modules at one address list
        /// it twice.
        /// </summary>
        private List<byte> moduleDuplicateAddresses;


        /// <summary>
        /// Must run before CheckForErrors, which clears these lists without null checks; the
        /// constructor calls it first.
        /// </summary>
        private void ErrorSetup()
        {
            errorType = ErrorType.None;
            stackRequiredForModuleConfig = new List<string>();
            moduleDuplicateAddresses = new List<byte>();
        }

        public bool IsInError()
        {
            // Runs the full check again instead of trusting the last result, so changes made since
            // the last module event are caught.
            CheckForErrors();

            return errorType != ErrorType.None;
        }

        private void AddMissingModuleCANBus(int busId)
        {
            // Example: busId 0 yields "CAN 1"; a second module on the same bus adds nothing.
            if (!stackRequiredForModuleConfig.Contains("CAN " + (busId + 1)))
                stackRequiredForModuleConfig.Add("CAN " + (busId + 1));
        }

        public void CheckForErrors()
        {
            var stackRequiredDueToModuleConfig = false;
            var moduleDuplicateAddress = false;

            // Cleared so each run reflects only the current configuration.
            stackRequiredForModuleConfig.Clear();
            moduleDuplicateAddresses.Clear();

            // check for modules configured to use J1939 from a stack that isn't enabled to use it
            foreach (var m in DataManager.DataStore.ModuleManager.Modules)
            {
                // Modules with none of these four flags need no J1939 stack and are skipped.
                if (!m.StoreModuleSoftware && !m.MatchJ1939Name && !m.MatchSoftwareId && !m.MatchComponentId)
                    continue;

                // Only the first stack entry whose CANBusId matches the module's bus is
                // considered.
                var c = J1939Configs.FirstOrDefault(x => x.CANBusId == m.BusId);

                if (c == null)
                {
                    stackRequiredDueToModuleConfig = true;
                    AddMissingModuleCANBus(m.BusId);
                }
                else
                {
                    // A stack that exists but has J1939 or management switched off counts the same
                    // as no stack.
                    if (!c.IsJ1939Enabled || !c.ManagementEnabled)
                    {
                        stackRequiredDueToModuleConfig = true;
                        AddMissingModuleCANBus(m.BusId);
                    }
                    else if (c.ManagementSourceAddress == m.Address)
                    {
                        // The address clash is tested only once the stack is usable, so a bus with
                        // a disabled stack never reports a duplicate.
                        moduleDuplicateAddresses.Add((byte)m.Address);
                        moduleDuplicateAddress = true;
                    }
                }
            }

            // Both kinds can be found in one pass, but then only the missing-stack error is shown;
            // the duplicate list is filled yet stays hidden until the stacks are enabled.
            if (stackRequiredDueToModuleConfig)
                UpdateErrorState(ErrorType.StackRequiredDueToModuleConfiguration);
            else if (moduleDuplicateAddress)
                UpdateErrorState(ErrorType.ModuleDuplicateAddress);
            else
                UpdateErrorState(ErrorType.None);
        }

        public bool SaveButtonEnabled
        {
            get { return !ShowErrorNotification; }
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
                var errorList = new StringBuilder();

                switch (errorType)
                {
                    case ErrorType.StackRequiredDueToModuleConfiguration:
                        foreach (var s in stackRequiredForModuleConfig)
                            errorList.Append(s + ", ");

                        // Each entry is followed by ", " and the trailing space and comma are
                        // trimmed; CAN 1 and CAN 3 give "CAN 1, CAN 3".
                        return "The system module configuration requires J1939 to be enabled on the following buses: " + errorList.ToString().TrimEnd(' ').TrimEnd(',');

                    case ErrorType.ModuleDuplicateAddress:
                        // Addresses print as 0x plus two upper-case hex digits, e.g. 28 becomes
                        // 0x1C.
                        foreach (var b in moduleDuplicateAddresses)
                            errorList.Append("0x" + b.ToString("X2") + ", ");

                        return "A system module is using the same address as a J1939 stack. The duplicate addresses are: " + errorList.ToString().TrimEnd(' ').TrimEnd(',');
                }

                // With no error the text is empty.
                return string.Empty;
            }
        }

        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;

            // All three properties derive from errorType, so each is notified here by name.
            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("SaveButtonEnabled");
        }

        public J1939ManagementEditorViewModel()
        {
            ErrorSetup();

            // Editing or deleting any module runs the check again so the banner tracks the module
            // list; both events share one handler.
            ModuleIdentity.ModuleEdited += OnSystemModuleEdited;
            ModuleIdentity.ModuleDeletedComplete += OnSystemModuleEdited;
        }

        private void OnSystemModuleEdited(ModuleIdentity m)
        {
            CheckForErrors();
        }

        public List<J1939ManagementConfiguration.J1939Config> J1939Configs
        {
            get
            {
                return DataManager.DataStore.J1939Configuration.J1939Configurations;
            }
            set
            {
                // Replaces the store's list and notifies, but does not run CheckForErrors.
                DataManager.DataStore.J1939Configuration.J1939Configurations = value;
                OnPropertyChanged("J1939Configs");
            }
        }

        public Dictionary<byte, string> J1939SourceAddresses
        {
            get
            {
                return J1939ManagementConfiguration.AllowableJ1939SourceAddresses;
            }
        }

        public bool IsEditEnabled
        {
            get { return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit; }
        }

        public void UpdateView()
        {
            OnPropertyChanged(String.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;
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

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
