/*
 * Holds a version as major, minor and build numbers plus a free-text label, and formats the
 * numbers as a dotted string.
 */
namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types {
    
    public class VersionInformation {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public string Label { get; set; }

        // convenience method to get version string
        public string VersionString 
        {
            get
            {
                // The label is left out, so Major 2, Minor 1 and Build 37 give "2.1.37".
                return this.Major.ToString() + "." + this.Minor.ToString() + "." + this.Build.ToString();
            }
        }

        public VersionInformation() {
        }

    }
}
