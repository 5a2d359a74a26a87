/*
 * Binds the module manager settings in DataManager.DataStore to a settings view. Each policy,
 * action, timing and system status or command message property reads and writes the store
 * directly. The dictionary properties supply the display names for the choices. The XAPIClient
 * passed in is asked once, in the constructor, whether hardware is connected, and
 * TargetConnectionStateChanged updates that flag afterwards. Setters raise no change notification,
 * so callers use UpdateView after the store changes underneath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.DriverClient.XAPI;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class ModuleManagerSettingsViewModel: INotifyPropertyChanged
    {
        private XAPIClient vsgClient;
        private bool targetConnected;
        private ICommand showUnknownModulesPopup;

        public ModuleManagerSettingsViewModel(XAPIClient vsgClient)
        {
            this.vsgClient = vsgClient;
            // The initial connection state comes from the client; later changes arrive only
            // through TargetConnectionStateChanged.
            this.targetConnected = this.vsgClient.IsHardwareConnected();
        }

        public void UpdateView()
        {
            OnPropertyChanged(String.Empty);
        }

        public void TargetConnectionStateChanged(bool connected)
        {
            // Stores the flag without raising PropertyChanged.
            targetConnected = connected;
        }

        public bool ValidateAll()
        {
            return true;
        }


        public bool IsEditEnabled
        {
            // Editing is allowed only when the store's resultant unlock level is exactly Edit.
            get { return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit; }
        }

        /// <summary>
        /// Pass-through to the store; since the setter does not notify, other bindings on the same
        /// value refresh only on UpdateView.
        /// </summary>
        public ModuleIdentityTypes.ConcurrencyOptions ConcurrencyPolicy
        {
            get { return DataManager.DataStore.ModuleManager.ConcurrencyPolicy; }
            set { DataManager.DataStore.ModuleManager.ConcurrencyPolicy = value; }
        }

        public ModuleIdentityTypes.MissingModuleActions MissingModuleAction
        {
            get { return DataManager.DataStore.ModuleManager.MissingModuleAction; }
            set { DataManager.DataStore.ModuleManager.MissingModuleAction = value; }
        }

        public ModuleIdentityTypes.UnknownModuleActions UnknownModuleAction
        {
            get { return DataManager.DataStore.ModuleManager.UnknownModuleAction; }
            set { DataManager.DataStore.ModuleManager.UnknownModuleAction = value; }
        }

        public ModuleIdentityTypes.ModuleCheckHoldOffTimes ModuleCheckHoldOffTime
        {
            get { return DataManager.DataStore.ModuleManager.ModuleCheckHoldOffTime; }
            set { DataManager.DataStore.ModuleManager.ModuleCheckHoldOffTime = value; }
        }

        public ModuleIdentityTypes.ModuleCheckModes ModuleCheckMode
        {
            get { return DataManager.DataStore.ModuleManager.ModuleCheckMode; }
            set { DataManager.DataStore.ModuleManager.ModuleCheckMode = value; }
        }

        public Visibility ShowConfigurationProperties
        {
            get { return Visibility.Visible; }
            set { }
        }

        public bool EnableSystemStatusMessage
        {
            get { return DataManager.DataStore.ModuleManager.EnableSystemStatusMessage; }
            set { DataManager.DataStore.ModuleManager.EnableSystemStatusMessage = value; }
        }

        /// <summary>
        /// Read and written straight to the store with no range check on the value.
        /// </summary>
        public uint SystemStatusMessagePGN
        {
            get { return DataManager.DataStore.ModuleManager.SystemStatusMessagePGN; }
            set { DataManager.DataStore.ModuleManager.SystemStatusMessagePGN = value; }
        }

        public bool EnableSystemCommandMessage
        {
            get { return DataManager.DataStore.ModuleManager.EnableSystemCommandMessage; }
            set { DataManager.DataStore.ModuleManager.EnableSystemCommandMessage = value; }
        }

        public uint SystemCommandMessagePGN
        {
            get { return DataManager.DataStore.ModuleManager.SystemCommandMessagePGN; }
            set { DataManager.DataStore.ModuleManager.SystemCommandMessagePGN = value; }
        }

        /// <summary>
        /// Each lookup maps an enum value to the text shown for it; they come from static
        /// ModuleIdentityTypes tables, so every instance shares them.
        /// </summary>
        public Dictionary<ModuleIdentityTypes.MissingModuleActions, string> MissingModuleActions
        {
            get { return ModuleIdentityTypes.MissingModuleActionsLookup; }
        }

        public Dictionary<ModuleIdentityTypes.UnknownModuleActions, string> UnknownModuleActions
        {
            get { return ModuleIdentityTypes.UnknownModuleActionsLookup; }
        }

        public Dictionary<ModuleIdentityTypes.ConcurrencyOptions, string> ConcurrencyOptions
        {
            get { return ModuleIdentityTypes.ConcurrencyOptionsLookup; }
        }

        public Dictionary<ModuleIdentityTypes.ModuleCheckHoldOffTimes, string> ModuleCheckHoldOffTimes
        {
            get { return ModuleIdentityTypes.ModuleCheckHoldOffTimesLookup; }
        }

        public Dictionary<ModuleIdentityTypes.ModuleCheckModes, string> ModuleCheckModes
        {
            get { return ModuleIdentityTypes.ModuleCheckModesLookup; }
        }

        /// <summary>
        /// PGN values mapped to display names, read from DataManager.DataStorage rather than the
        /// DataStore instance the other properties use.
        /// </summary>
        public Dictionary<uint, string> AvailableJ1939PropietaryPGNs
        {
            get { return DataManager.DataStorage.AvailableJ1939PropietaryPGNs; }
        }

        public ICommand ShowUnknownModulesPopup
        {
            get { return showUnknownModulesPopup; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Stores the value and notifies only when it differs under the default equality comparer,
        /// and returns whether it changed.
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

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // Copying the delegate before the null check keeps a subscriber removed in between
            // from causing a null call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
