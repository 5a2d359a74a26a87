/*
 * Loads and saves system settings through an XAPIClient and exposes them, with display lookup
 * tables, for binding alongside an unsaved-changes bar. ReadSettings fetches the settings and
 * hides the bar, AnnounceSettingsUpdate shows it, and SaveSettings hides it, applies the theme and
 * sends the settings to the client. Settings is null until ReadSettings runs or it is assigned,
 * and ApplyCurrentSkin, UpdateView and SaveSettings all dereference it.
 */
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Seldelio.ZENDAVIK.Support.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility
{
    public class SystemSettingsManager : INotifyPropertyChanged
    {
        const string SETTINGS_CHANGED_TEXT = "There are unsaved changes. Do you want to save them now?";

        public SystemSettings Settings { get; set; }
        private XAPIClient zendavikClient;

        bool showUpdateBar;
        /// <summary>
        /// Read-only for bindings. It changes only through UpdateUpdateBar, which raises the
        /// notification.
        /// </summary>
        public bool ShowUpdateBar { get => showUpdateBar; }

        string updateBarText;
        public string UpdateBarText { get => updateBarText; }

        Dictionary<VisualTheme, String> themeLookup = new Dictionary<VisualTheme, string>
        {
            { VisualTheme.Dark, "Dark" },
            { VisualTheme.Light, "Light" }
        };
        public Dictionary<VisualTheme, String> ThemeLookup { get => themeLookup; }

        /// <summary>
        /// The keys are the packet spacing in milliseconds, and the values are the text shown for
        /// each choice.
        /// </summary>
        Dictionary<int, string> j1939TPBAMInterPacketSpaceLookup = new Dictionary<int, string>
        {
            { 10, "10 ms" },
            { 50, "50 ms" },
            { 100, "100 ms" },
            { 150, "150 ms" },
            { 200, "200 ms" }
        };
        public Dictionary<int, string> J1939TPBAMInterPacketSpaceLookup { get => j1939TPBAMInterPacketSpaceLookup; }

        /// <summary>
        /// The theme ApplyCurrentSkin last applied, or null before the first call. ApplyCurrentSkin
        /// acts only when Settings.Theme differs from it.
        /// </summary>
        VisualTheme? themeApplied;

        public SystemSettingsManager(XAPIClient x)
        {
            this.showUpdateBar = false;
            this.zendavikClient = x;
            themeApplied = null;
        }

        /// <summary>
        /// The bar is hidden and the theme applied before the client call, so both happen even when
        /// SetSystemSettings returns false. The client's result is returned as is.
        /// </summary>
        public bool SaveSettings()
        {
            UpdateUpdateBar(false, String.Empty);
            ApplyCurrentSkin();

            return this.zendavikClient.SetSystemSettings(this.Settings);
        }

        public void ApplyCurrentSkin()
        {
            // Comparing with the nullable field makes the first call always apply the theme. Later
            // calls apply it only when Settings.Theme differs from the last one applied.
            if(themeApplied != this.Settings.Theme)
            {
                (System.Windows.Application.Current as App).ChangeTheme(this.Settings.Theme);
                themeApplied = this.Settings.Theme;
            }
        }

        public void ReadSettings()
        {
            this.Settings = this.zendavikClient.GetSystemSettings();
            UpdateView();

            UpdateUpdateBar(false, String.Empty);
        }

        /// <summary>
        /// Notifies the binding for Settings itself, then asks the settings object to refresh its
        /// own bound values.
        /// </summary>
        public void UpdateView()
        {
            OnPropertyChanged(nameof(Settings));
            this.Settings.UpdateView();
        }

        /// <summary>
        /// The backing fields are written before both notifications, so bindings read the new
        /// values.
        /// </summary>
        private void UpdateUpdateBar(bool show, string text)
        {
            this.showUpdateBar = show;
            this.updateBarText = text;

            OnPropertyChanged(nameof(ShowUpdateBar));
            OnPropertyChanged(nameof(UpdateBarText));
        }

        public void AnnounceSettingsUpdate()
        {
            UpdateUpdateBar(true, SETTINGS_CHANGED_TEXT);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value) == false)
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String caller = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
        }
    }
}
