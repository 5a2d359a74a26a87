/*
 * Backs a license editing window: construction initializes the licence provider, loads the license
 * it already holds and generates the challenge code shown to the user. Setting a response code
 * immediately tries to install it, which needs administrator rights, a successful load and a
 * successful write of the key. Each outcome is reported with a message box, and after a successful
 * install the summary and feature list are refreshed and announced. The two visibility properties
 * ask the provider for validity on every read and give opposite values for the same result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Tools.Licensing;
using static Seldelio.ZENDAVIK.Tools.Licensing.CommonLicense;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    public class EditLicenseWindowViewModel : INotifyPropertyChanged
    {
        private string challengeCode;
        private string responseCode;
        private ILicenceProviderInterface licence;

        public string ChallengeCode
        {
            get { return challengeCode; }
            // The change is raised under this property's own name through CallerMemberName.
            set { challengeCode = value; OnPropertyChanged();  }
        }

        public string ResponseCode
        {
            get { return responseCode; }
            // Every assignment, even of unchanged text, triggers an install attempt right after
            // the change is raised.
            set { responseCode = value; OnPropertyChanged(); LoadNewLicense(); }
        }

        public List<Feature> Features { get; set; }


        public LicenseSummary Summary { get; set; }
        /// <summary>
        /// Collapsed when the provider reports no valid license; ShowNoLicenseSummary below gives
        /// the opposite value.
        /// </summary>
        public Visibility ShowLicenseSummary
        {
            get
            {
                if (!licence.CheckValid())
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }
        public Visibility ShowNoLicenseSummary
        {
            get
            {
                if (licence.CheckValid())
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        private void LoadNewLicense()
        {
            try
            {
                // The rights check comes first, so without administrator rights nothing is loaded
                // or written.
                if (Security.IsAdministrator())
                {
                    var success = licence.LoadLicense(responseCode);
                    if (success)
                    {
                        // NOW write the license
                        if(!licence.WriteLicenseKey())
                        {
                            // A failed write is turned into an exception so the catch below shows
                            // the general error instead of the success message.
                            throw new Exception();
                        }

                        PMsgBox.Show("The license has been installed successfully. The changes will not take effect until the tool is restarted.", "License Installed", PMsgBox.Icon.Information, PMsgBox.Buttons.OK);
                        // Refreshed only after a successful write, then both names are raised so
                        // bound views pick up the new values.
                        Summary = licence.GetSummary();
                        Features = licence.GetFeatureList();
                        OnPropertyChanged("Summary");
                        OnPropertyChanged("Features");
                    }
                    else
                    {
                        PMsgBox.Show("The response was not a valid license and has hence not been installed.", "Invalid License", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                    }
                }
                else
                {
                    PMsgBox.Show("The tool must be run in the security principal of an administrator in order to install a license. Please run the tool as an administrator and try again.", "No Permission", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            }
            catch
            {
                // Any exception from the rights check, load, write or refresh lands here,
                // including the one thrown for a failed write.
                PMsgBox.Show("An unexpected error occurred when trying to install the license.", "License Error", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            }
        }
        public EditLicenseWindowViewModel(ILicenceProviderInterface licence)
        {
            this.licence = licence;
            this.licence.Init();
            // Called with null at start-up; the install path later calls it with the response code
            // instead.
            this.licence.LoadLicense(null);
            // Set on the field rather than the property, since nothing can have subscribed to
            // PropertyChanged yet.
            challengeCode = this.licence.GenerateChallenge();
            
            Summary = this.licence.GetSummary();
            Features = this.licence.GetFeatureList();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(caller));
        }
    }
}
