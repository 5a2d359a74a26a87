/*
 * WPF user control that creates its own view model and binds its XAML to it.
 */
using Microsoft.Win32;
using Seldelio.ZENDAVIK.Configuration.Tool.ViewModel;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.UserControls
{
    /// <summary>
    /// Interaction logic for VariantManagerUI.xaml
    /// </summary>
    public partial class VariantManagerUI : UserControl
    {

        VariantManagerUIViewModel vm;
        public VariantManagerUI()
        {
            vm = new VariantManagerUIViewModel();
            // Assigned before InitializeComponent so bindings resolve as the XAML loads.
            DataContext = vm;
            InitializeComponent();
        }
    }
}
