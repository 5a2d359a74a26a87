/*
 * Unit tests, run with xUnit, that check the J1939, J1708, configuration, log translation, module
 * identification and discovery code. Most cases build or encode a value, read it back through the
 * matching parser, and compare the result field by field with worked numbers. The discovery test
 * reaches a private field and a private method through reflection. This lets it check a request
 * and parse a reply without any datagram being received.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Seldelio.ZENDAVIK.CAN.Types;
using Seldelio.ZENDAVIK.Config;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.J1708.Types;
using Seldelio.ZENDAVIK.J1939.Types;
using Seldelio.ZENDAVIK.Logging;
using Seldelio.ZENDAVIK.ModuleIdentification;
using Seldelio.ZENDAVIK.Support;
using Seldelio.ZENDAVIK.TCPIP.Discovery;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    public class J1939TypesTests
    {
        [Fact]
        public void MessageConvertsToAndFromExtendedFrame()
        {
            var msg = new J1939Message { Priority = 6, PGN = 0xEA00, DestinationAddress = 0x21, SourceAddress = 0x80, Data = new List<byte> { 0x00, 0xEE, 0x00 } };

            CANFrame cf = msg.ToCANFrame();
            // Priority 6 in bits 26 to 28 gives 0x18000000. Format byte 0xEA with destination 0x21
            // in the low PGN byte gives 0xEA2100, and source 0x80 gives 0x18EA2180. The expected
            // value also has the top bit 0x80000000 set.
            Assert.Equal(0x98EA2180u, cf.Identifier);
            Assert.Equal(CANFrameType.Extended, cf.FrameType);

            // Parsing back splits the destination out again, so the PGN returns to 0xEA00 rather
            // than 0xEA21. A format byte below 240 means the low byte addresses a node.
            var back = new J1939Message(cf);
            Assert.True(back.IsValid);
            Assert.Equal(0xEA00u, back.PGN);
            Assert.Equal(0x21, back.DestinationAddress);
            Assert.Equal(0x80, back.SourceAddress);
            Assert.Equal(6, back.Priority);
            Assert.Equal(msg.Data, back.Data);
        }

        [Fact]
        public void StandardFrameIsNotAJ1939Message()
        {
            // An 11-bit standard frame must leave IsValid false.
            Assert.False(new J1939Message(new CANFrame { FrameType = CANFrameType.Standard, Identifier = 0x123 }).IsValid);
        }

        [Fact]
        public void NameParsesSerialisesAndCompares()
        {
            var raw = new List<byte> { 0x01, 0x02, 0xA3, 0x12, 0x29, 0x81, 0x04, 0xA0 };
            var name = new J1939Name(raw);
            // The eight bytes are read little-endian. The low 21 bits of 0x12A30201 give identity
            // 0x030201, and the next 11 bits give manufacturer 0x95. Byte 0x04 shifted right once
            // gives vehicle system 2, and the top bit of 0xA0 gives arbitrary-address capability
            // 1.
            Assert.Equal(0x95, name.ManufacturerCode);
            Assert.Equal(0x030201u, name.IdentityNumber);
            Assert.Equal(2, name.VehicleSystem);
            Assert.Equal(1, name.ArbAddressCapable);
            Assert.Equal(raw, name.Serialise());

            // Clearing only the top bit of the last byte, 0xA0 to 0x20, gives a numerically lower
            // name. Compare is expected to return 1 from the higher name and 0 from the lower one.
            var lower = new J1939Name(raw.Take(7).Concat(new byte[] { 0x20 }).ToList());
            Assert.Equal(1, name.Compare(ref lower));
            Assert.Equal(0, lower.Compare(ref name));
        }
    }

    public class J1708TypesTests
    {
        [Fact]
        public void MessageSerialisesParsesAndChecksItsChecksum()
        {
            var msg = new J1708Types.J1708Message { MessageIdentifier = 0x80, Data = new List<byte> { 0x10, 0x20 } };
            msg.Checksum = msg.CalculateChecksum();
            // All bytes sum to zero modulo 256: 0x80 + 0x10 + 0x20 = 0xB0, and 0x100 − 0xB0 =
            // 0x50.
            Assert.Equal(0x50, msg.Checksum);

            var back = new J1708Types.J1708Message(msg.Serialise());
            Assert.Equal(0x80, back.MessageIdentifier);
            Assert.Equal(new byte[] { 0x10, 0x20 }, back.Data);
            Assert.True(back.TestChecksum());

            // Changing one data byte without recomputing the checksum must make the check fail.
            back.Data[0] = 0x11;
            Assert.False(back.TestChecksum());
        }
    }

    public class TargetConfigurationTests
    {
        [Fact]
        public void ConfigurationRoundTripsThroughXmlWithItsTemplateVersion()
        {
            var cfg = new TargetConfiguration();
            // The source template version is set to the required format so that the read-back copy
            // reports a correct version.
            cfg.targetConfig.configSourceTemplateVersionMax = cfg.getRequiredConfigFormat();
            cfg.targetConfig.variantUid = "variant-1";
            cfg.targetConfig.routingTable = new TargetConfiguration.ConfigurationTypes.RoutingTable(2);
            cfg.targetConfig.routingTable.routingTables[1].extendedRoutingTable.Add(
                new TargetConfiguration.ConfigurationTypes.RoutingTable.RoutingTableEntry { messageId = 0x18FEF100, route = 3, description = "EEC1" });

            MemoryStream xml;
            // Zero is the success code of both writing and reading, and the writer's stream is fed
            // straight to FromXml.
            Assert.Equal(0, cfg.GenerateTargetConfigurationFile(out xml));

            var read = new TargetConfiguration();
            Assert.Equal(0, read.FromXml(xml));
            Assert.True(read.TemplateVersionCorrect);
            Assert.Equal("variant-1", read.targetConfig.variantUid);
            var entry = read.targetConfig.routingTable.routingTables[1].extendedRoutingTable.Single();
            Assert.Equal(0x18FEF100u, entry.messageId);
            Assert.Equal("EEC1", entry.description);

            // Dropping the stored version below the required 24 makes the check fail, and the
            // detail text names both numbers.
            read.targetConfig.configSourceTemplateVersionMax = "23";
            Assert.False(read.TemplateVersionCorrect);
            Assert.Equal("24 required, 23 used.", read.TemplateVersionDetail);
        }
    }

    public class TranslationUnitTests
    {
        [Fact]
        public void CodedEntryTranslatesWithParametersAndTimestamp()
        {
            var log = new LogTypes.EventLog();
            // A coded entry is "::" and a six-digit code, with a parameter after each '@'. A
            // username of "::1" is expected to become "system".
            log.Log.Add(new LogTypes.Event { Content = "::000021@ECU1@CAN 2", Username = "::1" });
            log.Log.Add(new LogTypes.Event { Content = "::000023@bob@USB@0", Username = "bob" });
            log.Log.Add(new LogTypes.Event { Content = "::999999", Username = "x" });

            TranslationUnit.TranslateLog(log, TranslationUnit.Language.English);

            Assert.Equal("System module ECU1 on CAN 2 was updated successfully.", log.Log[0].Content);
            Assert.Equal("system", log.Log[0].Username);
            // The last parameter, 0, is read as seconds since the Unix epoch and shown in local
            // time. The expected text uses the same conversion so it holds in any time zone.
            Assert.Equal("Login for PVSG user \"bob\" was successful via USB at "
                + new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).ToLocalTime() + ".", log.Log[1].Content);
            // A code with no translation is replaced by a fallback sentence that names the code.
            Assert.Equal("There is no English translation for this log entry 999999.", log.Log[2].Content);
        }
    }

    public class ModuleIdentificationTests
    {
        [Fact]
        public void SoftwareAndComponentStringsDecode()
        {
            var data = new ModuleIdentificationData();
            // Software fields end with '*' and hold comma-separated parts, while component parts
            // are separated by '*'.
            data.J1939Fields.SoftwareIdentificationRaw = "FMT,983F17,R02A*APP,1234-001,V2B15*";
            data.J1939Fields.SoftwareIdentificationNumRawFields = 2;
            data.J1939Fields.ComponentIdentificationRaw = "SEL*PVSG-4*0x1F*x*";

            data.J1939Fields.ProcessSoftwareIdentification();
            // The quick-match count of six after two calls checks that a repeated call adds
            // nothing.
            data.J1939Fields.ProcessSoftwareIdentification();
            data.J1939Fields.ProcessComponentIdentification();

            Assert.Equal("Format", data.J1939Fields.SoftwareIdentification["Active"]);
            // The format value joins the second part with the revision after its leading 'R', and
            // "V2B15" becomes version 2 build 15.
            Assert.Equal("983F17.02A", data.J1939Fields.SoftwareIdentification["Format"]);
            Assert.Equal("1234-001", data.J1939Fields.SoftwareIdentification["Application Software"]);
            Assert.Equal("2 Build 15", data.J1939Fields.SoftwareIdentification["Application Version"]);
            Assert.Equal(6, data.J1939Fields.SoftwareIdentificationQuickMatch.Count);
            Assert.Equal("PVSG-4", data.J1939Fields.ComponentIdentification["Model"]);
            // The component serial 0x1F is hex and is stored in decimal as "31".
            Assert.Equal("31", data.J1939Fields.ComponentIdentification["Serial Number"]);
        }

    }

    public class DiscoveryTests
    {
        [Fact]
        public void RequestIsBuiltAndReplyParsedWithoutSending()
        {
            var client = new DiscoveryClient();
            client.Init(50000);

            // Init builds the request in a private field, which reflection reads so its bytes can
            // be checked without sending them.
            var request = (List<byte>)typeof(DiscoveryClient).GetField("discoveryRequest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            var sent = new CLDProcessor().CLDGetComponents(request, true, false, true).Single();
            Assert.Equal(18, sent.Command);
            // The root, command 18, wraps one child of command 0 whose data is 1, 0. The two flag
            // sets parse the root and the nested level respectively.
            var inner = new CLDProcessor().CLDGetComponents(sent.Data, false, false, true).Single();
            Assert.Equal(0, inner.Command);
            Assert.Equal(new byte[] { 1, 0 }, inner.Data);

            // The reply child holds the port as a little-endian number followed by a null-padded
            // ASCII serial, inside the same command-18 root.
            var response = new CLDMessage { Command = 1, Data = ByteStuffing.PrimitiveToLittleArray(8016).Concat(System.Text.Encoding.ASCII.GetBytes("SN123\0\0")).ToList() };
            var top = new CLDMessage { Command = 18 };
            top.AddChild(response);
            var endpoint = new IPEndPoint(IPAddress.Loopback, 50000);

            // Calling HandleReceive directly with the serialised reply and a loopback sender
            // stands in for a received datagram.
            var found = (List<NetworkClientProfile>)typeof(DiscoveryClient).GetMethod("HandleReceive", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(client, new object[] { top.Serialise(true), endpoint });

            var profile = found.Single();
            Assert.Equal("SN123", profile.TargetSerialNumber);
            Assert.Equal(8016, profile.TargetCommsPort);
            // The serial loses its null padding. The address joins the sender's IP with the port
            // from the reply, 8016, not the sender's port 50000.
            Assert.Equal("127.0.0.1:8016", profile.FullyQualifiedAddress);
        }
    }
}
