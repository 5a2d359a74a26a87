/*
 * Mirrors the storage manager's StorageControl elements into an ObservableCollection that the view
 * binds to. Collection refreshes and storage manager re-initialisation are queued through the
 * Dispatcher given to the constructor. Pie-chart mouse handlers forward piece names to the storage
 * manager.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using System;
using System.Windows.Threading;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.ViewModels
{
    public class StorageAdministratorViewModel : INotifyPropertyChanged
    {

        public bool IsEditEnabled
        {
            get
            {
                return DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit;
            }
        }


        /// <summary>
        /// The dispatcher passed to the constructor. BeginInvoke queues work asynchronously, so the
        /// queued updates run after the caller has returned.
        /// </summary>
        Dispatcher ui;
        ObservableCollection<StorageManagement.StorageElement> storageElements;
        public ObservableCollection<StorageManagement.StorageElement> StorageControl
        {
            get { return storageElements; }
        }

        void ReinitStorageManager()
        {
            // Runs on the dispatcher and hands that same dispatcher to StorageManager.New.
            ui.BeginInvoke(new Action(() => { DataManager.DataStore.StorageManager.New(ui); }));
        }

        public StorageAdministratorViewModel(Dispatcher d)
        {
            Types.StorageManagement.StorageManagerInitRequested += ReinitStorageManager;
            ui = d;
            // A snapshot copy of the elements. Later store changes appear only after UpdateView.
            storageElements = new ObservableCollection<StorageManagement.StorageElement>(DataManager.DataStore.StorageManager.StorageControl);
        }

        public void UpdateView()
        {
            // The collection is cleared and refilled in place rather than replaced, so the
            // reference the view holds stays valid and receives collection-change events.
            ui.BeginInvoke(new Action(() =>
            {
                storageElements.Clear();

                foreach (var m in DataManager.DataStore.StorageManager.StorageControl)
                {
                    storageElements.Add(m);
                }
                OnPropertyChanged("IsEditEnabled");
            }));
        }

        #region Handlers From View
        public void OnPiePieceMouseOver(string pieceName)
        {
            // The piece name is passed through unchanged. The storage manager decides what
            // entering a piece does.
            DataManager.DataStore.StorageManager.MouseEnter(pieceName);
        }

        public void OnPiePieceMouseLeave(string pieceName)
        {
            DataManager.DataStore.StorageManager.MouseLeave(pieceName);
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void OnPropertyChanged([CallerMemberName]string caller = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller)); }
        #endregion
    }
}
