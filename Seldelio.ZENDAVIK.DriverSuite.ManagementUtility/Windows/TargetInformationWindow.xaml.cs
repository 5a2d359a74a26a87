using System;
using System.Collections.Generic;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows
{
    /// <summary>
    /// Lists the target's and the host's details as label and value pairs.
    /// </summary>
    public partial class TargetInformationWindow : SeldelioWindow
    {
        public TargetInformationWindow(List<Tuple<string, string>> targetParams, List<Tuple<string, string>> hostParams)
        {
            InitializeComponent();
            TargetParameters.ItemsSource = targetParams;
            HostParameters.ItemsSource = hostParams;
        }
    }
}
