using System;

namespace Seldelio.ZENDAVIK.Support.Types
{
    /// <summary>
    /// The target's product identity record (reply 0x0D): fixed-width ASCII fields with their NUL
    /// padding trimmed, and the software configuration index as a decimal string.
    /// </summary>
    [Serializable]
    public class ProductIdData
    {
        public string MemoryFormat { get; set; }
        public string PCBASAPNumber { get; set; }
        public string PCBASerialNumber { get; set; }
        public string PCBAVariant { get; set; }
        public string PCBADate { get; set; }
        public string FinalSAPNumber { get; set; }
        public string FinalSerialNumber { get; set; }
        public string FinalVariant { get; set; }
        public string FinalDate { get; set; }
        public string SoftwareConfigIndex { get; set; }
        public string ExtendedFieldAreaFormat { get; set; }

        /// <summary>
        /// True once the fields have been filled from a reply of the target.
        /// </summary>
        public bool IsPopulated { get; set; }

        /// <summary>
        /// True when the target does not support the product identity request.
        /// </summary>
        public bool NotSupportedByTarget { get; set; }
    }
}
