// Stand-in for the ZENDAVIK adapter device: system configuration (CLD category 16) and system
// programming (category 15), answered in the layouts 024's SystemConfiguration and
// SystemProgramming parse. Both operations open with a challenge the host answers with
// Support's Hash.SimpleHash, which the device checks the same way.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    public partial class Device
    {
        /// <summary>SystemConfiguration.ProtocolCommands.</summary>
        private const ushort ConfigRequest = 0;
        private const ushort UpdateConfigRequest = 1;
        private const ushort UpdateConfigStatus = 2;
        private const ushort UpdateConfigSecurityRequest = 3;
        private const ushort UpdateConfigSecurityResponse = 4;
        private const ushort UpdateConfigOperationStart = 5;
        private const ushort ActiveConfigurationFilePath = 6;
        private const ushort ConfigFormatNumber = 8;

        /// <summary>SystemConfiguration.UpdateOperationState and UpdateStartMode values.</summary>
        private const byte StateFileTransferComplete = 2;
        private const byte StateProcessing = 3;
        private const byte StateFailed = 8;
        private const byte StateCompleteRouterUpdated = 9;
        private const byte StartStarting = 1;
        private const byte StartFailedBadAuth = 2;
        private const byte StartFailedAlreadyInProgress = 4;

        /// <summary>SystemProgramming.ProtocolCommands and ReprogrammingState values.</summary>
        private const ushort ReprogramRequest = 1;
        private const ushort ReprogrammingStatus = 2;
        private const ushort ReprogSecurityRequest = 3;
        private const ushort ReprogSecurityResponse = 4;
        private const ushort ReprogOperationStart = 5;

        private readonly Random random = new Random();
        private bool configUpdateInProgress;

        private int NewChallenge()
        {
            lock (random)
            {
                return random.Next();
            }
        }

        private void HandleSystemConfiguration(Connection c, CLDMessage m)
        {
            switch (m.Command)
            {
                case ConfigRequest:
                    if (m.Data.Count >= 2)
                    {
                        ushort item = (ushort)(m.Data[0] | (m.Data[1] << 8));
                        if (item == ActiveConfigurationFilePath)
                        {
                            // An empty path means no configuration has been programmed.
                            bool present = settings.ConfigurationPath != "" && File.Exists(LocalPath(settings.ConfigurationPath));
                            c.Send(SystemConfigurationCategory, ActiveConfigurationFilePath, present ? Encoding.ASCII.GetBytes(settings.ConfigurationPath) : new byte[0]);
                        }
                        else if (item == ConfigFormatNumber)
                        {
                            c.Send(SystemConfigurationCategory, ConfigFormatNumber, Encoding.ASCII.GetBytes(settings.ConfigurationFormatNumber));
                        }
                    }
                    break;
                case UpdateConfigRequest:
                    // Mode byte, then the user name (40 bytes).
                    lock (stateLock)
                    {
                        if (configUpdateInProgress)
                        {
                            c.Send(SystemConfigurationCategory, UpdateConfigOperationStart, new[] { StartFailedAlreadyInProgress });
                            return;
                        }
                        configUpdateInProgress = true;
                    }
                    c.State["configUpdate"] = true;
                    int challenge = NewChallenge();
                    c.State["configChallenge"] = challenge;
                    Console.WriteLine("device: configuration update requested by " + Encoding.ASCII.GetString(m.Data.Skip(1).ToArray()).TrimEnd('\0'));
                    c.Send(SystemConfigurationCategory, UpdateConfigSecurityRequest, ByteStuffing.PrimitiveToLittleArray(challenge));
                    break;
                case UpdateConfigSecurityResponse:
                    if (m.Data.Count == 4 && c.State.ContainsKey("configChallenge"))
                    {
                        int expected = Hash.SimpleHash((int)c.State["configChallenge"]);
                        c.State.Remove("configChallenge");
                        if (BitConverter.ToInt32(m.Data.ToArray(), 0) == expected)
                        {
                            // Starting, then the staging path the file is to be sent to.
                            c.Send(SystemConfigurationCategory, UpdateConfigOperationStart, new[] { StartStarting }.Concat(Encoding.ASCII.GetBytes(settings.ConfigurationStagingPath)).Concat(new byte[] { 0 }));
                        }
                        else
                        {
                            EndConfigUpdate(c);
                            c.Send(SystemConfigurationCategory, UpdateConfigOperationStart, new[] { StartFailedBadAuth });
                        }
                    }
                    break;
                case UpdateConfigStatus:
                    if (m.Data.Count == 5 && m.Data[0] == StateFileTransferComplete)
                    {
                        ApplyStagedConfiguration(c);
                    }
                    break;
                default:
                    Console.WriteLine("device: configuration command " + m.Command + " not handled");
                    break;
            }
        }

        /// <summary>
        /// Makes the staged file the active configuration: Processing, then CompleteRouterUpdated,
        /// or Failed when nothing was staged.
        /// </summary>
        private void ApplyStagedConfiguration(Connection c)
        {
            c.Send(SystemConfigurationCategory, UpdateConfigStatus, new[] { StateProcessing }.Concat(ByteStuffing.PrimitiveToLittleArray(0)));
            string staged = LocalPath(settings.ConfigurationStagingPath);
            byte result = StateFailed;
            if (settings.ConfigurationStagingPath != "" && File.Exists(staged))
            {
                string active = LocalPath(settings.ConfigurationPath);
                Directory.CreateDirectory(Path.GetDirectoryName(active));
                File.Copy(staged, active, true);
                File.Delete(staged);
                result = StateCompleteRouterUpdated;
                Console.WriteLine("device: configuration updated (" + new FileInfo(active).Length + " bytes)");
            }
            EndConfigUpdate(c);
            c.Send(SystemConfigurationCategory, UpdateConfigStatus, new[] { result }.Concat(ByteStuffing.PrimitiveToLittleArray(0)));
        }

        /// <summary>
        /// Ends the configuration update the link started (also when the link closes).
        /// </summary>
        private void EndConfigUpdate(Connection c)
        {
            if (c.State.Remove("configUpdate"))
            {
                lock (stateLock)
                {
                    configUpdateInProgress = false;
                }
            }
        }

        /// <summary>
        /// The active configuration's file name, label (its configurationFileSource), timestamp,
        /// version and runtime version, read from the file; empty when none is programmed.
        /// </summary>
        private string[] ConfigurationDetails()
        {
            var details = new[] { "", "", "", "", "" };
            string active = LocalPath(settings.ConfigurationPath);
            if (settings.ConfigurationPath != "" && File.Exists(active))
            {
                details[0] = Path.GetFileName(active);
                try
                {
                    XElement root = XDocument.Load(active).Root;
                    string[] names = { "configurationFileSource", "configurationFileTimestamp", "configurationFileVersion", "runtimeVersion" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        details[i + 1] = ((string)root.Element(names[i]) ?? "").Trim();
                    }
                }
                catch (XmlException)
                {
                }
            }
            return details;
        }

        private void HandleSystemProgramming(Connection c, CLDMessage m)
        {
            switch (m.Command)
            {
                case ReprogramRequest:
                    if (m.Data.Count == 1)
                    {
                        int seed = NewChallenge();
                        c.State["reprogSeed"] = seed;
                        c.Send(SystemProgrammingCategory, ReprogSecurityRequest, new[] { m.Data[0] }.Concat(ByteStuffing.PrimitiveToLittleArray(seed)));
                    }
                    break;
                case ReprogSecurityResponse:
                    if (m.Data.Count == 5 && c.State.ContainsKey("reprogSeed"))
                    {
                        byte target = m.Data[0];
                        bool good = BitConverter.ToInt32(m.Data.ToArray(), 1) == Hash.SimpleHash((int)c.State["reprogSeed"]);
                        c.State.Remove("reprogSeed");
                        c.Send(SystemProgrammingCategory, ReprogOperationStart, new byte[] { target, (byte)(good ? 1 : 2) });
                        if (good)
                        {
                            new Thread(() => Reprogram(c, target)) { IsBackground = true }.Start();
                        }
                    }
                    break;
                default:
                    Console.WriteLine("device: programming command " + m.Command + " not handled");
                    break;
            }
        }

        /// <summary>
        /// Steps through the reprogramming phases (status: target, state, percentage, phase data);
        /// on completion the phase data is the time taken in ms.
        /// </summary>
        private void Reprogram(Connection c, byte target)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Console.WriteLine("device: reprogramming target " + target);
            for (byte state = 1; state <= 3; state++)
            {
                for (int pct = 0; pct <= 100; pct += 25)
                {
                    c.Send(SystemProgrammingCategory, ReprogrammingStatus, new byte[] { target, state, (byte)pct }.Concat(ByteStuffing.PrimitiveToLittleArray(0u)));
                    Thread.Sleep(100);
                }
            }
            c.Send(SystemProgrammingCategory, ReprogrammingStatus, new byte[] { target, 4, 100 }.Concat(ByteStuffing.PrimitiveToLittleArray((uint)sw.ElapsedMilliseconds)));
        }
    }
}
