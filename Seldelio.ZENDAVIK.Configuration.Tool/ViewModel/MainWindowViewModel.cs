using Microsoft.Win32;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors;
using Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types;
using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Configuration.Tool.Reporting;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Suppkg;
using Seldelio.ZENDAVIK.Support.Delegates;
using Seldelio.ZENDAVIK.WPF.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// The main window's model: the project file (new, open, save, save as), the connection to
    /// the driver service, sending the configuration to the device and reading it back, the
    /// report, the passwords and the tool licence.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Delegates and events

        public delegate void ShowFatalErrorDelegate(string error, string title);

        /// <summary>
        /// Raised after a configuration has been loaded from a file or from the device.
        /// </summary>
        public static event GenericProxyFunctionDelegate ConfigurationLoaded;

        #endregion

        #region Fields

        private readonly ShowFatalErrorDelegate showFatalError;
        private readonly GenericProxyFunctionDelegate appShutdown;
        private XAPIClient vsgClient;
        private bool driverConnected;
        private string currentFileName = string.Empty;
        private readonly List<KeyValuePair<string, IConfigurationEditor>> editors = new List<KeyValuePair<string, IConfigurationEditor>>();

        #endregion

        #region Properties

        /// <summary>
        /// The window title: the project file name, with a star while there are unsaved edits.
        /// </summary>
        public string Title
        {
            get
            {
                string name = string.IsNullOrEmpty(currentFileName) ? "New configuration" : Path.GetFileName(currentFileName);
                return "Configuration Tool - " + name + (DataManager.ConfigurationEdited ? " *" : string.Empty);
            }
        }

        /// <summary>
        /// False also when the driver service cannot be reached: XAPIClient.IsTargetConnected lets
        /// the channel's exception through.
        /// </summary>
        public bool IsTargetConnected
        {
            get
            {
                try
                {
                    return vsgClient != null && vsgClient.IsTargetConnected();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The editors of the configuration, each with its tab title.
        /// </summary>
        public List<KeyValuePair<string, object>> Editors
        {
            get { return editors.Select(x => new KeyValuePair<string, object>(x.Key, x.Value)).ToList(); }
        }

        #endregion

        public MainWindowViewModel(ShowFatalErrorDelegate showFatalError, GenericProxyFunctionDelegate appShutdown)
        {
            this.showFatalError = showFatalError;
            this.appShutdown = appShutdown;
            DataManager.ConfigurationEditedByUser += edited => OnPropertyChanged("Title");
            ConfigurationLoaded += UpdateEditors;
        }

        /// <summary>
        /// Makes the editors once the driver client exists.
        /// </summary>
        private void CreateEditors()
        {
            if (editors.Count > 0)
            {
                return;
            }
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Version", new VersionInfoEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("11-Bit CAN Routing", new CANRoutingTableEditor(CANRoutingTable.CANRoutingTableType.x11Bit)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("29-Bit CAN Routing", new CANRoutingTableEditor(CANRoutingTable.CANRoutingTableType.x29Bit)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("LIN Translation", new LINTranslationTableEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("J1939 Management", new J1939ManagementEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Fault Logging", new FaultLoggingEditor(vsgClient)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("CAN Logging", new CANLoggingEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("IO Management", new IOManagementEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Wake-up Sources", new WakeupSourceEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Network", new NetworkConfigurationEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Time/Date", new TimeDateEditor()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Users", new UserManager(vsgClient)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("System Modules", new ModuleManager(vsgClient)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Module Settings", new ModuleManagerSettings(vsgClient)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Software Archive", new SoftwareArchiveManager()));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Custom Applications", new CustomApplicationAdministrator(vsgClient, CustomApplicationManager.CustomApplication.CoreType.CustomApplication)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Programming Plugins", new CustomApplicationAdministrator(vsgClient, CustomApplicationManager.CustomApplication.CoreType.ProgrammingPlugin)));
            editors.Add(new KeyValuePair<string, IConfigurationEditor>("Storage", new StorageAdministrator()));
            HandEditorsConnectionState();
            OnPropertyChanged("Editors");
        }

        /// <summary>
        /// The service sends no connection notification when a client registers, so the editors
        /// are told the current state after they are made and after each connect.
        /// </summary>
        private void HandEditorsConnectionState()
        {
            bool connected = IsTargetConnected;
            editors.ForEach(x => x.Value.TargetConnectionStateChanged(connected));
        }

        private void UpdateEditors()
        {
            foreach (var editor in editors)
            {
                editor.Value.UpdateView();
            }
        }

        #region Start and close

        /// <summary>
        /// Nothing is kept between runs beyond the tool licence, which AppWrapper loads.
        /// </summary>
        public void ReadSystemSettings()
        {
        }

        /// <summary>
        /// Connects to the driver service, opens the file named on the command line and, for
        /// --deploy-config, sends it to the device and closes.
        /// </summary>
        public void OnLoad()
        {
            ConnectToDriver(false);
            CreateEditors();
            if (!string.IsNullOrEmpty(AutoRun.ConfigFile))
            {
                if (!OpenFile(AutoRun.ConfigFile))
                {
                    AutoRun.Result = AutoRun.OperationResult.BadConfigFile;
                    if (AutoRun.RunAutomatically)
                    {
                        appShutdown();
                    }
                    return;
                }
            }
            if (AutoRun.DeployConfig)
            {
                if (string.IsNullOrEmpty(AutoRun.ConfigFile))
                {
                    AutoRun.Result = AutoRun.OperationResult.BadCommandLineArgs;
                }
                else if (!IsTargetConnected)
                {
                    AutoRun.Result = AutoRun.OperationResult.NotConnected;
                }
                else
                {
                    SendConfigurationToTarget();
                }
                appShutdown();
            }
        }

        /// <summary>
        /// True when there are no unsaved edits.
        /// </summary>
        public bool CanCloseSafely()
        {
            return !DataManager.ConfigurationEdited;
        }

        public void WindowClosing()
        {
            if (vsgClient != null)
            {
                try
                {
                    vsgClient.Disconnect();
                }
                catch
                {
                }
            }
        }

        #endregion

        #region Project files

        /// <summary>
        /// Starts a new configuration for the selected variant, after asking when there are
        /// unsaved edits (unless force).
        /// </summary>
        public void NewConfig(bool force)
        {
            if (!force && !ConfirmDiscardEdits())
            {
                return;
            }
            DataManager.InitDataManager(true);
            currentFileName = string.Empty;
            ConfigurationLoaded?.Invoke();
            OnPropertyChanged(string.Empty);
        }

        public void LoadConfig()
        {
            if (!ConfirmDiscardEdits())
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "PVSG configuration files|*.pvsgc|All files|*.*" };
            if (dialog.ShowDialog() == true)
            {
                if (!OpenFile(dialog.FileName))
                {
                    PMsgBox.Show("The configuration file could not be opened. It may be damaged, or saved by an unsupported version of the tool.", "Open Configuration", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            }
        }

        /// <summary>
        /// Loads fileName into the store; false when it could not be read or its version is not
        /// supported.
        /// </summary>
        private bool OpenFile(string fileName)
        {
            DataManager.PostLoadReturnData postLoad;
            if (DataManager.LoadProjectFile(fileName, out postLoad) != DataManager.ProjectFileLoadResult.Success)
            {
                return false;
            }
            currentFileName = fileName;
            if (!postLoad.ModelFound && !AutoRun.RunAutomatically)
            {
                PMsgBox.Show("The hardware variant of this configuration is not known to this tool. Select a variant before sending it.", "Open Configuration", PMsgBox.Icon.Warning, PMsgBox.Buttons.OK);
            }
            ConfigurationLoaded?.Invoke();
            OnPropertyChanged(string.Empty);
            return true;
        }

        /// <summary>
        /// The variant view reads the selected variant again after a load.
        /// </summary>
        public void UpdateVariantManagerUIOnLoadConfig()
        {
            VariantManagerUIViewModel.RaiseVariantChanged();
        }

        public void SaveConfig()
        {
            if (string.IsNullOrEmpty(currentFileName))
            {
                SaveConfigAs(false);
            }
            else
            {
                SaveFile(currentFileName);
            }
        }

        /// <summary>
        /// Asks for a file name and saves there. With copy, the current file name is kept.
        /// </summary>
        public void SaveConfigAs(bool copy)
        {
            SaveFileDialog dialog = new SaveFileDialog() { Filter = "PVSG configuration files|*.pvsgc" };
            if (dialog.ShowDialog() == true)
            {
                if (SaveFile(dialog.FileName) && !copy)
                {
                    currentFileName = dialog.FileName;
                    OnPropertyChanged("Title");
                }
            }
        }

        private bool SaveFile(string fileName)
        {
            try
            {
                DataManager.SaveProjectFile(fileName);
                return true;
            }
            catch (Exception e)
            {
                PMsgBox.Show("The configuration could not be saved: " + e.Message, "Save Configuration", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                return false;
            }
        }

        private bool ConfirmDiscardEdits()
        {
            return !DataManager.ConfigurationEdited ||
                   PMsgBox.Show("The current configuration has unsaved changes, which will be lost. Continue?", "Unsaved Changes", PMsgBox.Icon.Question, PMsgBox.Buttons.YesNo) == PMsgBox.DialogResult.Yes;
        }

        #endregion

        #region Device

        /// <summary>
        /// Connects to the driver service once; with report, a failure is shown. After the first
        /// connect the client reconnects by itself, and a second Connect would register this
        /// client twice.
        /// </summary>
        public void ConnectToDriver(bool report)
        {
            if (vsgClient == null)
            {
                vsgClient = new XAPIClient();
                vsgClient.TargetConnectionStateChanged += (connected, info) =>
                {
                    OnPropertyChanged("IsTargetConnected");
                    System.Windows.Application.Current.Dispatcher.Invoke(() => editors.ForEach(x => x.Value.TargetConnectionStateChanged(connected)));
                };
                vsgClient.TargetConfigurationReceived += OnTargetConfigurationReceived;
            }
            if (!driverConnected)
            {
                driverConnected = vsgClient.Connect() == 0;
                if (!driverConnected && report)
                {
                    showFatalError("Could not connect to the driver service.", "Connect");
                }
            }
            OnPropertyChanged("IsTargetConnected");
            HandEditorsConnectionState();
        }

        /// <summary>
        /// Builds the device configuration and sends it through the transfer window.
        /// </summary>
        public void SendConfigurationToTarget()
        {
            if (!IsTargetConnected)
            {
                AutoRun.Result = AutoRun.OperationResult.NotConnected;
                showFatalError("No target is connected.", "Send Configuration");
                return;
            }
            if (editors.Any(x => !x.Value.CheckConfiguration()))
            {
                AutoRun.Result = AutoRun.OperationResult.ConfigurationInvalid;
                showFatalError("The configuration has errors. Correct them before sending it.", "Send Configuration");
                return;
            }
            TargetConfiguration config;
            try
            {
                config = DataManager.BuildTargetConfiguration(currentFileName);
            }
            catch (Exception e)
            {
                AutoRun.Result = AutoRun.OperationResult.ConfigurationBuildError;
                showFatalError("The configuration could not be built: " + e.Message, "Send Configuration");
                return;
            }
            ConfigTransferWindow transferWindow = new ConfigTransferWindow(vsgClient, config);
            transferWindow.ShowDialog();
            if (!(transferWindow.DataContext as ConfigTransferWindowViewModel).TransferResult)
            {
                AutoRun.Result = AutoRun.OperationResult.GeneralFailure;
            }
        }

        /// <summary>
        /// Asks the device for its configuration; OnTargetConfigurationReceived loads it.
        /// </summary>
        public void ReadTargetConfig()
        {
            if (!IsTargetConnected)
            {
                showFatalError("No target is connected.", "Read Configuration");
                return;
            }
            if (ConfirmDiscardEdits())
            {
                vsgClient.RequestTargetConfig();
            }
        }

        private void OnTargetConfigurationReceived(TargetConfiguration config)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                bool variantFound;
                if (DataManager.FromTargetConfigObject(config, out variantFound))
                {
                    currentFileName = string.Empty;
                    ConfigurationLoaded?.Invoke();
                    OnPropertyChanged(string.Empty);
                }
                else
                {
                    showFatalError(variantFound ? "The configuration read from the target could not be loaded." :
                                                  "The configuration read from the target is for a hardware variant this tool does not know.", "Read Configuration");
                }
            });
        }

        #endregion

        #region Tools

        public void ExportConfigReport()
        {
            SaveFileDialog dialog = new SaveFileDialog() { Filter = "HTML files|*.html" };
            if (dialog.ShowDialog() == true)
            {
                ReportBuilder.GenerateReport(dialog.FileName, currentFileName);
            }
        }

        /// <summary>
        /// Builds a combined package (.pvsgx) from the chosen software package and this
        /// configuration through Suppkg's CombinedPackageBuilder, which opens the software package
        /// and signs the result with the key store's keys; a refusal (a missing key, a package
        /// that cannot be verified) is shown with its reason. (Changed: this used to refuse every
        /// build with a fixed message.)
        /// </summary>
        public void BuildCombinedTargetPackage()
        {
            BuildCombinedTargetPackageWindow window = new BuildCombinedTargetPackageWindow();
            window.ShowDialog();
            string package, combinedPath;
            bool forceOverwrite;
            if (window.GetData(out package, out forceOverwrite, out combinedPath) && !string.IsNullOrEmpty(combinedPath))
            {
                TargetConfiguration config;
                try
                {
                    config = DataManager.BuildTargetConfiguration(currentFileName);
                }
                catch (Exception e)
                {
                    showFatalError("The configuration could not be built: " + e.Message, "Build Combined Package");
                    return;
                }
                string reason;
                if (CombinedPackageBuilder.BuildCombinedPackage(package, forceOverwrite, combinedPath, config, ObtainPackagePassword, out reason))
                {
                    PMsgBox.Show("The combined package was written to " + combinedPath + ".", "Build Combined Package", PMsgBox.Icon.Information, PMsgBox.Buttons.OK);
                }
                else
                {
                    showFatalError("A combined package cannot be built: " + reason, "Build Combined Package");
                }
            }
        }

        private string ObtainPackagePassword(VerifyPasswordDelegate verify, out bool present)
        {
            string password = null;
            new EnterPasswordWindow("Package Password", p => { password = p; return verify(p); }).ShowDialog();
            present = password != null;
            return password;
        }

        /// <summary>
        /// A locked configuration asks for its edit or view password. One unlocked for editing
        /// takes a new edit password and then a new view password.
        /// </summary>
        public void EditPasswords()
        {
            if (DataManager.DataStore.ResultantUnlockLevel != DataManager.UnlockLevel.Edit)
            {
                new EnterPasswordWindow("Unlock Configuration", DataManager.UnlockWithPassword).ShowDialog();
                UpdateEditors();
                OnPropertyChanged(string.Empty);
                return;
            }
            string editPassword = null;
            string viewPassword = null;
            new EnterPasswordWindow("New Edit Password", p => { editPassword = p; return true; }).ShowDialog();
            if (editPassword == null)
            {
                return;
            }
            new EnterPasswordWindow("New View Password", p => { viewPassword = p; return true; }).ShowDialog();
            DataManager.DataStore.EditPassword = editPassword;
            DataManager.DataStore.ViewPassword = viewPassword ?? string.Empty;
            DataManager.OnDataItemEdited();
        }

        public void EditLicense()
        {
            new EditLicenseWindow().ShowDialog();
        }

        public void ShowAboutWindow()
        {
            string eula = string.Empty;
            string details = string.Empty;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            new PAboutWindow("About", "Configuration Tool", "Seldelio Vehicle System Gateway Configuration Tool", version, ref eula, new Dictionary<string, string>(), ref details).ShowDialog();
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
