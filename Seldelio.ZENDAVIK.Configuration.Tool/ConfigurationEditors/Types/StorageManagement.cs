using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Support.Delegates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// Shares the device's user storage out between its users (fault logs, CAN logs, module
    /// software, custom applications, programming plugins) as percentages of the selected
    /// variant's storage size, and works out the byte and record limits from them.
    /// </summary>
    public class StorageManagement
    {
        #region Storage users

        /// <summary>
        /// The users of the storage: the Uid names the limit in the device configuration.
        /// </summary>
        public static readonly Guid FaultLogUid = new Guid("5d0f4b62-8a1e-4c39-9f3b-1f6e2a7c4d01");
        public static readonly Guid CANLogUid = new Guid("9b2c7e14-3f5a-4e8d-a6c1-2d8f0b9e5a02");
        public static readonly Guid ModuleSoftwareUid = new Guid("c4e81a37-6b2d-4f90-8e5a-7a3b1c6d9e03");
        public static readonly Guid CustomApplicationUid = new Guid("2f6a9d58-1c7e-4b3a-b8d2-5e9c4a1f7b04");
        public static readonly Guid ProgrammingPluginUid = new Guid("e7b3c915-4d8a-4a6f-9c2e-8b1d5f3a6c05");

        /// <summary>
        /// Names and default shares, in display order.
        /// </summary>
        private static readonly List<Tuple<Guid, string, double>> StorageUsers = new List<Tuple<Guid, string, double>>
        {
            new Tuple<Guid, string, double>(FaultLogUid, "Fault Logs", 10),
            new Tuple<Guid, string, double>(CANLogUid, "CAN Logs", 40),
            new Tuple<Guid, string, double>(ModuleSoftwareUid, "Module Software", 30),
            new Tuple<Guid, string, double>(CustomApplicationUid, "Custom Applications", 10),
            new Tuple<Guid, string, double>(ProgrammingPluginUid, "Programming Plugins", 10)
        };

        #endregion

        #region Stored configuration

        /// <summary>
        /// The stored part: one percentage per storage user.
        /// </summary>
        public class ConfigData
        {
            public class DataItem
            {
                public Guid Id;
                /// <summary>
                /// Percentage of the storage size, 0 to 100.
                /// </summary>
                public double Data;
            }

            public List<DataItem> OccupancyData;

            public ConfigData()
            {
                OccupancyData = new List<DataItem>();
            }
        }

        public ConfigData StorageConfiguration;

        #endregion

        #region Events

        /// <summary>
        /// Raised when a share changes or the configuration is rebuilt.
        /// </summary>
        public static event GenericProxyFunctionDelegate StorageConfigChanged;

        /// <summary>
        /// Raised by RequestReinit so the view rebuilds the storage manager on its own thread.
        /// </summary>
        public static event GenericProxyFunctionDelegate StorageManagerInitRequested;

        #endregion

        #region Storage elements

        /// <summary>
        /// One storage user as shown and edited in the view.
        /// </summary>
        public class StorageElement : INotifyPropertyChanged
        {
            private readonly StorageManagement owner;
            private bool isHighlighted;

            public Guid Id { get; private set; }
            public string Name { get; private set; }

            /// <summary>
            /// The share, 0 to 100. A new value is cut down so all shares together stay within
            /// 100.
            /// </summary>
            public double Percentage
            {
                get { return owner.GetPercentage(Id); }
                set
                {
                    double others = owner.StorageConfiguration.OccupancyData.Where(x => x.Id != Id).Sum(x => x.Data);
                    owner.SetPercentage(Id, Math.Max(0, Math.Min(value, 100 - others)));
                    OnPropertyChanged("Percentage");
                    OnPropertyChanged("PercentageOccupancyString");
                    StorageConfigChanged?.Invoke();
                }
            }

            /// <summary>
            /// The share with the bytes it gives on the selected variant, e.g. "10 % (354.91 MiB)".
            /// </summary>
            public string PercentageOccupancyString
            {
                get { return Math.Round(Percentage, 1) + " % (" + CustomApplicationManager.CustomApplication.FileSizeToString(owner.AllocatedBytes(Id)) + ")"; }
            }

            /// <summary>
            /// True while the pointer is over this user's piece of the chart.
            /// </summary>
            public bool IsHighlighted
            {
                get { return isHighlighted; }
                set { isHighlighted = value; OnPropertyChanged("IsHighlighted"); }
            }

            public StorageElement(StorageManagement owner, Guid id, string name)
            {
                this.owner = owner;
                Id = id;
                Name = name;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string caller)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
            }
        }

        private List<StorageElement> storageControl;

        /// <summary>
        /// The storage users in display order.
        /// </summary>
        [XmlIgnore]
        public List<StorageElement> StorageControl
        {
            get { return storageControl; }
        }

        #endregion

        #region Limits

        /// <summary>
        /// The bytes given to storage user id on the selected variant.
        /// </summary>
        public double AllocatedBytes(Guid id)
        {
            return DataManager.VariantManager.SelectedVariant.StorageConfig.StorageSize * (GetPercentage(id) / 100.0);
        }

        /// <summary>
        /// Whole records that fit in the whole pages of an allocation.
        /// </summary>
        private static uint RecordCount(double bytes, uint pageSize, uint bytesPerRecord)
        {
            if (pageSize == 0 || bytesPerRecord == 0)
            {
                return 0;
            }
            ulong pages = (ulong)bytes / pageSize;
            return (uint)Math.Min(uint.MaxValue, pages * (pageSize / bytesPerRecord));
        }

        [XmlIgnore]
        public uint MaxFaultLogRecordCount
        {
            get
            {
                var s = DataManager.VariantManager.SelectedVariant.StorageConfig;
                return RecordCount(AllocatedBytes(FaultLogUid), s.FaultLogPageSize, s.BytesPerFaultLog);
            }
        }

        [XmlIgnore]
        public uint MaxCANLogRecordCount
        {
            get
            {
                var s = DataManager.VariantManager.SelectedVariant.StorageConfig;
                return RecordCount(AllocatedBytes(CANLogUid), s.CANLogPageSize, s.BytesPerCANLog);
            }
        }

        [XmlIgnore]
        public double MaxModuleSoftwareSize { get { return AllocatedBytes(ModuleSoftwareUid); } }

        [XmlIgnore]
        public double MaxCustomAppSize { get { return AllocatedBytes(CustomApplicationUid); } }

        [XmlIgnore]
        public double MaxCustomProgrammingPluginSize { get { return AllocatedBytes(ProgrammingPluginUid); } }

        #endregion

        #region Methods

        private double GetPercentage(Guid id)
        {
            var item = StorageConfiguration.OccupancyData.FirstOrDefault(x => x.Id == id);
            return item != null ? item.Data : 0;
        }

        private void SetPercentage(Guid id, double value)
        {
            var item = StorageConfiguration.OccupancyData.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                item = new ConfigData.DataItem() { Id = id };
                StorageConfiguration.OccupancyData.Add(item);
            }
            item.Data = value;
        }

        /// <summary>
        /// Default shares for every storage user.
        /// </summary>
        private static ConfigData DefaultConfig()
        {
            ConfigData d = new ConfigData();
            foreach (var user in StorageUsers)
            {
                d.OccupancyData.Add(new ConfigData.DataItem() { Id = user.Item1, Data = user.Item3 });
            }
            return d;
        }

        /// <summary>
        /// Puts back the default shares. The view, when there is one, rebuilds on its thread
        /// through StorageManagerInitRequested; otherwise this rebuilds at once.
        /// </summary>
        public void RequestReinit()
        {
            StorageConfiguration = DefaultConfig();
            if (StorageManagerInitRequested != null)
            {
                StorageManagerInitRequested();
            }
            else
            {
                New(null);
            }
        }

        /// <summary>
        /// Rebuilds the storage elements and tells listeners the shares may have changed.
        /// </summary>
        public void New(Dispatcher ui)
        {
            storageControl = StorageUsers.Select(x => new StorageElement(this, x.Item1, x.Item2)).ToList();
            StorageConfigChanged?.Invoke();
        }

        public void MouseEnter(string pieceName)
        {
            foreach (var e in storageControl)
            {
                e.IsHighlighted = e.Name == pieceName;
            }
        }

        public void MouseLeave(string pieceName)
        {
            foreach (var e in storageControl.Where(x => x.Name == pieceName))
            {
                e.IsHighlighted = false;
            }
        }

        #endregion

        public StorageManagement()
        {
            StorageConfiguration = DefaultConfig();
            storageControl = StorageUsers.Select(x => new StorageElement(this, x.Item1, x.Item2)).ToList();
        }
    }
}
