/*
 * Holds the display theme and the J1939 BAM inter-packet spacing as plain auto-properties, so
 * assigning them raises no events. Callers copy values with UpdateFrom, then call NotifyUpdated to
 * alert listeners and UpdateView to refresh bound views.
 */
using Seldelio.ZENDAVIK.Support.Types;
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.DriverSuite.XAPI.Common
{
    public class SystemSettings : System.ComponentModel.INotifyPropertyChanged
    {
        public delegate void SettingsUpdatedDelegate();
        public event SettingsUpdatedDelegate SettingsUpdated;

        public VisualTheme Theme { get; set; }

        /// <summary>
        /// These bounds are not applied by the property setter, so callers must clamp values
        /// themselves.
        /// </summary>
        public const int J1939TPBAMInterPacketSpaceMin = 10;
        public const int J1939TPBAMInterPacketSpaceMax = 200;
        public int J1939TPBAMInterPacketSpace { get; set; }

        public SystemSettings() { }
        /// <summary>
        /// A null source throws inside UpdateFrom.
        /// </summary>
        public SystemSettings(SystemSettings s)
        {
            UpdateFrom(s);
        }

        public void NotifyUpdated()
        {
            // Without this check, raising the event with no subscribers would throw.
            if (SettingsUpdated != null)
                SettingsUpdated();
        }
        public void UpdateFrom(SystemSettings s)
        {
            Theme = s.Theme;
            J1939TPBAMInterPacketSpace = s.J1939TPBAMInterPacketSpace;
        }

        /// <summary>
        /// Both properties are announced explicitly because their setters never call
        /// OnPropertyChanged.
        /// </summary>
        public void UpdateView()
        {
            OnPropertyChanged(nameof(Theme));
            OnPropertyChanged(nameof(J1939TPBAMInterPacketSpace));
        }

        #region INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
