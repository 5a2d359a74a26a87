/*
 * Backs the settings applet by exposing a SystemSettingsManager for binding and two commands that
 * act on it. Save calls SaveSettings and Discard calls ReadSettings, while AnnounceSettingsUpdate
 * forwards to the manager only when one was supplied.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.DashboardApplets.ViewModels
{
    class SettingsAppletViewModel : INotifyPropertyChanged
    {
        XAPIClient zendavikClient;
        SystemSettingsManager systemSettingsManager;

        void SaveSettingsDo()
        {
            // All saving is delegated to the manager; nothing is checked or cached here.
            systemSettingsManager.SaveSettings();
        }
        void DiscardSettingsDo()
        {
            // Discarding is done by calling ReadSettings on the manager.
            systemSettingsManager.ReadSettings();
        }
        /// <summary>
        /// Both commands are created on first read and cached, and their can-execute test always
        /// returns true.
        /// </summary>
        public ICommand SaveSettings { get { if (saveSettings == null) { saveSettings = new RelayCommand(param => SaveSettingsDo(), param => true); } return saveSettings; } }
        public ICommand DiscardSettings { get { if (discardSettings == null) { discardSettings = new RelayCommand(param => DiscardSettingsDo(), param => true); } return discardSettings; } }
        ICommand saveSettings;
        ICommand discardSettings;

        /// <summary>
        /// The manager passed to the constructor, unchanged; it may be null.
        /// </summary>
        public SystemSettingsManager SettingsManager { get { return systemSettingsManager; } }

        public SettingsAppletViewModel(XAPIClient zendavikClient, SystemSettingsManager settings)
        {
            this.zendavikClient = zendavikClient;
            this.systemSettingsManager = settings;
        }
        
        public void AnnounceSettingsUpdate()
        {
            // The null check lets this be called even when no manager was supplied.
            if(systemSettingsManager != null)
                systemSettingsManager.AnnounceSettingsUpdate();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] String propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected void OnPropertyChanged([CallerMemberName] String caller = null)
        {
            // The handler is copied first so an unsubscribe between the check and the call cannot
            // leave a null delegate.
            PropertyChangedEventHandler eh = PropertyChanged;

            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(caller));
            }
        }
    }
}
