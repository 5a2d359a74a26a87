using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// Menu item of the Seldelio menus, used with its Header and Click like a MenuItem.
    /// </summary>
    public class PMenuItem : MenuItem
    {
    }
}
