using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.Software.Secure;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.Support.Delegates;
using Sequence = Seldelio.ZENDAVIK.Software.Secure.TargetSoftwarePackage.UpdateSequence;

namespace Seldelio.ZENDAVIK.Suppkg
{
    /// <summary>
    /// Builds a combined target package (.pvsgx): the files of a software package (.pvsgs) with a
    /// target configuration added as one more file, packed and signed by ArchivePackager with the
    /// same .configuration, .password and .version entries. The source package must open through
    /// TargetSoftwarePackage (signature, then key store keys) and the signing key must be in the
    /// key store; otherwise the build is refused with its reason.
    /// </summary>
    public static class CombinedPackageBuilder
    {
        #region Constants

        /// <summary>
        /// The package signing key (RSA key XML with its private part), in the key store beside
        /// the keys TargetSoftwarePackage opens packages with.
        /// </summary>
        public const string SIGNING_KEY_FILE = "secure_signing_key." + ArchivePackager.KEY_FILE_EXTENSION;

        /// <summary>
        /// The update sequence's name for the configuration stream (see GUSManager).
        /// </summary>
        private const string CONFIG_FILE_VARIABLE = "$configFile";

        #endregion

        /// <summary>
        /// Builds combinedPackagePath from softwarePackage and the configuration. Returns false
        /// with the reason when a key is missing, the software package cannot be opened or its
        /// password is not given, or the configuration cannot be added.
        /// </summary>
        public static bool BuildCombinedPackage(string softwarePackage, bool forceConfigOverwrite, string combinedPackagePath,
            TargetConfiguration configuration, ObtainPackagePasswordDelegate obtainPassword, out string reason)
        {
            string keyStoreDir = PVSGRegistry.LookupRegValueData("KeyStore") as string;
            if (string.IsNullOrEmpty(keyStoreDir))
            {
                reason = "No key store is set (registry value KeyStore).";
                return false;
            }
            foreach (string keyFile in new[] { TargetSoftwarePackage.SECURE_SYMMETRIC_KEY_FILE, TargetSoftwarePackage.PROTECTING_KEY_FILE, SIGNING_KEY_FILE })
            {
                if (!File.Exists(Path.Combine(keyStoreDir, keyFile)))
                {
                    reason = "The key store " + keyStoreDir + " holds no " + keyFile + ".";
                    return false;
                }
            }

            TargetSoftwarePackage package = new TargetSoftwarePackage();
            try
            {
                if (!package.LoadSoftwarePackage(softwarePackage))
                {
                    reason = "The software package " + softwarePackage + " could not be opened: it is missing, its signature could not be verified, or it does not decrypt with the key store's keys.";
                    return false;
                }
                if (!package.LoadConfiguration())
                {
                    reason = "The software package " + softwarePackage + " has no readable configuration.";
                    return false;
                }
                if (package.PackageSecurity == TargetSoftwarePackage.PackageSecurityTypes.PasswordProtected)
                {
                    bool present;
                    string password = obtainPassword(package.ValidatePackagePassword, out present);
                    if (!package.ValidatePackagePassword(password))
                    {
                        reason = present ? "The package password is incorrect." : "The package is password protected and no password was given.";
                        return false;
                    }
                }
                return MakeCombinedPackage(package, forceConfigOverwrite, combinedPackagePath, configuration,
                    File.ReadAllText(Path.Combine(keyStoreDir, SIGNING_KEY_FILE)), out reason);
            }
            finally
            {
                package.UnloadPackage();
            }
        }

        /// <summary>
        /// Writes the opened package's files, .configuration, password and version with the
        /// configuration added under the file name its update sequence transfers the
        /// configuration to. A package that already holds that file keeps it unless
        /// forceConfigOverwrite is set.
        /// </summary>
        internal static bool MakeCombinedPackage(TargetSoftwarePackage package, bool forceConfigOverwrite, string combinedPackagePath,
            TargetConfiguration configuration, string signingKey, out string reason)
        {
            Sequence.SequenceElement configStep = package.GetUpdateSequence(Sequence.Stage.Update).FirstOrDefault(
                x => x.UpdateAction == Sequence.SequenceElement.ActionUpdate.FileTransfer && x.LocalFile == CONFIG_FILE_VARIABLE);
            if (configStep == null || string.IsNullOrEmpty(configStep.TargetFileName))
            {
                reason = "The software package's update sequence transfers no configuration, so the configuration has no place in it.";
                return false;
            }
            string configName = Path.GetFileName(configStep.TargetFileName);
            List<string> fileNames = package.GetPackageFileNames();
            if (fileNames.Contains(configName))
            {
                if (!forceConfigOverwrite)
                {
                    reason = "The software package already holds a configuration (" + configName + "); choose to overwrite it to replace it.";
                    return false;
                }
                fileNames.Remove(configName);
            }

            string workDir = Path.Combine(Path.GetTempPath(), "suppkg-" + Guid.NewGuid().ToString("N"));
            string filesDir = Path.Combine(workDir, "files");
            Directory.CreateDirectory(filesDir);
            try
            {
                List<string> sourceFiles = new List<string>();
                foreach (string name in fileNames)
                {
                    sourceFiles.Add(WriteFile(package.FileFromPackage(name, out long size), Path.Combine(filesDir, name)));
                }
                MemoryStream configStream;
                if (configuration.GenerateTargetConfigurationFile(out configStream) != 0)
                {
                    reason = "The configuration could not be written.";
                    return false;
                }
                sourceFiles.Add(WriteFile(configStream, Path.Combine(filesDir, configName)));
                string packageConfig = WriteFile(package.FileFromPackage(".configuration", out long configSize), Path.Combine(workDir, ".configuration"));

                ArchivePackager.MakePackage(package, sourceFiles, packageConfig, TargetSoftwarePackage.SECURE_SYMMETRIC_KEY_FILE,
                    TargetSoftwarePackage.PROTECTING_KEY_FILE, combinedPackagePath, signingKey);
                reason = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                reason = "The combined package could not be written: " + e.Message;
                return false;
            }
            finally
            {
                try
                {
                    Directory.Delete(workDir, true);
                }
                catch
                {
                }
            }
        }

        private static string WriteFile(Stream stream, string fileName)
        {
            using (stream)
            using (FileStream fs = File.Create(fileName))
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(fs);
            }
            return fileName;
        }
    }
}
