using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Seldelio.ZENDAVIK.GUS.GUI.ViewModels;
using Seldelio.ZENDAVIK.GUS.GUI.Windows;
using Seldelio.ZENDAVIK.Support.Types;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.GUS.GUI
{
    public partial class App : Application
    {
        /// <summary>
        /// Filled by InitThemeManager. Until then, ChangeTheme finds no theme and leaves the
        /// dictionary empty.
        /// </summary>
        private static Dictionary<VisualTheme, Uri> Themes;

        MainWindow main;

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Both paths call Initialise before Show. The automatic path runs AutoRunOperation in
            // place of PostSplashProcessing.
            if(!IsInstanceRunning())
            {
                main = new MainWindow();

                if(!AutoRun.RunAutomatically) // Manual operation
                {
                    // Handle manual operation.
                    main.Initialise();
                    main.Show();
                    main.PostSplashProcessing();                                    
                }
                else // Automatic operation
                {
                    // Handle automatic operation.
                    main.Initialise();
                    main.Show();
                    main.AutoRunOperation();
                }
            }
            else
            {
                PMsgBox.Show("Another instance of the Seldelio Vehicle System Gateway Update Tool is already running. You may only run a single instance of the Update Tool.", "Initialisation Failure", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                // Main returns AutoRun.Result, so a caller sees that no update was performed.
                AutoRun.Result = AutoRun.OperationResult.GeneralFailure;
                Current.Shutdown(); // This instance of the tool is already running, or something has gone very wrong.
            }
        }

        private bool IsInstanceRunning()
        {
            // Counts processes named after the entry assembly file, including this one, hence
            // greater than 1. A copy running under another file name is not counted.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location)).Count() > 1;
        }

        public ResourceDictionary ThemeDictionary
        {
            // Assumes the application resources hold at least one merged dictionary, and the first
            // one carries the theme.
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

        // Change the theme of the WPF resources of the application root level.
        // Unload resources if there are any, then reload those of the common priority.
        public void ChangeTheme(VisualTheme theme)
        {
            // Clearing and adding are guarded separately, and the finally block runs the add even
            // when clearing fails.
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
