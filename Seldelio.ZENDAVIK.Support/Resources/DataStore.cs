using System.Globalization;
using System.Resources;

namespace Seldelio.ZENDAVIK.Support.Resources
{
    /// <summary>
    /// The stored CA certificates (base64) that custom applications are checked against, read
    /// from the assembly's DataStore resources. When the resources are absent from the build,
    /// reading a certificate throws MissingManifestResourceException, so no application passes
    /// the certificate chain check.
    /// </summary>
    public static class DataStore
    {
        private static ResourceManager resourceManager;

        /// <summary>
        /// The resource manager over Seldelio.ZENDAVIK.Support.Resources.DataStore.resources.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("Seldelio.ZENDAVIK.Support.Resources.DataStore", typeof(DataStore).Assembly);
                }
                return resourceManager;
            }
        }

        /// <summary>
        /// The custom application signing CA certificate, base64 encoded.
        /// </summary>
        public static string PvsgCustomAppCaCert
        {
            get { return ResourceManager.GetString("PvsgCustomAppCaCert", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The root CA certificate, base64 encoded.
        /// </summary>
        public static string PvsgRootCaCert
        {
            get { return ResourceManager.GetString("PvsgRootCaCert", CultureInfo.InvariantCulture); }
        }
    }
}
