using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.ModuleIdentification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static Seldelio.ZENDAVIK.ModuleIdentification.ModuleIdentificationData.J1939Data;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
    /// <summary>
    /// One monitored system module, known by its address and CAN bus, with one or more identities
    /// (the primary one and alternates). Each identity has its title, software settings, J1939
    /// NAME match and software and component id fields, kept at the same index in the
    /// per-identity lists.
    /// </summary>
    public class ModuleIdentity
    {
        #region Types

        /// <summary>
        /// A string belonging to one identity.
        /// </summary>
        public class AttributableString
        {
            public string Value;

            public AttributableString()
            {
                Value = string.Empty;
            }
        }

        /// <summary>
        /// How module software reaches the module.
        /// </summary>
        public enum SoftwareDownloadMechanism
        {
            Flashload,
            Linux,
            IQAN,
            Custom
        }

        public static readonly Dictionary<SoftwareDownloadMechanism, string> SoftwareDownloadMechanismLookup = new Dictionary<SoftwareDownloadMechanism, string>
        {
            { SoftwareDownloadMechanism.Flashload, "the flashload-over-CAN protocol" },
            { SoftwareDownloadMechanism.Linux, "the Linux module update" },
            { SoftwareDownloadMechanism.IQAN, "the IQAN module update" },
            { SoftwareDownloadMechanism.Custom, "a custom handler" }
        };

        /// <summary>
        /// When module software is sent to the module.
        /// </summary>
        public enum SoftwareDownloadPolicy
        {
            Manual,
            Automatic
        }

        /// <summary>
        /// The software one identity is programmed with, and how.
        /// </summary>
        public class ModuleSoftwareSettings
        {
            public Guid ModuleSoftwareUid;
            public SoftwareDownloadMechanism ModuleSoftwareDownloadMechanism;
            public SoftwareDownloadPolicy ModuleSoftwareDownloadPolicy;
            /// <summary>
            /// The programming plugin used when the mechanism is Custom.
            /// </summary>
            public Guid CustomDownloadMechanismProvider;
        }

        /// <summary>
        /// The J1939 NAME fields one identity is matched on. A null field is not matched.
        /// </summary>
        public class J1939NameIdentityMatch
        {
            public byte? ArbAddressCapable;
            public byte? IndustryGroup;
            public byte? VehicleSystemInstance;
            public byte? VehicleSystem;
            public byte? Function;
            public byte? FunctionInstance;
            public byte? EcuInstance;
            public ushort? ManufacturerCode;
            public uint? IdentityNumber;

            /// <summary>
            /// Takes the fields of a NAME (J1939Name.ToLong form) whose bit is set in fields: bit n
            /// is J1939Name.Fields n, so 511 takes all nine.
            /// </summary>
            public void FromBasic(ulong name, uint fields)
            {
                J1939Name n = new J1939Name(BitConverter.GetBytes(name).ToList(), false);
                ArbAddressCapable = Has(fields, J1939Name.Fields.ArbAddressCapable) ? n.ArbAddressCapable : (byte?)null;
                IndustryGroup = Has(fields, J1939Name.Fields.IndustryGroup) ? n.IndustryGroup : (byte?)null;
                VehicleSystemInstance = Has(fields, J1939Name.Fields.VehicleSystemInstance) ? n.VehicleSystemInstance : (byte?)null;
                VehicleSystem = Has(fields, J1939Name.Fields.VehicleSystem) ? n.VehicleSystem : (byte?)null;
                Function = Has(fields, J1939Name.Fields.Function) ? n.Function : (byte?)null;
                FunctionInstance = Has(fields, J1939Name.Fields.FunctionInstance) ? n.FunctionInstance : (byte?)null;
                EcuInstance = Has(fields, J1939Name.Fields.EcuInstance) ? n.EcuInstance : (byte?)null;
                ManufacturerCode = Has(fields, J1939Name.Fields.ManufacturerCode) ? n.ManufacturerCode : (ushort?)null;
                IdentityNumber = Has(fields, J1939Name.Fields.IdentityNumber) ? n.IdentityNumber : (uint?)null;
            }

            /// <summary>
            /// The NAME with the unset fields as 0, and in fields the bits of the set ones.
            /// </summary>
            public ulong ToBasic(out uint fields)
            {
                fields = 0;
                J1939Name n = new J1939Name();
                if (ArbAddressCapable != null) { n.ArbAddressCapable = ArbAddressCapable.Value; fields |= Bit(J1939Name.Fields.ArbAddressCapable); }
                if (IndustryGroup != null) { n.IndustryGroup = IndustryGroup.Value; fields |= Bit(J1939Name.Fields.IndustryGroup); }
                if (VehicleSystemInstance != null) { n.VehicleSystemInstance = VehicleSystemInstance.Value; fields |= Bit(J1939Name.Fields.VehicleSystemInstance); }
                if (VehicleSystem != null) { n.VehicleSystem = VehicleSystem.Value; fields |= Bit(J1939Name.Fields.VehicleSystem); }
                if (Function != null) { n.Function = Function.Value; fields |= Bit(J1939Name.Fields.Function); }
                if (FunctionInstance != null) { n.FunctionInstance = FunctionInstance.Value; fields |= Bit(J1939Name.Fields.FunctionInstance); }
                if (EcuInstance != null) { n.EcuInstance = EcuInstance.Value; fields |= Bit(J1939Name.Fields.EcuInstance); }
                if (ManufacturerCode != null) { n.ManufacturerCode = ManufacturerCode.Value; fields |= Bit(J1939Name.Fields.ManufacturerCode); }
                if (IdentityNumber != null) { n.IdentityNumber = IdentityNumber.Value; fields |= Bit(J1939Name.Fields.IdentityNumber); }
                return n.ToLong();
            }

            /// <summary>
            /// True when every set field equals the same field of name.
            /// </summary>
            public bool Matches(J1939Name name)
            {
                return (ArbAddressCapable == null || ArbAddressCapable == name.ArbAddressCapable) &&
                       (IndustryGroup == null || IndustryGroup == name.IndustryGroup) &&
                       (VehicleSystemInstance == null || VehicleSystemInstance == name.VehicleSystemInstance) &&
                       (VehicleSystem == null || VehicleSystem == name.VehicleSystem) &&
                       (Function == null || Function == name.Function) &&
                       (FunctionInstance == null || FunctionInstance == name.FunctionInstance) &&
                       (EcuInstance == null || EcuInstance == name.EcuInstance) &&
                       (ManufacturerCode == null || ManufacturerCode == name.ManufacturerCode) &&
                       (IdentityNumber == null || IdentityNumber == name.IdentityNumber);
            }

            private static uint Bit(J1939Name.Fields f)
            {
                return (uint)0x01 << (int)f;
            }

            private static bool Has(uint fields, J1939Name.Fields f)
            {
                return (fields & Bit(f)) != 0;
            }
        }

        /// <summary>
        /// How software identification is read: Seldelio's field layout, or raw strings.
        /// </summary>
        public enum SoftwareIdentificationFormat
        {
            Raw,
            Seldelio
        }

        /// <summary>
        /// One software or component identification field to match.
        /// </summary>
        public class ExtendedField
        {
            public enum CoreTypeOptions
            {
                Software,
                Component
            }

            public CoreTypeOptions CoreType;
            public SoftwareIdentificationFormat SoftwareIdFormat;
            public SoftwareIdFields SoftwareIdField;
            public ComponentIdFields ComponentIdField;
            public string Abbreviation;
            public int Instance;
            public int ParameterIndex;
            public string Value;

            /// <summary>
            /// The field as shown, e.g. "APP 0 Version: 1.2" or "Serial Number: 1234".
            /// </summary>
            [XmlIgnore]
            public string DisplayString
            {
                get
                {
                    if (CoreType == CoreTypeOptions.Component)
                    {
                        return ComponentIdFieldLookup[ComponentIdField] + ": " + Value;
                    }
                    if (SoftwareIdFormat == SoftwareIdentificationFormat.Raw)
                    {
                        return Value;
                    }
                    string parameter = SoftAbbreviationLookup.ContainsKey(Abbreviation ?? string.Empty) ?
                        new ModuleIdentificationData.J1939Data().FormatIndexLookup(SoftAbbreviationLookup[Abbreviation].Format, ParameterIndex) : "?";
                    return Abbreviation + " " + Instance + " " + parameter + ": " + Value;
                }
            }

            /// <summary>
            /// True when the received identification of a module holds this field.
            /// </summary>
            public bool IsIn(ModuleIdentificationData.J1939Data received)
            {
                if (CoreType == CoreTypeOptions.Component)
                {
                    return received.ComponentIdentificationQuickMatch.Any(q => q.ComponentIdField == ComponentIdField && q.Value == Value);
                }
                if (SoftwareIdFormat == SoftwareIdentificationFormat.Raw)
                {
                    return (received.SoftwareIdentificationRaw ?? string.Empty).Split('*').Contains(Value);
                }
                return received.SoftwareIdentificationQuickMatch.Any(q => q.SoftwareIdField == SoftwareIdField && q.Instance == Instance &&
                                                                          q.ParameterIndex == ParameterIndex && q.Value == Value);
            }
        }

        /// <summary>
        /// The software or component identification fields of one identity.
        /// </summary>
        public class ExtendedFields
        {
            public ExtendedField.CoreTypeOptions CoreType;
            public List<ExtendedField> Fields;

            /// <summary>
            /// The fields as listed in the editor and the report.
            /// </summary>
            [XmlIgnore]
            public List<ExtendedField> FieldsUI
            {
                get { return Fields; }
            }

            public ExtendedFields()
            {
                Fields = new List<ExtendedField>();
            }

            public void Add(ExtendedField f)
            {
                Fields.Add(f);
            }

            public void Remove(ExtendedField f)
            {
                Fields.Remove(f);
            }

            /// <summary>
            /// True when a software field with this abbreviation, instance and parameter is
            /// already listed.
            /// </summary>
            public bool Exists(string abbreviation, int instance, int parameterIndex)
            {
                return Fields.Any(x => x.Abbreviation == abbreviation && x.Instance == instance && x.ParameterIndex == parameterIndex);
            }
        }

        /// <summary>
        /// What the last module probe found for this module.
        /// </summary>
        public enum ConnectedState
        {
            NotConnected,
            ConnectedMatch,
            ConnectedNoMatch
        }

        #endregion

        #region Events

        public delegate void ModuleEventDelegate(ModuleIdentity m);
        public static event ModuleEventDelegate ModuleEdited;
        public static event ModuleEventDelegate ModuleDeleted;
        public static event ModuleEventDelegate ModuleDeletedComplete;

        public void RaiseModuleEdited()
        {
            EditedBy = Environment.UserName;
            EditedOn = DateTime.Now.Ticks;
            ModuleEdited?.Invoke(this);
        }

        public void RaiseModuleDeleted()
        {
            ModuleDeleted?.Invoke(this);
        }

        public void RaiseModuleDeletedComplete()
        {
            ModuleDeletedComplete?.Invoke(this);
        }

        #endregion

        #region Stored data

        public Guid Uid;
        public int Address;
        /// <summary>
        /// Zero-based CAN bus.
        /// </summary>
        public int BusId;
        public bool Optional;
        public int NumIdentities;

        public string AddedBy;
        public long AddedOn;
        public string EditedBy;
        public long EditedOn;

        public List<AttributableString> Title;
        public bool StoreModuleSoftware;
        public List<ModuleSoftwareSettings> ModuleSoftware;
        public bool MatchJ1939Name;
        public List<J1939NameIdentityMatch> J1939NameField;
        public bool MatchSoftwareId;
        public SoftwareIdentificationFormat SoftwareIdFormat;
        public List<ExtendedFields> SoftwareId;
        public bool MatchComponentId;
        public List<ExtendedFields> ComponentId;

        #endregion

        #region Selected identity

        private int selectedIdentity;

        /// <summary>
        /// Makes identity i the one the *Current members work on. An index outside the
        /// identities is ignored.
        /// </summary>
        public void SelectAlternateIdentity(int i)
        {
            if (i >= 0 && i < NumIdentities)
            {
                selectedIdentity = i;
            }
        }

        [XmlIgnore]
        public string TitleCurrent
        {
            get { return Title.Count > selectedIdentity ? Title[selectedIdentity].Value : string.Empty; }
            set { Title[selectedIdentity].Value = value; }
        }

        [XmlIgnore]
        public J1939NameIdentityMatch J1939NameFieldCurrent { get { return J1939NameField[selectedIdentity]; } }

        [XmlIgnore]
        public ExtendedFields SoftwareIdCurrent { get { return SoftwareId[selectedIdentity]; } }

        [XmlIgnore]
        public ExtendedFields ComponentIdCurrent { get { return ComponentId[selectedIdentity]; } }

        [XmlIgnore]
        public ModuleSoftwareSettings ModuleSoftwareCurrent { get { return ModuleSoftware[selectedIdentity]; } }

        /// <summary>
        /// "Primary" for identity 0, "Alternate n" for the others.
        /// </summary>
        [XmlIgnore]
        public string SelectedIdentityText
        {
            get { return selectedIdentity == 0 ? "Primary" : "Alternate " + selectedIdentity; }
        }

        /// <summary>
        /// The core id: address and one-based bus, e.g. "0x17 on CAN 2".
        /// </summary>
        [XmlIgnore]
        public string IdentityShortText
        {
            get { return "0x" + Address.ToString("X2") + " on CAN " + (BusId + 1); }
        }

        #endregion

        #region State

        [XmlIgnore]
        public bool IsInError { get; set; }

        [XmlIgnore]
        public ConnectedState Connected { get; private set; }

        public void UpdateConnectionState(ConnectedState state)
        {
            Connected = state;
        }

        /// <summary>
        /// True when the module keeps software to program it with.
        /// </summary>
        [XmlIgnore]
        public bool CanReprogram
        {
            get { return StoreModuleSoftware; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Source addresses 0 to 253 with their hex text. 254 and 255 are left out.
        /// </summary>
        public static Dictionary<int, string> AllowableJ1939SourceAddresses
        {
            get
            {
                Dictionary<int, string> result = new Dictionary<int, string>();
                for (int i = 0; i <= 253; i++)
                {
                    result.Add(i, "0x" + i.ToString("X2"));
                }
                return result;
            }
        }

        /// <summary>
        /// Adds an empty identity at the end of every per-identity list and selects it. The first
        /// call makes the primary identity.
        /// </summary>
        public void CreatePrimaryIdentity()
        {
            Title.Add(new AttributableString());
            ModuleSoftware.Add(new ModuleSoftwareSettings());
            J1939NameField.Add(new J1939NameIdentityMatch());
            SoftwareId.Add(new ExtendedFields() { CoreType = ExtendedField.CoreTypeOptions.Software });
            ComponentId.Add(new ExtendedFields() { CoreType = ExtendedField.CoreTypeOptions.Component });
            NumIdentities = Title.Count;
            selectedIdentity = NumIdentities - 1;
        }

        /// <summary>
        /// The number of identities programmed with software uid.
        /// </summary>
        public int SoftwareItemUsed(Guid uid)
        {
            return ModuleSoftware.Count(x => x.ModuleSoftwareUid == uid);
        }

        /// <summary>
        /// True when received is this module (same address and bus).
        /// </summary>
        public bool MatchBasic(ModuleIdentificationData received)
        {
            return received.J1939Fields.Address == Address &&
                   Support.Utils.TargetCANBusToBusNum(received.J1939Fields.BusId, out int busNum) && busNum - 1 == BusId;
        }

        /// <summary>
        /// True when received is this module and matches every enabled check of the identity the
        /// device reported (received.MatchIndex).
        /// </summary>
        public bool Match(ModuleIdentificationData received)
        {
            int i = received.MatchIndex;
            if (!MatchBasic(received) || i < 0 || i >= NumIdentities)
            {
                return false;
            }
            if (MatchJ1939Name && !J1939NameField[i].Matches(received.J1939Fields.Name))
            {
                return false;
            }
            if (MatchSoftwareId && !SoftwareId[i].Fields.All(f => f.IsIn(received.J1939Fields)))
            {
                return false;
            }
            if (MatchComponentId && !ComponentId[i].Fields.All(f => f.IsIn(received.J1939Fields)))
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Adds a software or component identification field to the selected identity.
        /// </summary>
        private void AddIdentificationFieldDo(ExtendedFields fields)
        {
            if (Data.DataManager.DataStore.ResultantUnlockLevel == Data.DataManager.UnlockLevel.Edit)
            {
                int count = fields.Fields.Count;
                new Windows.AddModuleIdentificationFieldWindow(fields, SoftwareIdFormat).ShowDialog();
                if (fields.Fields.Count != count)
                {
                    Data.DataManager.OnDataItemEdited();
                    RaiseModuleEdited();
                }
            }
        }

        private void DeleteModuleDo()
        {
            if (Data.DataManager.DataStore.ResultantUnlockLevel == Data.DataManager.UnlockLevel.Edit)
            {
                if (WPF.Controls.PMsgBox.Show("Are you sure you wish to remove this module?", "Remove Module", WPF.Controls.PMsgBox.Icon.Question, WPF.Controls.PMsgBox.Buttons.YesNo) == WPF.Controls.PMsgBox.DialogResult.Yes)
                {
                    Data.DataManager.OnDataItemEdited();
                    RaiseModuleDeleted();
                }
            }
        }

        private System.Windows.Input.ICommand addSoftwareIdField, addComponentIdField, deleteModule;

        [XmlIgnore]
        public System.Windows.Input.ICommand AddSoftwareIdField { get { return addSoftwareIdField ?? (addSoftwareIdField = new WPF.Controls.RelayCommand(param => AddIdentificationFieldDo(SoftwareIdCurrent), param => true)); } }

        [XmlIgnore]
        public System.Windows.Input.ICommand AddComponentIdField { get { return addComponentIdField ?? (addComponentIdField = new WPF.Controls.RelayCommand(param => AddIdentificationFieldDo(ComponentIdCurrent), param => true)); } }

        [XmlIgnore]
        public System.Windows.Input.ICommand DeleteModule { get { return deleteModule ?? (deleteModule = new WPF.Controls.RelayCommand(param => DeleteModuleDo(), param => true)); } }

        #endregion

        public ModuleIdentity()
        {
            Uid = Guid.NewGuid();
            AddedBy = Environment.UserName;
            AddedOn = DateTime.Now.Ticks;
            Title = new List<AttributableString>();
            ModuleSoftware = new List<ModuleSoftwareSettings>();
            J1939NameField = new List<J1939NameIdentityMatch>();
            SoftwareId = new List<ExtendedFields>();
            ComponentId = new List<ExtendedFields>();
        }
    }
}
