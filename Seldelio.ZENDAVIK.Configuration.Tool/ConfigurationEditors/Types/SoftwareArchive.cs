/*
 * Holds the configuration's software images in a list that is searched by Uid. Each SoftwareItem
 * keeps its bytes in a MemoryStream that is serialized through the DataBinary byte array, together
 * with an MD5 checksum taken when a file is loaded. Its edit and delete commands act only at the
 * Edit unlock level: they open a dialog or confirmation, mark the data as edited and raise static
 * events for listeners to handle. CheckAll flags items that hold no bytes, and BuildRemotePath
 * gives an item's path on the device.
 */
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// The software images kept in the configuration for programming system modules. Modules
    /// refer to an image by its Uid.
    /// </summary>
    public class SoftwareArchive
    {
        /// <summary>
        /// Kept in insertion order. AddSoftware does not check for a duplicate Uid, and lookups
        /// take the first match.
        /// </summary>
        public List<SoftwareItem> Software;

        /// <summary>
        /// One software image with its description and MD5 checksum.
        /// </summary>
        public class SoftwareItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Gets a new Guid per instance; UpdateFrom overwrites it, so a copy made that way
            /// shares its source's Uid.
            /// </summary>
            public Guid Uid;

            /// <summary>
            /// The MD5 checksum of the data contained in the data field
            /// </summary>
            public byte[] DataIntegrityCheck;

            /// <summary>
            /// The software image itself.
            /// </summary>
            [XmlIgnore]
            public MemoryStream Data;
            /// <summary>
            /// Data as stored in the project file.
            /// </summary>
            [XmlElement("Data")]
            public byte[] DataBinary
            {
                // ToArray returns the whole stream content whatever its position. Setting null
                // gives an empty stream rather than a null Data.
                get { return Data != null ? Data.ToArray() : null; }
                set { Data = value != null ? new MemoryStream(value) : new MemoryStream(); }
            }


            public enum ContentType
            {
                Unknown,
                Binary
            }

            public string Name { get; set; }
            public string OriginalFileName { get; set; }
            public ContentType ContentFileType { get; set; }
            public string AddedBy { get; set; }
            public long AddedOn { get; set; }
            public string EditedBy { get; set; }
            public long EditedOn { get; set; }
            public string ExtraInfo { get; set; }
            public string Description { get; set; }

            #region Events
            public delegate void ItemDeletingDelegate(SoftwareItem s);
            public static event ItemDeletingDelegate ItemDeleting;
            public delegate void ItemEditedDelegate(SoftwareItem s);
            public static event ItemEditedDelegate ItemEdited;
            #endregion

            public SoftwareItem()
            {
                Uid = Guid.NewGuid();
                Data = new MemoryStream();
                AddedOn = DateTime.Now.Ticks;
                AddedBy = Environment.UserName;
                // Sized for MD5's 16 bytes; LoadFile replaces it with the file's hash.
                DataIntegrityCheck = new byte[16];
            }

            /// <summary>
            /// False for a null stream and for a zero-length one.
            /// </summary>
            [XmlIgnore]
            public bool HasSoftware { get { return Data != null && Data.Length > 0; } }

            [XmlIgnore]
            public string ContentSize { get { return FileSizeToString(Data.Length); } }

            [XmlIgnore]
            public bool IsInError { get; set; }

            public static string FileSizeToString(double bytes)
            {
                return CustomApplicationManager.CustomApplication.FileSizeToString(bytes);
            }

            /// <summary>
            /// Reads the image from path and takes its checksum.
            /// </summary>
            public void LoadFile(string path)
            {
                // If the read throws, Data and the checksum keep their previous values.
                Data = new MemoryStream(File.ReadAllBytes(path));
                DataIntegrityCheck = MD5Provider.HashStream(Data);
                // Rewound after hashing, so later readers start at the first byte whatever
                // position the hash left.
                Data.Seek(0, SeekOrigin.Begin);
                ContentFileType = ContentType.Binary;
            }

            /// <summary>
            /// Copies every descriptive field, Uid included. The checksum goes into a fresh 16-byte
            /// array, so the two items do not share it, and the source must hold at least 16 bytes.
            /// Data is replaced only when copyData is set and the source has a stream; otherwise
            /// the current stream stays. Both streams end at position 0. The empty property name
            /// tells bindings that all properties changed.
            /// </summary>
            public void UpdateFrom(SoftwareItem s, bool copyData = true)
            {
                Uid = s.Uid;
                Name = s.Name;
                OriginalFileName = s.OriginalFileName;
                ContentFileType = s.ContentFileType;
                AddedBy = s.AddedBy;
                AddedOn = s.AddedOn;
                EditedBy = s.EditedBy;
                EditedOn = s.EditedOn;
                ExtraInfo = s.ExtraInfo;
                Description = s.Description;
                DataIntegrityCheck = new byte[16];
                Array.Copy(s.DataIntegrityCheck, DataIntegrityCheck, 16);
                if (copyData && s.Data != null)
                {
                    Data = new MemoryStream();
                    s.Data.Seek(0, SeekOrigin.Begin);
                    s.Data.CopyTo(Data);
                    s.Data.Seek(0, SeekOrigin.Begin);
                    Data.Seek(0, SeekOrigin.Begin);
                }
                OnPropertyChanged(string.Empty);
            }

            /// <summary>
            /// An item without software is in error.
            /// </summary>
            public bool Check()
            {
                // Stored so views can show the error; an item made by AddSoftware(name) stays in
                // error until bytes are loaded.
                IsInError = !HasSoftware;
                return !IsInError;
            }

            /// <summary>
            /// Does nothing outside the Edit level. ItemEdited is raised whenever the dialog
            /// closes, but the configuration is only marked edited when the window reports
            /// IsEdited.
            /// </summary>
            private void EditItemDo()
            {
                if (DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit)
                {
                    Windows.EditModuleSoftwareWindow editWindow = new Windows.EditModuleSoftwareWindow(this);
                    editWindow.ShowDialog();
                    if (editWindow.IsEdited)
                    {
                        DataManager.OnDataItemEdited();
                    }
                    ItemEdited?.Invoke(this);
                }
            }

            /// <summary>
            /// The item does not remove itself; ItemDeleting lets a listener that holds the archive
            /// do the removal, and only a Yes answer gets that far.
            /// </summary>
            private void DeleteItemDo()
            {
                if (DataManager.DataStore.ResultantUnlockLevel == DataManager.UnlockLevel.Edit)
                {
                    if (PMsgBox.Show("Are you sure you wish to delete this item?", "Delete Item", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes)
                    {
                        DataManager.OnDataItemEdited();
                        ItemDeleting?.Invoke(this);
                    }
                }
            }

            /// <summary>
            /// Each command is created on first use and then reused. Both can always execute; the
            /// unlock check is inside the handlers.
            /// </summary>
            private ICommand editItem, deleteItem;
            public ICommand EditItem { get { if (editItem == null) { editItem = new RelayCommand(param => this.EditItemDo(), param => true); } return editItem; } }
            public ICommand DeleteItem { get { if (deleteItem == null) { deleteItem = new RelayCommand(param => this.DeleteItemDo(), param => true); } return deleteItem; } }

            #region INotifyPropertyChanged
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
            }
            #endregion
        }

        public SoftwareArchive()
        {
            Software = new List<SoftwareItem>();
        }

        /// <summary>
        /// The path of item s on the device, under the configuration's module software folder.
        /// </summary>
        public static string BuildRemotePath(string configRoot, SoftwareItem s, bool pathContainsFile = true)
        {
            // The last segment is the item's Uid, under the module software directory. When
            // pathContainsFile is true, configRoot names a file and only its folder is kept.
            // Otherwise configRoot is itself the folder, so its last segment is added back after
            // the folder is taken.
            return Utils.Linux.PathCombine(
                    Utils.Linux.GetDirectoryName(configRoot),
                    pathContainsFile ? string.Empty : Utils.Linux.GetFileName(configRoot),
                    DataManager.DataStorage.RemoteModuleSoftwareDirectory,
                    s.Uid.ToString());
        }

        public void AddSoftware(SoftwareItem s)
        {
            Software.Add(s);
        }

        /// <summary>
        /// Adds an empty item named name; it stays in error until software is loaded into it.
        /// </summary>
        public Guid AddSoftware(string name)
        {
            // Marked in error without waiting for Check; the returned Uid is what a module refers
            // to.
            SoftwareItem s = new SoftwareItem() { Name = name, IsInError = true };
            Software.Add(s);
            return s.Uid;
        }

        public void RemoveSoftware(Guid uid)
        {
            // An unknown Uid is ignored, and only the first item with that Uid is removed.
            var s = Software.FirstOrDefault(x => x.Uid == uid);
            if (s != null)
            {
                Software.Remove(s);
            }
        }

        /// <summary>
        /// The item with this Uid, or null.
        /// </summary>
        public SoftwareItem GetSoftware(Guid uid)
        {
            return Software.FirstOrDefault(x => x.Uid == uid);
        }

        /// <summary>
        /// True when an item with this Uid holds software.
        /// </summary>
        public bool Contains(Guid uid)
        {
            // An item that is present but holds no bytes counts as absent.
            var s = GetSoftware(uid);
            return s != null && s.HasSoftware;
        }

        /// <summary>
        /// Checks every item; false when any is in error.
        /// </summary>
        public bool CheckAll()
        {
            // Uses &= rather than && so every item is checked and has its IsInError set, even
            // after one fails.
            bool result = true;
            foreach (var s in Software)
            {
                result &= s.Check();
            }
            return result;
        }
    }
}
