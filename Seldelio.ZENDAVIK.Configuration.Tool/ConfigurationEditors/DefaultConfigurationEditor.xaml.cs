/*
 * A WPF user control that fulfils the IConfigurationEditor contract with no editing behaviour:
 * every command, focus and connection handler returns without doing anything, and
 * CheckConfiguration reports success.
 */
using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for DefaultConfigurationEditor.xaml
    /// </summary>
    public partial class DefaultConfigurationEditor : UserControl, IConfigurationEditor
    {
        public DefaultConfigurationEditor()
        {
            // InitializeComponent loads the content declared in the control's XAML markup.
            InitializeComponent();
        }

        public void UpdateView()
        {
        }

        public bool CheckConfiguration()
        {
            // Returning true means this editor never reports a problem with the configuration.
            return true;
        }

        public void TargetConnectionStateChanged(bool connected)
        {
        }

        public void HandleCopyCommand()
        {
        }

        public void HandlePasteCommand()
        {
        }

        public void HandleDeleteCommand()
        {
        }

        public void HandleSelectAllCommand()
        {
        }

        public void AcceptVisualFocus()
        {
        }
    }
}
