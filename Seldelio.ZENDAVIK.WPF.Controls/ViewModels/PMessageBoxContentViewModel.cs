/*
 * Holds display state for a message box as plain properties: message, title, five button
 * visibilities that the constructor sets to Collapsed, an icon brush and a colour brush. It offers
 * change notification through SetProperty and OnPropertyChanged, but its auto-properties raise no
 * events themselves. A binding therefore sees a new value only when OnPropertyChanged is called
 * for that name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.WPF.Controls.ViewModels
{
    public class PMessageBoxContentViewModel : INotifyPropertyChanged
    {
        public string Message { get; set; }
        public string Title { get; set; }
      
        public Visibility CloseButtonVisibility { get; set; }
        public Visibility CancelButtonVisibility { get; set; }
        public Visibility OkayButtonVisibility { get; set; }
        public Visibility YesButtonVisibility { get; set; } 
        public Visibility NoButtonVisibility { get; set; }
        public VisualBrush IconBrush { get; set; }
        public SolidColorBrush BlockColour { get; set; }

        public PMessageBoxContentViewModel()
        {
            this.CloseButtonVisibility = Visibility.Collapsed;
            this.CancelButtonVisibility = Visibility.Collapsed;
            this.OkayButtonVisibility = Visibility.Collapsed;
            this.YesButtonVisibility = Visibility.Collapsed;
            this.NoButtonVisibility = Visibility.Collapsed;

        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns true and raises PropertyChanged only when the new value differs by
        /// EqualityComparer default; an equal value leaves both the field and listeners untouched.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName]String propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// An omitted name becomes the calling member's name; with no subscribers the call does
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]String caller = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
    }
}
