using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// The client connections of one connected application, one tab per client.
    /// </summary>
    public partial class ClientStatusWindow : SeldelioWindow
    {
        public ClientStatusWindow(ConnectedApplication app, XAPIClient zendavikClient)
        {
            InitializeComponent();
            DataContext = new ClientStatusWindowViewModel(app, zendavikClient);
        }
    }
}
