/*
 * Content control that carries a panel-visibility flag and a panel width as dependency properties
 * for a template or binding to read; the control itself reacts to neither.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    public class PConnectedApplicationPropertiesViewer : ContentControl
    {
        public bool IsPanelVisible
        {
            get => (bool)GetValue(IsPanelVisibleProperty);
            set => SetValue(IsPanelVisibleProperty, value);
        }

        public double PanelWidth
        {
            get => (double)GetValue(PanelWidthProperty);
            set => SetValue(PanelWidthProperty, value);
        }

        public PConnectedApplicationPropertiesViewer()
        {

        }

        /// <summary>
        /// Both properties are registered without metadata, so they default to false and 0.0, and
        /// setting them runs no callback.
        /// </summary>
        public static readonly DependencyProperty IsPanelVisibleProperty = DependencyProperty.Register("IsPanelVisible", typeof(bool), typeof(PConnectedApplicationPropertiesViewer));
        public static readonly DependencyProperty PanelWidthProperty = DependencyProperty.Register("PanelWidth", typeof(double), typeof(PConnectedApplicationPropertiesViewer));
    }
}
