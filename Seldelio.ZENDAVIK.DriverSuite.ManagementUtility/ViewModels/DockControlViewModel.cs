/*
 * Holds the items shown in the icon dock and whether the dock's parent is visible. Each DockItem
 * is built with an object initializer whose string setters turn a resource key into a VisualBrush
 * icon and colour strings into brushes. The item list is created once with the view model and the
 * same instance is returned on every read; the dock control uses it as its ItemsSource.
 * ToggleVisibility flips a private flag and then raises a change for ParentVisibility so bound
 * views read it again.
 */
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    public class DockControlViewModel : INotifyPropertyChanged
    {
        public class DockItem
        {
            /// <summary>
            /// Loaded once and shared by every DockItem; IconSource looks its keys up here.
            /// </summary>
            private static ResourceDictionary customIcons = new ResourceDictionary { Source = new Uri("pack://application:,,,/libvsgcontrols;component/Icons/CustomIcons.xaml", UriKind.RelativeOrAbsolute)};

            public string Name { get; set; }
            public Action ClickAction { get; set; }
            public VisualBrush Icon { get; set; }
            public Brush ButtonBackground { get; set; }
            public Brush HoverBackground { get; set; }
            public Brush BorderBrush { get; set; }
            public Brush HoverForeground { get; set; }
            public Brush DefaultForeground { get; set; }

            public class Action
            {
            }

            /// <summary>
            /// Runs before the object initializer, so a BorderBrushString given there replaces this
            /// null.
            /// </summary>
            public DockItem()
            {
                BorderBrush = null;
            }

            /// <summary>
            /// Derived from BorderBrush: 0 when no border brush is set, 1 otherwise; the Shutdown
            /// item below sets BorderBrushString, so it reports 1.
            /// </summary>
            public double BorderThickness
            {
                get
                {
                    if (BorderBrush == null)
                        return 0;
                    else
                        return 1;
                }
            }


            /// <summary>
            /// Write-only: looks the key up in the shared icon dictionary and casts the entry to
            /// Canvas, so the key must name a Canvas resource or the cast throws; the canvas
            /// becomes the Visual of a new VisualBrush.
            /// </summary>
            public string IconSource {set { Icon = new VisualBrush{ Visual = (System.Windows.Controls.Canvas)customIcons[value] }; } }
            /// <summary>
            /// These write-only setters parse a colour string with BrushConverter and cast the
            /// result to SolidColorBrush; both the three-digit and six-digit hex forms used below
            /// are accepted, and an unparseable string throws.
            /// </summary>
            public string ButtonBackgroundString { set { ButtonBackground = (SolidColorBrush)new BrushConverter().ConvertFromString(value); } }
            public string HoverBackgroundString { set { HoverBackground = (SolidColorBrush)new BrushConverter().ConvertFromString(value); } }
            public string BorderBrushString { set { BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(value); } }
            public string HoverForegroundString { set { HoverForeground = (SolidColorBrush)new BrushConverter().ConvertFromString(value); } }
            public string DefaultForegroundString { set { DefaultForeground = (SolidColorBrush)new BrushConverter().ConvertFromString(value); } }
        }
        
        private bool isVisible;
        /// <summary>
        /// Collapsed until ToggleVisibility has been called an odd number of times, since isVisible
        /// starts false.
        /// </summary>
        public Visibility ParentVisibility
        {
            get 
            {
                if (!isVisible)
                    return Visibility.Collapsed;
                return Visibility.Visible; 
            }
        }

        public List<DockItem> DockItems { 
            get { return dockItems; } 
        }
        /// <summary>
        /// Built once per view model; the order of entries here is the order the dock lists them.
        /// </summary>
        private readonly List<DockItem> dockItems = new List<DockItem>
        {
            new DockItem
            {
                Name = "Shutdown",
                ClickAction = new DockItem.Action(),
                IconSource = "mui_information_outline",
                ButtonBackgroundString = "#14191e",
                BorderBrushString = "#ffb91d",
                HoverBackgroundString = "#ffb91d",
                DefaultForegroundString = "#fff",
                HoverForegroundString = "#14191e",
            },
        };

        /// <summary>
        /// Initialize with default constructor
        /// </summary>
        public DockControlViewModel()
        {
            isVisible = false;
        }

        /// <summary>
        /// Toggle visibility in response to a user event such as the user clicking on the dock.
        /// </summary>
        public void ToggleVisibility()
        {
            isVisible = !isVisible;
            // The name is passed as a literal, so it must match ParentVisibility exactly for bound
            // views to refresh.
            OnPropertyChanged("ParentVisibility");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs under the type's
        /// default equality; for example, setting a string field that holds "a" to "a" returns
        /// false and raises nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            // The delegate is copied first so a handler removed between the null check and the
            // call cannot cause a null dereference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
