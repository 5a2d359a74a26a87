/*
 * Builds the about window entirely in code: a header with the product name, title and version sits
 * above three tabs for component versions, the EULA and the details text. The window is 600 by
 * 500, centred on screen, and ReadOnlyText makes the text boxes for the two text tabs.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    /// <summary>
    /// About window: product name, title and version, the version of each component, the EULA and
    /// a details text.
    /// </summary>
    public class PAboutWindow : SeldelioWindow
    {
        /// <summary>
        /// componentVersions maps each component's file name to its version.
        /// </summary>
        public PAboutWindow(string windowTitle, string productName, string productTitle, string productVersion, ref string eula, Dictionary<string, string> componentVersions, ref string details)
        {
            this.Title = windowTitle;
            this.Width = 600;
            this.Height = 500;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel header = new StackPanel { Margin = new Thickness(10) };
            header.Children.Add(new TextBlock { Text = productName, FontSize = 18, FontWeight = FontWeights.Bold });
            header.Children.Add(new TextBlock { Text = productTitle });
            header.Children.Add(new TextBlock { Text = productVersion });

            ListView components = new ListView();
            // Each component becomes one plain string: the file name and version, separated by two
            // spaces, in the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> kvp in componentVersions)
            {
                components.Items.Add(kvp.Key + "  " + kvp.Value);
            }

            TabControl tabs = new TabControl { Margin = new Thickness(10, 0, 10, 10) };
            tabs.Items.Add(new TabItem { Header = "Components", Content = components });
            tabs.Items.Add(new TabItem { Header = "Licence", Content = ReadOnlyText(eula) });
            tabs.Items.Add(new TabItem { Header = "Details", Content = ReadOnlyText(details) });

            DockPanel root = new DockPanel();
            // The header is docked to the top, and the tabs, added last, fill the rest because a
            // DockPanel's last child fills by default.
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            root.Children.Add(tabs);
            this.Content = root;
        }

        /// <summary>
        /// The text wraps and gets a vertical scroll bar only when it overflows, so long EULA or
        /// details text can be read but not edited.
        /// </summary>
        private static TextBox ReadOnlyText(string text)
        {
            return new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }
    }
}
