/*
 * Shows the current license summary and feature list next to a challenge code, and installs a new
 * license when a response code is entered. Installing is driven by the ResponseCode setter, which
 * calls LoadNewLicense after notifying the view. LoadNewLicense checks for administrator rights,
 * loads and stores the license through the shared LicenseProvider.License, then refreshes Summary
 * and Features and raises their change events. Every outcome, success or failure, is reported to
 * the user through PMsgBox rather than returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using static Seldelio.ZENDAVIK.Tools.Licensing.CommonLicense;
using Seldelio.ZENDAVIK.WPF.Controls;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Holds all of the view model data for the Edit License Window
    /// </summary>
    public class EditLicenseWindowViewModel : INotifyPropertyChanged
    {
        #region Variables
        /// <summary>
        /// Set directly by the constructor, so no PropertyChanged is raised for the first generated
        /// challenge.
        /// </summary>
        private string challengeCode;
        private string responseCode;
        #endregion

        #region Properties
        /// <summary>
        /// Get/set the challenge code
        /// </summary>
        public string ChallengeCode
        {
            get { return challengeCode; }
            set
            {
                challengeCode = value;
                OnPropertyChanged("ChallengeCode");
            }
        }

        /// <summary>
        /// Get/set the response code
        /// </summary>
        public string ResponseCode
        {
            get { return responseCode; }
            set
            {
                responseCode = value;
                OnPropertyChanged("ResponseCode");
                // The setter does not compare old and new values, so each assignment, even of the
                // same text, starts a new install attempt and shows a message box.
                LoadNewLicense();
            }
        }

        /// <summary>
        /// Get/set the features
        /// </summary>
        public List<Feature> Features { get; set; }

        /// <summary>
        /// Get/set the license summary
        /// </summary>
        public LicenseSummary Summary { get; set; }

        /// <summary>
        /// Get the license summary visibility message
        /// </summary>
        public Visibility ShowLicenseSummary
        {
            get
            {
                // Read from the shared license on every get; ShowNoLicenseSummary returns the
                // opposite value, so exactly one of the two summary panels is Visible at a time.
                if (LicenseProvider.License.IsValid)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Get the no license summary visibility message
        /// </summary>
        public Visibility ShowNoLicenseSummary
        {
            get
            {
                if (LicenseProvider.License.IsValid)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public EditLicenseWindowViewModel()
        {
            // Generate the challenge text
            challengeCode = LicenseProvider.License.GenerateChallenge();

            // Get the license summary from the license
            Summary = LicenseProvider.License.GetSummary();
            // Assigned before any view binds to this instance, so no change notification is needed
            // here.
            Features = LicenseProvider.License.GetFeatureList();

            // Done
            return;
        }
        #endregion

        #region Methods
        private void LoadNewLicense()
        {
            try
            {
                // Check the user permission
                if (Security.IsAdministrator() == true)
                {
                    // Determine if the new license is valid
                    if (LicenseProvider.License.LoadLicense(responseCode) == true)
                    {
                        // Try to save the license to the registry
                        if (LicenseProvider.License.WriteLicenseKey() == false)
                        {
                            // A failed registry write is turned into an exception so that the
                            // catch below reports it with the generic error box. In that case
                            // LoadLicense has already returned true, but Summary and Features are
                            // not refreshed.
                            throw new Exception();
                        }

                        // Indicate success
                        PMsgBox.Show("The license has been installed successfully. The changes will not take effect until the tool is restarted.", 
                            "License Installed", PMsgBox.Icon.Information, PMsgBox.Buttons.OK);

                        // Get the new license summary and features
                        Summary = LicenseProvider.License.GetSummary();
                        Features = LicenseProvider.License.GetFeatureList();

                        // Vis the changes
                        OnPropertyChanged("Summary");
                        // Summary and Features are auto-properties that raise no notification of
                        // their own, so these calls are what make bound views show the new values.
                        OnPropertyChanged("Features");
                    }
                    else
                    {
                        // Indicate an error
                        PMsgBox.Show("The response was not a valid license and has hence not been installed.",
                            "Invalid License", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                    }
                }
                else
                {
                    // Indicate the error
                    PMsgBox.Show("The tool must be run in the security principal of an administrator in order to install a license. Please run " +
                        "the tool as an administrator and try again.", 
                        "No Permission", PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
                }
            }
            catch
            {
                // Indicate the error
                PMsgBox.Show("An unexpected error occurred when trying to install the license.", "License Error",
                    PMsgBox.Icon.Stop, PMsgBox.Buttons.OK);
            }
        }
        #endregion

        #region Interface
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the default equality comparer for T, assigns and raises PropertyChanged only when
        /// the value differs, and returns whether the field was replaced.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value) == false)
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// When called from a property without an argument, CallerMemberName supplies that
        /// property's name. Nothing is raised if no handler is attached.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(caller));
            }
        }
        #endregion
    }
}
