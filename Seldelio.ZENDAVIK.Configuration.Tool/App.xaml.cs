using System;
using System.Collections.Generic;
using System.Windows;
using Seldelio.ZENDAVIK.Configuration.Tool.Windows;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    public partial class App : Application
    {
        /// <summary>
        /// Filled by InitThemeManager.
        /// </summary>
        private static Dictionary<VisualTheme, Uri> Themes;

        MainWindow main;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            main = new MainWindow();
            main.Show();
        }

        /// <summary>
        /// The first merged dictionary of the application resources carries the theme.
        /// </summary>
        public ResourceDictionary ThemeDictionary
        {
            get { return Resources.MergedDictionaries[0]; }
        }

        public void InitThemeManager()
        {
            Themes = new Dictionary<VisualTheme, Uri>
            {
                {VisualTheme.Dark, new Uri(@"pack://application:,,,/libvsgcontrols;component/Themes/SeldelioDark.xaml", UriKind.RelativeOrAbsolute)},
                {VisualTheme.Light, new Uri(@"pack://application:,,,/libvsgcontrols;component/Themes/SeldelioLight.xaml", UriKind.RelativeOrAbsolute)}
            };
            ChangeTheme(VisualTheme.Dark);
        }

        /// <summary>
        /// Replaces the theme resources; a theme that fails to load leaves the defaults.
        /// </summary>
        public void ChangeTheme(VisualTheme theme)
        {
            try
            {
                ThemeDictionary.MergedDictionaries.Clear();
                ThemeDictionary.MergedDictionaries.Add(new ResourceDictionary() { Source = Themes[theme] });
            }
            catch
            {
            }
        }
    }
}
