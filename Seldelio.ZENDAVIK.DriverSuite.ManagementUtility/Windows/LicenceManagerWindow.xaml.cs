using System;
using System.Windows;
using Seldelio.ZENDAVIK.Configuration.Tool;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// The device's product licence: its state, installing a new one and the features it enables.
    /// Also opens the licence of the Configuration Tool, which the dock starts.
    /// </summary>
    public partial class LicenceManagerWindow : SeldelioWindow
    {
        private XAPIClient zendavikClient;
        private TargetInfo targetInfo;

        public LicenceManagerWindow(XAPIClient zendavikClient, TargetInfo targetInfo)
        {
            InitializeComponent();

            this.zendavikClient = zendavikClient;
            this.targetInfo = targetInfo;
            LicenceStateText.Text = targetInfo.LicenceStateTextFull;

            // Both events arrive off the window's thread and their handlers marshal to it.
            // OnClosed removes them so the client holds no reference to a closed window.
            this.zendavikClient.ProductLicenceInstallationResultReceived += OnProductLicenceInstallationResult;
            this.zendavikClient.ProductLicenceSummaryReceived += OnProductLicenceSummaryReceived;
        }

        private void OnInstallProductLicence(object sender, RoutedEventArgs e)
        {
            // Whitespace around a pasted licence is trimmed. The outcome arrives later through
            // ProductLicenceInstallationResultReceived.
            zendavikClient.InstallProductLicence(LicenceBox.Text.Trim());
        }

        private void OnProductLicenceInstallationResult(bool success)
        {
            Dispatcher.Invoke(() =>
            {
                if (success)
                {
                    PMsgBox.Show("The product licence has been installed.", "Licence Installed", PMsgBox.Icon.Information, PMsgBox.Buttons.OK);
                }
                else
                {
                    PMsgBox.Show("The product licence was not accepted by the device.", "Licence Not Installed", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            });
        }

        /// <summary>
        /// The device reports its licence state again after a change.
        /// </summary>
        private void OnProductLicenceSummaryReceived(ProductLicenceState state, string uid)
        {
            // The fields are set on the event's thread; only the text update is marshalled.
            targetInfo.LicenceState = state;
            targetInfo.LicenceUid = uid;
            Dispatcher.Invoke(() => LicenceStateText.Text = targetInfo.LicenceStateTextFull);
        }

        private void OnShowFeatureSummary(object sender, RoutedEventArgs e)
        {
            // The feature list shown is the client's cached summary.
            new FeatureSummaryWindow(zendavikClient, zendavikClient.GetCachedFeatureSummaryData()).ShowDialog();
        }

        private void OnEditToolLicence(object sender, RoutedEventArgs e)
        {
            // A new handler is made each time for the Configuration Tool's licence.
            new EditLicenseWindow(new LicenseHandler()).ShowDialog();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            zendavikClient.ProductLicenceInstallationResultReceived -= OnProductLicenceInstallationResult;
            zendavikClient.ProductLicenceSummaryReceived -= OnProductLicenceSummaryReceived;
        }
    }
}
