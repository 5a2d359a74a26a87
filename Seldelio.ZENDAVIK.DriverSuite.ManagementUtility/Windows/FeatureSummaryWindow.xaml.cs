using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.WPF.Controls;
using static Seldelio.ZENDAVIK.FeatureLicensing.Common.VariantFeature;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// Lists every feature and whether the device's licence enables it.
    /// </summary>
    public partial class FeatureSummaryWindow : SeldelioWindow
    {
        public FeatureSummaryWindow(XAPIClient zendavikClient, SummaryData summary)
        {
            InitializeComponent();
            // The summary comes from the caller; the licence manager passes the client's cached
            // data.
            DataContext = new FeatureSummaryWindowViewModel(zendavikClient, summary);
        }
    }
}
