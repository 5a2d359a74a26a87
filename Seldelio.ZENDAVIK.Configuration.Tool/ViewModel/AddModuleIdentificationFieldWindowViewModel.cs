using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using static Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types.ModuleIdentity;
using static Seldelio.ZENDAVIK.ModuleIdentification.ModuleIdentificationData.J1939Data;
using System.Runtime.CompilerServices;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Dialog state for adding one identification field to the module's extended fields. Every
    /// input setter reruns CheckEntry, so the error state always reflects the current inputs.
    /// </summary>
    public class AddModuleIdentificationFieldWindowViewModel : INotifyPropertyChanged
    {
        private ExtendedFields data;

        #region Error Handling

        private ErrorType errorType;

        #region ErrorStates

        /// <summary>
        /// Add is gated only through this binding. The Add command itself always reports that it
        /// can execute.
        /// </summary>
        public bool AddButtonEnabled { get { return !ShowErrorNotification; } }

        public bool ShowErrorNotification { get { return errorType != ErrorType.None; } }

        public string ErrorText
        {
            get
            {
                switch (errorType)
                {
                    case ErrorType.AlreadyExists:
                        return "This field already exists";
                    case ErrorType.InputInvalid:
                        return "The input is invalid";
                    case ErrorType.EmptyValue:
                        return "The value field cannot be empty";
                    case ErrorType.Unknown:
                        return "An unknown error occurred";
                    case ErrorType.None:
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// All three error properties read errorType, so each must be re-raised here. Any new
        /// property derived from errorType needs its own notification added.
        /// </summary>
        private void UpdateErrorState(ErrorType e)
        {
            errorType = e;

            OnPropertyChanged("ShowErrorNotification");
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("AddButtonEnabled");
        }
        #endregion

        #endregion

        #region Visibility Properties

        /// <summary>
        /// Visible only for software fields in the Seldelio format. Raw software fields and
        /// component fields hide these inputs.
        /// </summary>
        public Visibility SoftwareIdFieldsVisibility
        {
            get
            {
                if (data.CoreType != ExtendedField.CoreTypeOptions.Software || softFormat != SoftwareIdentificationFormat.Seldelio)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility ComponentIdFieldsVisibility
        {
            get
            {
                if (data.CoreType != ExtendedField.CoreTypeOptions.Component)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        #endregion

        #region Derived Properties

        /// <summary>
        /// Rebuilt on every read. Keys run from 0 to maxInstances-1; for example, 10 gives keys
        /// 0..9 labelled "0".."9". A count of 0 gives an empty lookup.
        /// </summary>
        public Dictionary<int, string> InstanceLookup //Gets the instance lookup according to the maxInstances value, which changes depending on the element being edited
        {
            get
            {
                Dictionary<int, string> instances = new Dictionary<int, string>();
                for (int i = 0; i < maxInstances; i++)
                {
                    instances.Add(i, i.ToString());
                }
                return instances;
            }
        }
        
        /// <summary>
        /// Dictionary.Add throws if two SoftAbbreviationLookup entries share the same Field.
        /// </summary>
        public Dictionary<SoftwareIdFields, string> ElementLookupSoftware //If it's a software ID field, generates a lookup of these elements according to their field and display name
        {
            get
            {
                var collection = new Dictionary<SoftwareIdFields, string>();
                foreach (var element in SoftAbbreviationLookup)
                {
                    collection.Add(element.Value.Field, element.Value.DisplayName);
                }
                return collection;
            }
        }

        public Dictionary<ComponentIdFields, string> ElementLookupComponent //Likewise, generates a display lookup for component ID strings
        {
            get
            {
                var collection = new Dictionary<ComponentIdFields, string>();
                foreach (var element in ComponentIdFieldLookup)
                {
                    collection.Add(element.Key, element.Value);
                }
                return collection;
            }
        }

        /// <summary>
        /// Keys count up from 0 in the format's parameter order, so a key is the ParameterIndex
        /// that is stored. If no abbreviation matches elementSoftware, the result is empty.
        /// </summary>
        public Dictionary<int, string> ParameterLookup
        {
            get
            {
                //Get the list of parameters and return that into a lookup
                var collection = new Dictionary<int, string>();
                int i = 0;
                //Find the soft abbreviation that matches the currently selected element
                var matchedElement = SoftAbbreviationLookup.Values.FirstOrDefault(x => x.Field == elementSoftware);
                if (matchedElement != null)
                {
                    foreach (var parameter in Element.FormatTypeLookup[matchedElement.Format])
                    {
                        collection.Add(i++, parameter);
                    }
                }
                
                return collection;
            }
        }
        #endregion

        private int maxInstances; //Used for what element is selected (MD/DS elements only have one instance)
        private string value; //The string value to go in
        public string Value
        {
            get { return value; }
            // Revalidating on each set keeps the empty-value error in step with typing.
            set { this.value = value; CheckEntry(); }
        }

        private SoftwareIdentificationFormat softFormat;

        private SoftwareIdFields elementSoftware;
        public SoftwareIdFields ElementSoftware
        {
            get { return elementSoftware; }
            set { elementSoftware = value;
                // Mode and Format allow a single instance; every other element allows ten.
                if (value == SoftwareIdFields.Mode || value == SoftwareIdFields.Format)
                {
                    maxInstances = 1;
                    instance = 0;
                    OnPropertyChanged("Instance");
                }
                else
                {
                    maxInstances = 10;
                }
                // maxInstances is already updated at this point, so the rebuilt instance list uses
                // the new count.
                OnPropertyChanged("InstanceLookup");
                OnPropertyChanged("ParameterLookup");
                CheckEntry();
            }
        }
        private ComponentIdFields elementComponent;
        public ComponentIdFields ElementComponent
        {
            get { return elementComponent; }
            set { elementComponent = value;
                CheckEntry();
            }
        }

        private int parameterIndex; //Associated with SoftAbbreviationLookup[?].parameterStrings[index]
        public int ParameterIndex
        {
            get { return parameterIndex; }
            set { parameterIndex = value;
                CheckEntry();
            }
        }

        private int instance; //Select what instance of that data element you'd like to add
        public int Instance
        {
            get { return instance; }
            set { instance = value;
                CheckEntry();
            }
        }

        /// <summary>
        /// softFormat must be assigned before ElementSoftware. The setter runs CheckEntry, which
        /// reads softFormat.
        /// </summary>
        public AddModuleIdentificationFieldWindowViewModel(ExtendedFields e, SoftwareIdentificationFormat softFormat)
        {
            data = e; //This is a database that enables you to push the object into the listing afterwards once added
            this.softFormat = softFormat;
            maxInstances = 0;
            // This goes through the property so the setter runs. It sets maxInstances to 10 and
            // performs the first validation. Because no value has been entered yet, a new Seldelio
            // software field opens with either the already-exists error or the empty-value error.
            ElementSoftware = SoftwareIdFields.Application; //Pick the first one by default
        }


        #region Functions

        /// <summary>
        /// Check if the underlying entry object is valid, in that the Add() method <b>probably</b> won't cause any problems if this returns true.
        /// </summary>
        bool CheckEntry() //return true if able to be converted into a valid enumeration value
        {
            //Throws an error that the abbreviation already exists as an identification field if it's already in the element for said module 
            switch (data.CoreType)
            {
                case ExtendedField.CoreTypeOptions.Software:
                    switch(softFormat)
                    {
                        case SoftwareIdentificationFormat.Seldelio:
                            // A field that cannot be mapped to an abbreviation is reported as
                            // invalid input.
                            if (SoftwareIdFieldToAbbr(elementSoftware, out string abbr))
                            {
                                // Duplicates are matched on abbreviation, instance and parameter
                                // together. This check runs before the empty-value check, so a
                                // duplicate is reported even when the value is empty.
                                if (data.Exists(abbr, instance, parameterIndex))
                                {
                                    UpdateErrorState(ErrorType.AlreadyExists);
                                    return false;
                                }
                                else
                                {
                                    //Don't allow the user to add something without a value
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        UpdateErrorState(ErrorType.None);
                                        return true;
                                    }
                                    else
                                    {
                                        UpdateErrorState(ErrorType.EmptyValue);
                                        return false;
                                    }
                                }
                            }
                            else
                            {
                                UpdateErrorState(ErrorType.InputInvalid);
                                return false;
                            }
                        case SoftwareIdentificationFormat.Raw:
                            return true;
                        default:
                            return false;
                    }
                case ExtendedField.CoreTypeOptions.Component:
                    if (!string.IsNullOrEmpty(value))
                    {
                        UpdateErrorState(ErrorType.None);
                        return true;
                    }
                    else
                    {
                        UpdateErrorState(ErrorType.EmptyValue);
                        return false;
                    }
            }
            // Reached only when CoreType is neither Software nor Component.
            UpdateErrorState(ErrorType.Unknown);
            return false;
        }

        /// <summary>
        /// Closes the window only when the command parameter is a Window; otherwise this does
        /// nothing.
        /// </summary>
        private void CancelDo(object param)
        {
            if (param is Window)
                (param as Window).Close();
        }

        /// <summary>
        /// Builds the field from the current inputs and pushes it into data. Validity is not
        /// checked again here.
        /// </summary>
        private void AddDo(object param)
        {
            switch (data.CoreType)
            {
                case ExtendedField.CoreTypeOptions.Software:
                    switch (softFormat)
                    {
                        case SoftwareIdentificationFormat.Seldelio:
                            SoftwareIdFieldToAbbr(elementSoftware, out string abbr);
                            data.Add(new ExtendedField() { Abbreviation = abbr, Instance = instance, ParameterIndex = parameterIndex, Value = value, CoreType = ExtendedField.CoreTypeOptions.Software, SoftwareIdFormat = softFormat });
                            break;
                        case SoftwareIdentificationFormat.Raw:
                            // Raw fields store only the value, with no abbreviation, instance or
                            // parameter.
                            data.Add(new ExtendedField() { Value = value, CoreType = ExtendedField.CoreTypeOptions.Software, SoftwareIdFormat = softFormat });
                            break;
                    }
                    break;
                case ExtendedField.CoreTypeOptions.Component:
                    // Component fields carry the selected component field and the value, with no
                    // software format.
                    data.Add(new ExtendedField() { ComponentIdField = elementComponent, Value = value, CoreType = ExtendedField.CoreTypeOptions.Component });
                    break;
            }
            if (param is Window)
                (param as Window).Close();
        }

        #endregion

        #region Commands

        private ICommand add;
        public ICommand Add
        {
            get
            {
                // The command is created once and the same instance is returned on every later
                // read.
                if (add == null)
                {
                    add = new RelayCommand(x => AddDo(x), x => true);
                }
                return add;
            }
        }

        private ICommand cancel;
        public ICommand Cancel
        {
            get
            {
                if (cancel == null)
                {
                    cancel = new RelayCommand(x => CancelDo(x), x => true);
                }
                return cancel;
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a notification only when the value actually changes, and returns whether it did.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void OnPropertyChanged([CallerMemberName]string caller = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(caller));
            }
        }

        /// <summary>
        /// None must remain the no-error state, because ShowErrorNotification and AddButtonEnabled
        /// compare against it.
        /// </summary>
        private enum ErrorType
        {
            None, AlreadyExists, InputInvalid, EmptyValue, Unknown
        }
    }
}
