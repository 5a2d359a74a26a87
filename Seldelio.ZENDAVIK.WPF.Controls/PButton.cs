using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Base button of the Seldelio controls; PButtonRound builds on it.
    /// </summary>
    public class PButton : Button
    {
        public PButton()
        {
        }
    }
}
