/*
 * Hosts the J1939 configurations in an items control backed by J1939ManagementEditorViewModel.
 * Validation combines three checks: binding errors in the logical subtree of the first visual
 * child of each generated item container, the view model's own error state, and a recursive
 * logical-tree scan of the editor itself. Each bound edit makes the view model re-check its errors
 * before DataManager is notified. Copy, paste, delete, select-all and visual focus do nothing
 * here.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
	using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
	using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
    using Seldelio.ZENDAVIK.Configuration.Tool.Data;
	using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels.J1939ManagementEditorViewModel;
	using static Types.J1939ManagementConfiguration;

	/// <summary>
	/// Interaction logic for J1939ManagementEditor.xaml
	/// </summary>
	public partial class J1939ManagementEditor : UserControl, IConfigurationEditor
	{
		public J1939ManagementEditorViewModel vm;
		
		public J1939ManagementEditor()
		{
			vm = new J1939ManagementEditorViewModel();
			this.DataContext = vm;
			InitializeComponent();
		}

        /// <summary>
        /// Allows editor to refresh if data needs to be updated.
        /// </summary>
        public void UpdateView()
        {
            vm.UpdateView();
        }

        /// <summary>
        /// Allows editor to take action if connection state changes while it is active.
        /// </summary>
        /// <param name="connected"></param> True if the target has transitioned to connected.
        public void TargetConnectionStateChanged(bool connected)
        {
        }

		/// <summary>
		/// Validation fails at the first invalid item, so the later checks run only when every
		/// realized item is clean.
		/// </summary>
		public bool CheckConfiguration()
		{
			for (var i = 0; i < ictJ1939Configs.Items.Count; i++)
			{
				DependencyObject item = ictJ1939Configs.ItemContainerGenerator.ContainerFromIndex(i);
                // Containers that have not been generated, or that have no visual children yet,
                // are skipped; only visual child 0 of each container is examined.
                if (item != null && VisualTreeHelper.GetChildrenCount(item) != 0)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(item, 0);
                    if (child != null)
                    {
                        if (!IsControlValid(child))
                            return false;
                    }
                }
			}

			if (vm.IsInError())
				return false;

			if (!IsControlValid(this))
				return false;

			return true;
		}
		/// <summary>
		/// True only when obj and every DependencyObject in its logical subtree have no validation
		/// error; OfType drops logical children that are not DependencyObjects, and an element with
		/// no children passes because All over an empty sequence is true.
		/// </summary>
		public bool IsControlValid(DependencyObject obj)
		{
			return !Validation.GetHasError(obj) &&
			LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>().All(IsControlValid);
		}

         private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = sender as System.Windows.Controls.TextBox;
            if (sender is TextBox && tb.DataContext is J1939Config)
            {
                J1939Config item = tb.DataContext as J1939Config;
            }
        }

        private void OnBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Errors are re-checked before DataManager is notified, so the view model's error
            // state already reflects the new value.
            vm.CheckForErrors();
            DataManager.OnDataItemEdited();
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
