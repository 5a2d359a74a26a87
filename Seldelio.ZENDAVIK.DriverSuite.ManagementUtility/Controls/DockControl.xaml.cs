using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Controls
{
    /// <summary>
    /// Interaction with control of dock of icons
    /// </summary>
    public partial class DockControl : UserControl
    {
        public DockControl()
        {
            InitializeComponent();
        }

        protected DockControlViewModel viewmodel;
        public DockControlViewModel Viewmodel
        {
            get { return viewmodel; }
            set
            {
                viewmodel = value;
                // The list is rebound to the new model's DockItems each time this is set. The
                // value must not be null, because DockItems is read from it.
                DockListBox.ItemsSource = viewmodel.DockItems;
            }
        }

        /// <summary>
        /// On click of expanse/collapse button, toggle between the two views
        /// </summary>
        /// <param name="sender">Object that raised event.</param>
        /// <param name="e">Event payload.</param>
        private void Grid_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            // The expand/collapse grid and the arrow border both call TogglePopup, so either click
            // has the same effect.
            TogglePopup();
        }

        /// <summary>
        /// Handle mouse up/mouse down events on dock larrows
        /// </summary>
        /// <param name="sender">Object that raised event.</param>
        /// <param name="e">Event payload.</param>
        void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TogglePopup();
        }

        /// <summary>
        /// Opens the popup holding the dock's items, or closes it when open.
        /// </summary>
        void TogglePopup()
        {
            DockPopup.IsOpen = !DockPopup.IsOpen;
        }
    }
}
