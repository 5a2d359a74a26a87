/*
 * Declares the button sets, results and icons that PMessageBox.Show takes and returns.
 */
using System.Windows;

namespace Seldelio.ZENDAVIK.WPF.Controls
{
    public static partial class PMessageBox
    {
        #region Enumerations

        public enum Buttons { Yes, YesNo, YesNoCancel, OK, OKCancel }
        public enum DialogResult { OK, Cancel, Yes, No, Other }
        public enum Icon { Question, Information, Stop, Warning }

        #endregion
    }
}
