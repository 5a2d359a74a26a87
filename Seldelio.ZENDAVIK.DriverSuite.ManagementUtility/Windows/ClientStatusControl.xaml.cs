using System.Windows.Controls;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// The details of one client connection, refreshed from the driver every second.
    /// </summary>
    public partial class ClientStatusControl : UserControl
    {
        public ClientStatusControl(XAPIClient zendavikClient, XAPIConnectionInfo info)
        {
            InitializeComponent();
            DataContext = new ClientStatusControlViewModel(zendavikClient, info);
        }
    }
}
