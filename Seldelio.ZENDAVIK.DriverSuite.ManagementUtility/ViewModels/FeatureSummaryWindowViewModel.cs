/*
 * Turns a feature state summary into label and text rows, one per feature type, and rebuilds them
 * whenever the driver client reports a new summary. The constructor subscribes to the client's
 * change event and then builds the rows from the summary it was given, so both paths share the
 * same rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Seldelio.ZENDAVIK.DriverClient.XAPI;
using Seldelio.ZENDAVIK.FeatureLicensing.Common;

namespace Seldelio.ZENDAVIK.DriverSuite.ManagementUtility.ViewModels
{
    public class FeatureSummaryWindowViewModel : INotifyPropertyChanged
    {
        public class Item
        {
            public string Label { get; set; }
            public string Text { get; set; }
        }

        public List<Item> Features { get; set; }

        public FeatureSummaryWindowViewModel(XAPIClient xapi, VariantFeature.SummaryData summary)
        {
            // Subscribed before the first build, so any later change event replaces the initial
            // rows.
            xapi.FeatureStateSummaryChanged += UpdateFeatureList;
            UpdateFeatureList(summary);
        }

        private void UpdateFeatureList(VariantFeature.SummaryData summary)
        {
            // A new list is assigned on each rebuild and announced as Features, rather than the
            // old list being changed in place.
            Features = new List<Item>();
            // Iterates every FeatureType value in enum order, so a feature missing from the
            // summary still gets a row.
            foreach (var f in Enum.GetValues(typeof(VariantFeature.FeatureType)))
            {
                var vf = VariantFeature.VariantFeatureLookup.FirstOrDefault(x => x.Type == (VariantFeature.FeatureType)f);
                var item = summary.Items.FirstOrDefault(x => x.Feature == (VariantFeature.FeatureType)f);
                // Label falls back to "Unknown Feature:" when the lookup has no entry; Text is
                // "Enabled" only when the summary has an item for the type and it is enabled, so
                // an absent item reads "Disabled".
                Features.Add(new Item {Label = (vf != null ? vf.Name : "Unknown Feature") + ":", Text = (item != null && item.Enabled) ? "Enabled" : "Disabled"});
            }
            OnPropertyChanged("Features");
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
