using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Tools.Licensing
{
    /// <summary>
    /// What a tool's licence provider offers its licence window: the stored key, the challenge a
    /// user sends to ask for a licence, and the state of the loaded licence.
    /// </summary>
    public interface ILicenceProviderInterface
    {
        /// <summary>
        /// Reset the provider and read the stored key.
        /// </summary>
        void Init();

        /// <summary>
        /// Load and validate a licence from the given key, or from the stored key when none is given.
        /// </summary>
        bool LoadLicense(string key = null);

        /// <summary>
        /// Read the stored key from the machine.
        /// </summary>
        bool ReadLicenseKey();

        /// <summary>
        /// Store the current key on the machine.
        /// </summary>
        bool WriteLicenseKey();

        /// <summary>
        /// The challenge text a user sends to ask for a licence.
        /// </summary>
        string GenerateChallenge();

        /// <summary>
        /// The state of the loaded licence.
        /// </summary>
        CommonLicense.LicenseSummary GetSummary();

        /// <summary>
        /// The features the loaded licence grants.
        /// </summary>
        List<CommonLicense.Feature> GetFeatureList();

        /// <summary>
        /// True when the licence passes the provider's checks.
        /// </summary>
        bool CheckValid();

        /// <summary>
        /// True when the provider lets the tool run.
        /// </summary>
        bool ProviderValid();
    }
}
