using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.GUS.Backend;
using Seldelio.ZENDAVIK.Software.Secure;
using Xunit;
using Element = Seldelio.ZENDAVIK.Software.Secure.TargetSoftwarePackage.UpdateSequence.SequenceElement;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The test's own i.MX boot ROM over HID reports: a command report (id 1), then for DCD and
    /// file writes the data report (id 2), answered by the HAB status (id 3) and the ROM's
    /// acknowledgement (id 4). Written data lands in a memory map by address.
    /// </summary>
    internal class FakeImxRom
    {
        public readonly List<(ushort Command, uint Address, uint Count)> Commands = new List<(ushort, uint, uint)>();
        public readonly Dictionary<uint, byte[]> Memory = new Dictionary<uint, byte[]>();
        public uint? JumpedTo;
        public bool RejectFileWrites;
        private readonly Queue<HidReport> responses = new Queue<HidReport>();

        public int Write(HidReport report)
        {
            if (report.ReportId == 1)
            {
                byte[] d = report.Data;
                ushort command = (ushort)((d[0] << 8) | d[1]);
                uint address = (uint)((d[2] << 24) | (d[3] << 16) | (d[4] << 8) | d[5]);
                uint count = (uint)((d[7] << 24) | (d[8] << 16) | (d[9] << 8) | d[10]);
                Commands.Add((command, address, count));
                if (command == 0x0B0B)
                {
                    JumpedTo = address;
                }
            }
            else if (report.ReportId == 2)
            {
                var last = Commands.Last();
                Memory[last.Address] = report.Data.ToArray();
                uint ack = last.Command == 0x0A0A ? 0x128A8A12u : (RejectFileWrites ? 0x12345678u : 0x88888888u);
                responses.Enqueue(new HidReport { ReportId = 3, Data = BitConverter.GetBytes(0x56787856u) });
                responses.Enqueue(new HidReport { ReportId = 4, Data = BitConverter.GetBytes(ack) });
            }
            return 0;
        }

        public HidReport Read(int maxLen)
        {
            return responses.Count > 0 ? responses.Dequeue() : null;
        }
    }

    public class GusBackendTests
    {
        private const uint SELF_ADDR = 0x877FF400;

        /// <summary>
        /// A 4 KiB bootloader with its vector table at 0x400, boot data at +0x20 and a 32-byte DCD
        /// at +0x40, the layout the i.MX6 ROM reads.
        /// </summary>
        private static byte[] MakeBootloader()
        {
            var image = new byte[0x1000];
            new Random(3).NextBytes(image);
            uint[] ivt = { 0x402000D1, 0x87800000, 0, SELF_ADDR + 0x40, SELF_ADDR + 0x20, SELF_ADDR, 0, 0 };
            for (int i = 0; i < ivt.Length; i++)
                BitConverter.GetBytes(ivt[i]).CopyTo(image, 0x400 + i * 4);
            uint[] bootData = { SELF_ADDR - 0x400, 0x1000, 0 };
            for (int i = 0; i < bootData.Length; i++)
                BitConverter.GetBytes(bootData[i]).CopyTo(image, 0x420 + i * 4);
            new byte[] { 0xD2, 0x00, 0x20, 0x40 }.CopyTo(image, 0x440);
            return image;
        }

        [Fact]
        public void Stage1BootstrapsTheTargetOverSerialDownload()
        {
            var rom = new FakeImxRom();
            var sdp = new SerialDownloadProtocol();
            sdp.Init(rom.Read, rom.Write);
            byte[] image = MakeBootloader();
            byte[] original = image.ToArray();

            Assert.Equal(0, sdp.InitialBootstrap(image));
            // The DCD goes to free IRAM first, then the image to its load address with the
            // table's DCD pointer cleared so the ROM does not apply it twice.
            Assert.Equal((ushort)0x0A0A, rom.Commands[0].Command);
            Assert.Equal(0x910000u, rom.Commands[0].Address);
            Assert.Equal(original.Skip(0x440).Take(32), rom.Memory[0x910000]);
            byte[] sent = rom.Memory[SELF_ADDR - 0x400];
            Assert.Equal(0u, BitConverter.ToUInt32(sent, 0x40C));
            Assert.Equal(original.Take(0x40C), sent.Take(0x40C));
            Assert.Equal(original.Skip(0x410), sent.Skip(0x410));

            byte[] dtb = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            Assert.Equal(0, sdp.DownloadImage(new MemoryStream(dtb), dtb.Length,
                new SerialDownloadProtocol.ImageParameters { PhysicalAddress = 0x83000000 }));
            Assert.Equal(dtb, rom.Memory[0x83000000]);

            Assert.Equal(0, sdp.JumpTo());
            Assert.Equal(SELF_ADDR, rom.JumpedTo);
        }

        [Fact]
        public void RejectedImageWriteIsReportedAsNotConnected()
        {
            var rom = new FakeImxRom { RejectFileWrites = true };
            var sdp = new SerialDownloadProtocol();
            sdp.Init(rom.Read, rom.Write);

            Assert.Equal(-70, sdp.InitialBootstrap(MakeBootloader()));
            Assert.Equal(-70, sdp.DownloadImage(new MemoryStream(new byte[10]), 10,
                new SerialDownloadProtocol.ImageParameters { PhysicalAddress = 0x83000000 }));
        }

        [Fact]
        public void VectorTableIsNotWrittenPastTheImageEnd()
        {
            var ivt = new ImageVectorTable { IvtHeader = 0x402000D1 };
            var image = new byte[0x100];
            ivt.UpdateParent(ref image, 0xF0);
            Assert.All(image, b => Assert.Equal(0, b));
            ivt.UpdateParent(ref image, 0xE0);
            Assert.Equal(0x402000D1u, BitConverter.ToUInt32(image, 0xE0));
        }
    }

    /// <summary>
    /// The test's own update-mode target behind the libucc stand-in (stubs/libucc, which carries
    /// USB bulk transfers over loopback TCP as an int32 little-endian length and the bytes): it
    /// answers the system commands (17) and file transfers (14) of the update environment.
    /// </summary>
    internal sealed class FakeUpdateTarget : IDisposable
    {
        public readonly List<string> Commands = new List<string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<byte> Piped = new List<byte>();
        public int LoseFrame;
        private int nextFrame = 1;
        private bool lost;
        /// <summary>Return code for a command; null leaves the command unanswered.</summary>
        public Func<string, int?> ReturnCode = c => 0;
        /// <summary>False leaves a finished pipe unreported.</summary>
        public bool PipeCloses = true;
        public readonly int Port;
        private readonly TcpListener listener;
        private NetworkStream stream;
        private readonly Dictionary<int, (string Path, int Length, List<byte> Data)> transfers = new Dictionary<int, (string, int, List<byte>)>();

        public FakeUpdateTarget()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    stream = client.GetStream();
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        byte[] message = reader.ReadBytes(reader.ReadInt32());
                        foreach (CLDMessage root in new CLDProcessor().CLDGetComponents(message.ToList(), true, false, true))
                        {
                            foreach (CLDMessage m in new CLDProcessor().CLDGetComponents(root.Data, false, false, true))
                            {
                                if (root.Command == 17)
                                    SystemCommand(m);
                                else if (root.Command == 14)
                                    FileTransfer(m);
                            }
                        }
                    }
                }
            }
            catch
            {
                // The host shut the link down.
            }
        }

        private static string Text(List<byte> data, int offset)
        {
            return Encoding.ASCII.GetString(data.Skip(offset).TakeWhile(b => b != 0).ToArray());
        }

        private static byte[] Int(int v)
        {
            return BitConverter.GetBytes(v);
        }

        private void SystemCommand(CLDMessage m)
        {
            switch (m.Command)
            {
                case 1: // execute
                case 3: // change directory
                    string command = (m.Command == 3 ? "cd " : "") + Text(m.Data, 0);
                    lock (Commands)
                        Commands.Add(command);
                    int? rc = ReturnCode(command);
                    if (rc.HasValue)
                        Send(17, 2, Int(rc.Value).Concat(new byte[] { (byte)(m.Command == 3 ? 1 : 0) }));
                    break;
                case 4: // start pipe
                    lock (Commands)
                        Commands.Add("pipe " + Text(m.Data, 0));
                    Send(17, 5, Int(7));
                    break;
                case 6: // pipe data: id, frame number, payload
                    // Frames are taken in order only; LoseFrame is dropped the first time. At
                    // every 50th frame, where the host waits, a lost frame is asked for again
                    // before the acknowledgement.
                    int frame = BitConverter.ToInt32(m.Data.ToArray(), 4);
                    if (frame == LoseFrame && !lost)
                        lost = true;
                    else if (frame == nextFrame)
                    {
                        Piped.AddRange(m.Data.Skip(8));
                        nextFrame++;
                    }
                    if (frame % 50 == 0)
                    {
                        if (frame >= nextFrame)
                            Send(17, 11, Int(7).Concat(Int(nextFrame)));
                        Send(17, 12, m.Data.Take(8));
                    }
                    break;
                case 9: // watch for completion
                    if (PipeCloses)
                        Send(17, 8, Int(7));
                    break;
            }
        }

        private void FileTransfer(CLDMessage m)
        {
            int number = BitConverter.ToInt32(m.Data.ToArray(), 0);
            switch (m.Command)
            {
                case 1: // begin: number, flags, length, MD5, path
                    transfers[number] = (Text(m.Data, 25), BitConverter.ToInt32(m.Data.ToArray(), 5), new List<byte>());
                    Send(14, 2, Int(number).Concat(new byte[] { 0 }));
                    break;
                case 3: // data: number, offset, bytes
                    var t = transfers[number];
                    t.Data.AddRange(m.Data.Skip(8));
                    Send(14, 4, Int(number).Concat(Int(t.Data.Count)));
                    if (t.Data.Count == t.Length)
                    {
                        Files[t.Path] = t.Data.ToArray();
                        Send(14, 5, Int(number).Concat(new byte[] { 0 }));
                    }
                    break;
            }
        }

        private void Send(ushort root, ushort command, IEnumerable<byte> data)
        {
            var message = new CLDMessage { Command = root };
            message.AddChild(new CLDMessage { Command = command, Data = data.ToList() });
            byte[] frame = message.Serialise(true).ToArray();
            lock (listener)
            {
                stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                stream.Write(frame, 0, frame.Length);
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// The update provider sets the static protocol handlers and the libucc link address that the
    /// in-process driver service also uses, so its test runs alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition("UpdateTarget", DisableParallelization = true)]
    public class UpdateTargetCollection
    {
    }

    /// <summary>
    /// Stage 2 through CoreUpdateProvider over the libucc stand-in, which the test project puts
    /// beside libuccm.dll.
    /// </summary>
    [Collection("UpdateTarget")]
    public class CoreUpdateProviderTests
    {
        private static bool Run(CoreUpdateProvider cup, Element e, Dictionary<string, object> variables, List<string> conditions, CoreUpdateProvider.AcquireFileFromPackageDelegate files)
        {
            Task<bool> step = Task.Run(() => cup.PerformInstruction(e, files, variables, conditions));
            Assert.True(step.Wait(20000), "step " + e.UpdateAction + " did not finish");
            return step.Result;
        }

        [Fact]
        public void Stage2RunsTheUpdateSequenceOnTheTarget()
        {
            using (var target = new FakeUpdateTarget())
            {
                Environment.SetEnvironmentVariable("LIBUCC_DEVICE", "127.0.0.1:" + target.Port);
                target.ReturnCode = c => c == "sleep 600" ? (int?)null : c == "flash-core" ? 3 : 0;
                var cup = new CoreUpdateProvider();
                try
                {
                    Assert.Equal(0, cup.Init("{801af112-1ced-4875-beab-7bf95dbde4a8}"));
                    cup.SetTargetConnected(true);

                    byte[] config = Encoding.ASCII.GetBytes("<config>" + new string('x', 3000) + "</config>");
                    // 52 frames of the 16300-byte lump; frame 48 is lost once and sent again.
                    byte[] rootfs = Enumerable.Range(0, 51 * 16300 + 1000).Select(i => (byte)(i * 13)).ToArray();
                    target.LoseFrame = 48;
                    var variables = new Dictionary<string, object> { { "$configFile", new MemoryStream(config) } };
                    var conditions = new List<string> { "KeepData" };
                    CoreUpdateProvider.AcquireFileFromPackageDelegate files = name => name == "rootfs.img" ? new MemoryStream(rootfs) : name == "small.img" ? new MemoryStream(new byte[1000]) : null;

                    Assert.True(Run(cup, new Element { UpdateAction = Element.ActionUpdate.ChangeDirectory, Directory = "/tmp", Timeout = 5000 }, variables, conditions, files), "ChangeDirectory");
                    // The condition property is set, so the alternative command goes out, and its
                    // return code is the one expected.
                    Assert.True(Run(cup, new Element { UpdateAction = Element.ActionUpdate.Command, Command = "flash-all", ConditionProperty = "KeepData", ConditionCommand = "flash-core", ExpectedReturnCode = 3, Timeout = 5000 }, variables, conditions, files), "Command");
                    // An unexpected return code fails the step unless it is ignored.
                    Assert.False(Run(cup, new Element { UpdateAction = Element.ActionUpdate.Command, Command = "sync", ExpectedReturnCode = 1, Timeout = 5000 }, variables, conditions, files), "Command");
                    Assert.True(Run(cup, new Element { UpdateAction = Element.ActionUpdate.Command, Command = "sync", ExpectedReturnCode = 1, IgnoreReturnCode = true, Timeout = 5000 }, variables, conditions, files), "Command");
                    Assert.True(Run(cup, new Element { UpdateAction = Element.ActionUpdate.FileTransfer, LocalFile = "$configFile", TargetDirectory = "/etc", TargetFileName = "config.xml" }, variables, conditions, files), "FileTransfer");
                    Assert.True(Run(cup, new Element { UpdateAction = Element.ActionUpdate.PipeFile, LocalFile = "rootfs.img", Command = "dd of=/dev/mmcblk0p2" }, variables, conditions, files), "PipeFile");
                    // A file the package lacks fails its step.
                    Assert.False(Run(cup, new Element { UpdateAction = Element.ActionUpdate.FileTransfer, LocalFile = "missing.img" }, variables, conditions, files), "FileTransfer");

                    Assert.Equal(new[] { "cd /tmp", "flash-core", "sync", "sync", "pipe dd of=/dev/mmcblk0p2" }, target.Commands);
                    Assert.Equal(config, target.Files.Single().Value);
                    Assert.Equal(rootfs, target.Piped);

                    // A pipe the target never reports closed fails its step when the wait runs out.
                    target.PipeCloses = false;
                    Assert.False(Run(cup, new Element { UpdateAction = Element.ActionUpdate.PipeFile, LocalFile = "small.img", Command = "dd of=/dev/null" }, variables, conditions, files), "PipeFile");

                    // A command the target never answers waits until the step is cancelled.
                    Task<bool> hung = Task.Run(() => cup.PerformInstruction(new Element { UpdateAction = Element.ActionUpdate.Command, Command = "sleep 600" }, files, variables, conditions));
                    Assert.False(hung.Wait(500));
                    cup.CancelCurrentInstruction();
                    Assert.True(hung.Wait(5000));
                }
                finally
                {
                    cup.Shutdown();
                }
            }
        }
    }
}
