/*
 * Hosts a list box of LIN translation table entries. The view model owns the data and is given
 * delegates for selecting, copying, pasting, scrolling and removing, so its own commands act on
 * this list box. Edit commands from the host reach the same helpers only when IsEditEnabled is
 * true. Each selection change copies the list box state into the entries' IsVisuallySelected flags
 * and into the view model's selected entry.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors
{
    /// <summary>
    /// Interaction logic for LINTranslationTableEditor.xaml
    /// </summary>
    public partial class LINTranslationTableEditor : UserControl, IConfigurationEditor
    {
        private LINTranslationTableEditorViewModel vm;

        public LINTranslationTableEditor()
        {
            // The view model calls back into the view for the list's selection, scrolling and
            // clipboard actions.
            vm = new LINTranslationTableEditorViewModel(SelectItem, CopyEntries, PasteEntries, ScrollSelectedIntoView, RemoveSelectedEntries);
            DataContext = vm;
            InitializeComponent();
        }

        /// <summary>
        /// Builds a new list from the current selection on each read, keeping only
        /// LINTranslationTableEntry items, so callers get a snapshot rather than the live
        /// SelectedItems.
        /// </summary>
        private List<LINTranslationTableEntry> SelectedEntries
        {
            get { return lbxTranslationEntries.SelectedItems.OfType<LINTranslationTableEntry>().ToList(); }
        }

        /// <summary>
        /// Lets the view model select and reveal an item it chose.
        /// </summary>
        private void SelectItem(object item)
        {
            lbxTranslationEntries.SelectedItem = item;
            lbxTranslationEntries.ScrollIntoView(item);
        }

        private void ScrollSelectedIntoView()
        {
            if (lbxTranslationEntries.SelectedItem != null)
            {
                lbxTranslationEntries.ScrollIntoView(lbxTranslationEntries.SelectedItem);
            }
        }

        private void CopyEntries()
        {
            vm.CopySelectedEntriesToClipboard(SelectedEntries);
        }

        /// <summary>
        /// PasteTranslationEntries returns an entry to reveal, or null; only a non-null entry is
        /// scrolled to.
        /// </summary>
        private void PasteEntries()
        {
            object entry = vm.PasteTranslationEntries();
            if (entry != null)
            {
                lbxTranslationEntries.ScrollIntoView(entry);
            }
        }

        private void RemoveSelectedEntries()
        {
            // Read once so the count check and the removal use the same snapshot; an empty
            // selection never reaches the view model.
            var entries = SelectedEntries;
            if (entries.Count > 0)
            {
                vm.RemoveTranslationEntries(entries);
            }
        }

        /// <summary>
        /// AddTranslationEntry returns the new entry, which is scrolled into view; when editing is
        /// disabled the button does nothing.
        /// </summary>
        private void clkAddEntry(object sender, RoutedEventArgs e)
        {
            if (vm.IsEditEnabled)
            {
                lbxTranslationEntries.ScrollIntoView(vm.AddTranslationEntry());
            }
        }

        /// <summary>
        /// All flags are cleared first so deselected entries lose theirs, then the selected entries
        /// are flagged. The primary selection, or null, is passed on, and the rebuild runs last so
        /// it sees the final state.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vm.ClearAllVisualSelections();
            foreach (var entry in SelectedEntries)
            {
                entry.IsVisuallySelected = true;
            }
            vm.SelectedTranslationEntry = lbxTranslationEntries.SelectedItem as LINTranslationTableEntry;
            vm.ForceVisualSelectionRebuild();
        }

        /// <summary>
        /// Every edit in the page marks the configuration as changed.
        /// </summary>
        private void OnBindingSourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            DataManager.OnDataItemEdited();
        }

        public void UpdateView()
        {
            vm.UpdateView();
        }

        public void TargetConnectionStateChanged(bool connected)
        {
        }

        public bool CheckConfiguration()
        {
            return vm.IsConfigurationValid();
        }

        /// <summary>
        /// These host command handlers check IsEditEnabled; the delegates given to the view model
        /// call the same helpers without this check.
        /// </summary>
        public void HandleCopyCommand()
        {
            if (vm.IsEditEnabled)
            {
                CopyEntries();
            }
        }

        public void HandlePasteCommand()
        {
            if (vm.IsEditEnabled)
            {
                PasteEntries();
            }
        }

        public void HandleDeleteCommand()
        {
            if (vm.IsEditEnabled)
            {
                RemoveSelectedEntries();
            }
        }

        public void HandleSelectAllCommand()
        {
            if (vm.IsEditEnabled)
            {
                lbxTranslationEntries.SelectAll();
            }
        }

        /// <summary>
        /// Clearing the selection raises OnSelectionChanged when anything was selected, which also
        /// clears the visual flags and the view model's selected entry.
        /// </summary>
        public void AcceptVisualFocus()
        {
            lbxTranslationEntries.UnselectAll();
        }
    }
}
