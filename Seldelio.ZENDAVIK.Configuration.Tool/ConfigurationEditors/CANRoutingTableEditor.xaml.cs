/*
 * Shows CAN routing table entries in a list view and passes its selection, focus, mouse and edit
 * events to a view model that owns the entries. The constructor gives the view model callbacks
 * into this control, so view-model commands can act on the list's current selection. Copy, paste,
 * delete and select-all from the host run only while the view model reports editing enabled.
 * Selection is mirrored into an IsVisuallySelected flag on each entry: the flags are cleared, set
 * again and rebuilt through the view model whenever selection or keyboard focus changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
	using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
	using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CANRoutingTable;
	using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.CANRoutingTable.CANRoutingTableType;
	using Seldelio.ZENDAVIK.Configuration.Tool.Data;
    using System.Windows.Controls.Primitives;
    using Seldelio.ZENDAVIK.Support.Delegates;
    using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
    using Seldelio.ZENDAVIK.WPF.Controls;

    /// <summary>
    /// Interaction logic for CANRoutingTableEditor.xaml
    /// </summary>
    public partial class CANRoutingTableEditor : UserControl, IConfigurationEditor
	{
		private CANRoutingTableEditorViewModel vm;

		public CANRoutingTableEditor(CANRoutingTableType type)
		{
			// DataContext is assigned before InitializeComponent, so bindings created while the
			// XAML loads resolve against the view model straight away.
			vm = new CANRoutingTableEditorViewModel(type, ReselectCurrentItem, CopyEntries, PasteEntries, ScrollSelectedIntoView, RemoveSelectedRoutingEntriesProvider);
			DataContext = vm;
			InitializeComponent();
		}

        /// <summary>
        /// Allows editor to take action if connection state changes while it is active.
        /// </summary>
        /// <param name="connected"></param> True if the target has transitioned to connected.
        public void TargetConnectionStateChanged(bool connected)
        {
        }

        /// <summary>
        /// Called after bound edits so the row being edited stays visible.
        /// </summary>
        private void ScrollSelectedIntoView()
        {
            lbxRoutingEntries.ScrollIntoView(lbxRoutingEntries.SelectedItem);

        }


        /// <summary>
        /// Clearing SelectedItem first drops any multi-selection, so the row receiving keyboard
        /// focus becomes the only selected row.
        /// </summary>
        public void ForceSelectedRoutingEntry(object sender, KeyboardFocusChangedEventArgs e)
        {
            lbxRoutingEntries.SelectedItem = null;
            (sender as ListViewItem).IsSelected = true;
        }

        /// <summary>
        /// Adapter without parameters that lets the view model trigger the confirmed delete without
        /// event arguments.
        /// </summary>
        private void RemoveSelectedRoutingEntriesProvider()
        {
            RemoveSelectedRoutingEntries(null, null);
        }
        /// <summary>
        /// Nothing happens when the selection is empty or the user does not answer Yes.
        /// </summary>
        private void RemoveSelectedRoutingEntries( object sender, RoutedEventArgs e)
        {
           
            if (lbxRoutingEntries.SelectedItems!= null && lbxRoutingEntries.SelectedItems.Count > 0)
            {
               
                if (PMsgBox.Show("Are you sure you wish to delete the selected entries?", "Delete Entries", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                {
                    // The selected items are copied into a separate list first, because removing
                    // entries from the source also changes SelectedItems while it would be
                    // iterated.
                    List<CANRoutingTableEntry> entries = new List<CANRoutingTableEntry>();
                    foreach (var item  in lbxRoutingEntries.SelectedItems)
                    {
                        entries.Add(item as CANRoutingTableEntry);
                    }
                    vm.RemoveRoutingEntries(entries);
                }

            }
        }
        /// <summary>
        /// Only scrolls the given entry into view; the selection itself is left unchanged.
        /// </summary>
        private void ReselectCurrentItem(object entry)
        {
            lbxRoutingEntries.ScrollIntoView(entry);
        }


        private void AddNewRoutingEntry(object sender, RoutedEventArgs e)
        {

            // Selection is cleared both in the control and in the entries' visual flags before
            // adding, so only the new entry ends up highlighted.
            lbxRoutingEntries.UnselectAll();
            vm.ClearAllVisualSelections();
            vm.ForceVisualSelectionRebuild();
            // The entry that AddRoutingEntry returns is scrolled into view.
            lbxRoutingEntries.ScrollIntoView(vm.AddRoutingEntry());
        }

        /// <summary>
        /// Selecting all text on focus means typing replaces the whole field value.
        /// </summary>
        private void OnEditElementFocus(object sender, RoutedEventArgs e)
        {
            //Selected all text in this text box
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Allows editor to refresh if data needs to be updated.
        /// </summary>
        public void UpdateView()
        {
            vm.UpdateView();
        }
        private void CopyEntries()
        {
            // With an empty selection, the view model receives an empty list.
            List<CANRoutingTableEntry> entries = new List<CANRoutingTableEntry>();
            foreach (var item in lbxRoutingEntries.SelectedItems)
            {
                entries.Add(item as CANRoutingTableEntry);
            }
            vm.CopySelectedEntriesToClipboard(entries);
        }
        private void PasteEntries()
        {
            // The value returned by PasteRoutingEntries is scrolled into view.
            lbxRoutingEntries.ScrollIntoView(vm.PasteRoutingEntries());
        }
        private void clkCopyEntry(object sender, RoutedEventArgs e)
        {
            // Unlike clkCopyEntries below, this handler copies only while editing is enabled.
            if (vm.IsEditEnabled)
            {
                CopyEntries();
            }
        }

        private void clkPasteEntry(object sender, RoutedEventArgs e)
        {
            if (vm.IsEditEnabled)
            {
                PasteEntries();
            }
        }

        private void OnListViewItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-button press as handled in the preview phase, so it never reaches
            // the item's own handling and a right-click does not change the selection.
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first recursive collection of every Control below parent; parent itself is not
        /// included.
        /// </summary>
        List<System.Windows.Controls.Control> AllChildren(DependencyObject parent)
        {
            var _List = new List<System.Windows.Controls.Control>();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                var _Child = VisualTreeHelper.GetChild(parent, i);
                if (_Child is System.Windows.Controls.Control)
                    _List.Add(_Child as System.Windows.Controls.Control);
                _List.AddRange(AllChildren(_Child));
            }
            return _List;
        }

        public bool CheckConfiguration()
        {
            // Only containers that have been generated are checked; ContainerFromIndex returns
            // null for rows that were never realized, and those rows are skipped.
            for (var i = 0; i < lbxRoutingEntries.Items.Count; i++)
            {
                var item = this.lbxRoutingEntries.ItemContainerGenerator.ContainerFromIndex(i);
                if (item != null)
                {
                    // A validation error on any Control inside a row makes the whole configuration
                    // invalid.
                    if (AllChildren(item).OfType<DependencyObject>().Any(Validation.GetHasError))
                        return false;
                }

            }
            // The non-short-circuit | evaluates both checks; the result is true only when this
            // control has no validation error and IsConfigurationValid returns true.
            return !(Validation.GetHasError(this) | !vm.IsConfigurationValid());
        }
        private void clkCopyEntries(object sender, RoutedEventArgs e)
        {
            CopyEntries();
        }

        private void lbxRoutingEntriesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rebuilds the visual flags from scratch: clear every flag, flag each selected item,
            // then ask the view model to rebuild.
            vm.ClearAllVisualSelections();

            foreach (var item in lbxRoutingEntries.SelectedItems)
            {
                (item as CANRoutingTableEntry).IsVisuallySelected = true;
            }
            // Also flags the primary SelectedItem, which covers single-selection mode; in
            // multi-selection it is already among SelectedItems.
            if (lbxRoutingEntries.SelectedItem != null)
            {
                (lbxRoutingEntries.SelectedItem as CANRoutingTableEntry).IsVisuallySelected = true;
            }
            vm.ForceVisualSelectionRebuild();
            
        }


        /// <summary>
        /// After a bound value is written to its source, the selected row is kept visible and
        /// DataManager is told that data was edited.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            ScrollSelectedIntoView();
            DataManager.OnDataItemEdited();
        }


        private void clkDeleteEntries(object sender, RoutedEventArgs e)
        {
            // Deleting through this handler requires editing to be enabled.
            if (vm.IsEditEnabled)
            {
            RemoveSelectedRoutingEntries(sender, e);
            }
        }

        private void DeleteSelectedEntry(object sender, RoutedEventArgs e)
        {
            // Unlike clkDeleteEntries, this handler does not check IsEditEnabled.
            RemoveSelectedRoutingEntries(null, null);
        }


        private void OnListViewItemGotFocus(object sender, RoutedEventArgs e)
        {


            // Focus landing on any control inside a row selects that row.
            var control = (System.Windows.Controls.Control)sender;
            FocusParentListViewItem(control);

        }
        private void FocusParentListViewItem (System.Windows.Controls.Control control)
        {

            var item = FindVisualParent<ListViewItem>(control);
            if (item != null)
            {
                item.IsSelected = true;
            }
        }


        /// <summary>
        /// Walks up the visual tree starting with the element itself; it returns the first ancestor
        /// of type T, or null once the root is passed or a parent is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(UIElement element)
    where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                T correctlyTyped = parent as T;

                if (correctlyTyped != null)
                {


                    return correctlyTyped;
                }

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }

       
        private void OnListViewItemGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Runs only while focus is inside the row's Grid; after that, the grid's entry is the
            // only one flagged visually selected.
            if ((sender as Grid).IsKeyboardFocusWithin)
            {

                var entry = (sender as Grid).DataContext as CANRoutingTableEntry;
                vm.ClearAllVisualSelections();
                foreach (var item in lbxRoutingEntries.Items)
                {
                    (item as CANRoutingTableEntry).IsVisuallySelected = false;
                }
                if (entry != null)
                    entry.IsVisuallySelected = true;
                vm.ForceVisualSelectionRebuild();
            }
            // Marking the event as handled stops it from bubbling to enclosing elements.
            e.Handled = true;
        }

        private void OnRoutesBindingSourceUpdated(object sender, DataTransferEventArgs e)
        {
            ScrollSelectedIntoView();
            DataManager.OnDataItemEdited();
        }

        /// <summary>
        /// The host's command handlers act only while editing is enabled; the null-conditional
        /// invoke does nothing if the view model holds no callback.
        /// </summary>
        public void HandleCopyCommand()
        {
            if (vm.IsEditEnabled)
            {
                vm.CopyTableEntries?.Invoke();
            }
        }

        public void HandlePasteCommand()
        {
            if (vm.IsEditEnabled)
            {
                vm.PasteTableEntries?.Invoke();
            }
        }

        public void HandleDeleteCommand()
        {
            if (vm.IsEditEnabled)
            {
                vm.RemoveSelectedEntriesProvider?.Invoke();
            }
        }

        public void HandleSelectAllCommand()
        {
            if (vm.IsEditEnabled)
            {
                lbxRoutingEntries.SelectAll();
            }
        }

        public void AcceptVisualFocus()
        {
            // Taking visual focus starts with no rows selected.
            lbxRoutingEntries.UnselectAll();
        }

        private void OnRouteElementGotKeyboardFocus (object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        private void OnListViewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the selection when the deepest visual hit at the click point is not a
            // ListViewItem.
            if (!((VisualTreeHelper.HitTest(this, e.GetPosition(this)).VisualHit) is ListViewItem))
            {
                lbxRoutingEntries.UnselectAll();
            }
        }
    }
}
