/*
 * Holds the state of a dialog for adding a module by CAN bus and J1939 source address. Each edit
 * of Bus, Address or Title reruns CheckEntry, which asks the shared module manager whether that
 * address and bus pair is taken and sets the error properties the view binds to. The Add command
 * builds a new ModuleIdentity from the fields, registers it with the module manager and closes the
 * window passed as its parameter, and IsEdited records that an add happened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.WPF.Controls;
using System.Runtime.CompilerServices;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    public class AddSystemModuleWindowViewModel : INotifyPropertyChanged
    {

        public AddSystemModuleWindowViewModel()
        {
            // errorType is not set here, so it starts at None and Add stays enabled until a setter
            // runs a check.
            IsEdited = false;
        }

        #region Error Handling

        private ErrorType errorType;

        #region ErrorStates
        public bool AddButtonEnabled { get { return !ShowErrorNotification; } }

        public bool ShowErrorNotification { get { return errorType != ErrorType.None; } }

        public string ErrorText
        {
            get
            {
                switch(errorType)
                {
                    case ErrorType.AlreadyExists: return "This module already exists";
                    case ErrorType.None:
                    default: return string.Empty;
                }
            }
        }

        #endregion

        /// <summary>
        /// All three properties are derived from errorType, so each must be announced again for the
        /// view to refresh.
        /// </summary>
        void UpdateErrorState(ErrorType e)
        {
            errorType = e;

            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("AddButtonEnabled");
        }

        #endregion

        /// <summary>
        /// Stays false unless AddDo completes an add, so reading it after the window closes tells
        /// whether a module was pushed.
        /// </summary>
        public bool IsEdited { get; set; }
        public Dictionary<int, string> CANBusEnumeration
        {
            get { return DataManager.DataStorage.CANBusEnumeration; }
        }

        public Dictionary<int, string> J1939SourceAddresses
        {
            get { return ModuleIdentity.AllowableJ1939SourceAddresses; }
        }

        private int bus;
        public int Bus
        {
            get { return bus; }
            set { bus = value; CheckEntry(); }
        }

        private int address;
        public int Address
        {
            get { return address; }
            set { address = value; CheckEntry(); }
        }

        private string title;
        public string Title
        {
            get { return title; }
            // Title plays no part in the duplicate test, but setting it still refreshes the error
            // state.
            set { title = value; CheckEntry(); }
        }

        #region Functions

        bool CheckEntry()
        {
            // Only the address and bus pair decides a duplicate, so a repeated title on another
            // address passes.
            if (DataManager.DataStore.ModuleManager.ContainsModule(address, bus))
            {
                UpdateErrorState(ErrorType.AlreadyExists);
                return false;
            }
            UpdateErrorState(ErrorType.None);
            return true;
        }

        private void CancelDo(object param)
        {
            // A parameter that is not a Window leaves everything as it was.
            if (param is Window)
                (param as Window).Close();
        }

        private void AddDo(object param)
        {
            // The command's can-execute always returns true, so the duplicate check is repeated
            // here to refuse an add even when the button was reached while an error showed.
            if (!CheckEntry())
                return;
            ModuleIdentity newIdentity = new ModuleIdentity(){Address = address, BusId = bus};
            newIdentity.CreatePrimaryIdentity(); //Create the blank slate identification for this module
            newIdentity.TitleCurrent = title;
            DataManager.DataStore.ModuleManager.Add(newIdentity); //Push it into the module manager

            // Set only after the manager holds the module, so the flag is already true when the
            // window closes.
            IsEdited = true;
            if (param is Window)
                (param as Window).Close();
        }

        #endregion

        #region Commands

        private ICommand add;
        public ICommand Add
        {
            get
            {
                if (add == null)
                {
                    add = new RelayCommand(x => AddDo(x), x => true);
                }
                return add;
            }
        }

        private ICommand cancel;
        public ICommand Cancel
        {
            get
            {
                if (cancel == null)
                {
                    cancel = new RelayCommand(x => CancelDo(x), x => true);
                }
                return cancel;
            }
        }

        #endregion

        private enum ErrorType
        {
            None, AlreadyExists
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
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
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
