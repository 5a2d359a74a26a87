using System;
using System.Collections.Generic;
using System.Windows;
using Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.Windows;
using Seldelio.ZENDAVIK.Support.Types;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility
{
    public partial class App : Application
    {
        /// <summary>
        /// Filled by InitThemeManager, which the dashboard calls in FinishInit. Until then,
        /// ChangeTheme finds no theme and leaves the dictionary empty.
        /// </summary>
        private static Dictionary<VisualTheme, Uri> Themes;

        DashboardWindow main;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // The dashboard checks for another instance and for the driver installation before it
            // is shown. FinishInit runs after Show so the window is up while it connects.
            main = new DashboardWindow();

            if (main.Initialise())
            {
                main.Show();
                main.FinishInit();
            }
            else
            {
                Current.Shutdown();
            }
        }

        public ResourceDictionary ThemeDictionary
        {
            // The first merged dictionary of the application resources carries the theme.
            get { return Resources.MergedDictionaries[0]; }
        }

        public void InitThemeManager()
        {
            Themes = new Dictionary<VisualTheme, Uri>
            {
                {VisualTheme.Dark, new Uri(@"pack://application:,,,/libvsgcontrols;component/Themes/SeldelioDark.xaml", UriKind.RelativeOrAbsolute)},
                {VisualTheme.Light, new Uri(@"pack://application:,,,/libvsgcontrols;component/Themes/SeldelioLight.xaml", UriKind.RelativeOrAbsolute)}
            };
        }

        /// <summary>
        /// Replaces the theme in ThemeDictionary. A theme that fails to load leaves the resources
        /// at their defaults.
        /// </summary>
        public void ChangeTheme(VisualTheme theme)
        {
            try
            {
                ThemeDictionary.MergedDictionaries.Clear();
            }
            catch { }
            finally
            {
                try
                {
                    ThemeDictionary.MergedDictionaries.Add(new ResourceDictionary()
                    {
                        Source = Themes[theme]
                    });
                }
                catch
                {
                    // Ignore if the entire theme fails. Resources will use defaults.
                }
            }
        }
    }
}
