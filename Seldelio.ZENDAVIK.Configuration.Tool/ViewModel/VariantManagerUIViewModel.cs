using Seldelio.ZENDAVIK.Configuration.Tool.Data;
using Seldelio.ZENDAVIK.Support.Delegates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ViewModel
{
    /// <summary>
    /// Backs the hardware variant selector: the known variants, the selected one, and the ways
    /// the configuration does not fit the variant being looked at.
    /// </summary>
    public class VariantManagerUIViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when the selection may have changed outside this view (a configuration load).
        /// </summary>
        private static event GenericProxyFunctionDelegate VariantChanged;

        public static void RaiseVariantChanged()
        {
            VariantChanged?.Invoke();
        }

        /// <summary>
        /// Variant names by Uid, in catalogue order.
        /// </summary>
        public Dictionary<Guid, string> Variants
        {
            get { return DataManager.VariantManager.GetVariants().ToDictionary(x => x.Uid, x => x.Name); }
        }

        /// <summary>
        /// The configuration's variant. Choosing another one selects it and marks the
        /// configuration edited.
        /// </summary>
        public Guid SelectedVariant
        {
            get { return DataManager.DataStore.ModelUid; }
            set
            {
                if (DataManager.VariantManager.SelectFromUid(value) && value != DataManager.DataStore.ModelUid)
                {
                    DataManager.DataStore.ModelUid = value;
                    DataManager.OnDataItemEdited();
                }
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// What in the configuration the selected variant cannot do, most severe first.
        /// </summary>
        public List<string> Conflicts
        {
            get
            {
                return DataManager.CheckConfigAgainstVariant(DataManager.DataStore.ModelUid)
                                  .OrderBy(x => x.Type)
                                  .Select(x => x.Type + ": " + x.Text).ToList();
            }
        }

        public VariantManagerUIViewModel()
        {
            VariantChanged += () => OnPropertyChanged(string.Empty);
            DataManager.ConfigurationEditedByUser += edited => OnPropertyChanged("Conflicts");
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string caller = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
        }
        #endregion
    }
}
