// Stand-in for the ZENDAVIK adapter device: its file store. File transfers (CLD category 14) in the
// layouts of 024's FileTransfer, and the command channel (category 17, 024's SystemCommand) whose
// pipes the device stores. The device runs no commands on this machine: it records each command
// in commands.log in its store and reports it done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Seldelio.ZENDAVIK.DriverSuite.CLDProtocol;
using Seldelio.ZENDAVIK.Support;

namespace Seldelio.ZENDAVIK.Stubs.Device
{
    public partial class Device
    {
        /// <summary>FileTransfer.ProtocolCommands.</summary>
        private const ushort TransferBegin = 0x01;
        private const ushort TransferBeginResponse = 0x02;
        private const ushort TransferData = 0x03;
        private const ushort TransferDataAck = 0x04;
        private const ushort TransferComplete = 0x05;
        private const ushort FileRequest = 0x06;
        private const ushort FileRequestResponse = 0x07;
        private const ushort FileDataRequest = 0x08;
        private const ushort FileData = 0x09;
        private const ushort FileRequestComplete = 0x0A;

        /// <summary>Most file bytes in one FileData message, so it fits one 16384-byte message.</summary>
        private const int MaxFileChunk = 16300;

        /// <summary>SystemCommand.ProtocolCommands.</summary>
        private const ushort ExecuteCommand = 1;
        private const ushort CommandResponse = 2;
        private const ushort ChangeDirectory = 3;
        private const ushort StartPipe = 4;
        private const ushort StartPipeResponse = 5;
        private const ushort WritePipeData = 6;
        private const ushort RequestPipeClose = 7;
        private const ushort PipeClosed = 8;
        private const ushort WatchPipeForCompletion = 9;
        private const ushort DataFrameAckn = 12;

        private int lastPipeId;

        /// <summary>
        /// A file moving to or from the device: its device path, length, MD5 hash and bytes.
        /// </summary>
        private class FileMove
        {
            public string Path;
            public int Length;
            public byte[] Hash;
            public MemoryStream Data;
        }

        private static List<byte> Number(int n, params byte[] more)
        {
            var d = new List<byte>(ByteStuffing.PrimitiveToLittleArray(n));
            d.AddRange(more);
            return d;
        }

        private static string ZeroEndedString(List<byte> d, int start)
        {
            return Encoding.ASCII.GetString(d.Skip(start).TakeWhile(b => b != 0).ToArray());
        }

        private void HandleFileTransfer(Connection c, CLDMessage m)
        {
            List<byte> d = m.Data;
            if (d.Count < 4)
            {
                return;
            }
            int number = BitConverter.ToInt32(d.ToArray(), 0);
            string key = "file" + number;
            FileMove f = c.State.ContainsKey(key) ? (FileMove)c.State[key] : null;
            switch (m.Command)
            {
                case TransferBegin:
                    // Number, flags, length, MD5 hash, path.
                    if (d.Count >= 4 + 1 + 4 + 16 + 1)
                    {
                        f = new FileMove { Length = BitConverter.ToInt32(d.ToArray(), 5), Hash = d.GetRange(9, 16).ToArray(), Path = ZeroEndedString(d, 25), Data = new MemoryStream() };
                        bool ok = f.Path != "" && f.Length >= 0;
                        if (ok)
                        {
                            c.State[key] = f;
                        }
                        c.Send(FileTransferCategory, TransferBeginResponse, Number(number, (byte)(ok ? 0 : 1)));
                    }
                    break;
                case TransferData:
                    if (f != null && d.Count >= 8)
                    {
                        int offset = BitConverter.ToInt32(d.ToArray(), 4);
                        if (offset == f.Data.Length)
                        {
                            int count = Math.Min(d.Count - 8, f.Length - offset);
                            f.Data.Write(d.GetRange(8, count).ToArray(), 0, count);
                        }
                        c.Send(FileTransferCategory, TransferDataAck, Number(number).Concat(ByteStuffing.PrimitiveToLittleArray((int)f.Data.Length)));
                        if (f.Data.Length == f.Length)
                        {
                            c.State.Remove(key);
                            c.Send(FileTransferCategory, TransferComplete, Number(number, StoreFile(f) ? (byte)0 : (byte)1));
                        }
                    }
                    break;
                case FileRequest:
                    {
                        string path = ZeroEndedString(d, 5);
                        string local = LocalPath(path);
                        if (path != "" && File.Exists(local))
                        {
                            byte[] bytes = File.ReadAllBytes(local);
                            f = new FileMove { Path = path, Length = bytes.Length, Data = new MemoryStream(bytes, 0, bytes.Length, false, true) };
                            using (MD5 md5 = MD5.Create())
                            {
                                f.Hash = md5.ComputeHash(bytes);
                            }
                            c.State[key] = f;
                            c.Send(FileTransferCategory, FileRequestResponse, Number(number, 0).Concat(ByteStuffing.PrimitiveToLittleArray(f.Length)).Concat(f.Hash));
                        }
                        else
                        {
                            Console.WriteLine("device: no file " + path);
                            c.Send(FileTransferCategory, FileRequestResponse, Number(number, 1));
                        }
                        break;
                    }
                case FileDataRequest:
                    if (f != null && d.Count >= 12)
                    {
                        int offset = BitConverter.ToInt32(d.ToArray(), 4);
                        int count = Math.Min(Math.Min(BitConverter.ToInt32(d.ToArray(), 8), MaxFileChunk), Math.Max(0, f.Length - offset));
                        c.Send(FileTransferCategory, FileData, Number(number).Concat(ByteStuffing.PrimitiveToLittleArray(offset)).Concat(new ArraySegment<byte>(f.Data.GetBuffer(), offset, count)));
                    }
                    break;
                case FileRequestComplete:
                    if (f != null)
                    {
                        c.State.Remove(key);
                        Console.WriteLine("device: sent " + f.Path + (d.Count > 4 && d[4] == 0 ? "" : " (host reports a bad hash)"));
                    }
                    break;
                default:
                    Console.WriteLine("device: file transfer command " + m.Command + " not handled");
                    break;
            }
        }

        /// <summary>
        /// Keeps a received file in the store when its MD5 hash matches the one announced.
        /// </summary>
        private bool StoreFile(FileMove f)
        {
            byte[] bytes = f.Data.ToArray();
            using (MD5 md5 = MD5.Create())
            {
                if (!md5.ComputeHash(bytes).SequenceEqual(f.Hash))
                {
                    Console.WriteLine("device: " + f.Path + " arrived with a wrong MD5 hash");
                    return false;
                }
            }
            string local = LocalPath(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, bytes);
            Console.WriteLine("device: stored " + f.Path + " (" + bytes.Length + " bytes)");
            return true;
        }

        private void HandleSystemCommand(Connection c, CLDMessage m)
        {
            List<byte> d = m.Data;
            switch (m.Command)
            {
                case ExecuteCommand:
                case ChangeDirectory:
                    // Return code, then the response type (0 exec, 1 change directory).
                    RecordCommand((m.Command == ChangeDirectory ? "cd " : "") + ZeroEndedString(d, 0));
                    c.Send(SystemCommandCategory, CommandResponse, ByteStuffing.PrimitiveToLittleArray(0).Concat(new[] { (byte)(m.Command == ChangeDirectory ? 1 : 0) }));
                    break;
                case StartPipe:
                    {
                        int id;
                        lock (stateLock)
                        {
                            id = ++lastPipeId;
                        }
                        RecordCommand(ZeroEndedString(d, 0) + " < pipe-" + id + ".bin");
                        string local = LocalPath("pipe-" + id + ".bin");
                        File.WriteAllBytes(local, new byte[0]);
                        c.State["pipe"] = id;
                        c.Send(SystemCommandCategory, StartPipeResponse, ByteStuffing.PrimitiveToLittleArray(id));
                        break;
                    }
                case WritePipeData:
                    // Pipe id, frame number, data; every 50th frame is acknowledged.
                    if (d.Count >= 8)
                    {
                        int id = BitConverter.ToInt32(d.ToArray(), 0);
                        int frame = BitConverter.ToInt32(d.ToArray(), 4);
                        using (var fs = new FileStream(LocalPath("pipe-" + id + ".bin"), FileMode.Append))
                        {
                            fs.Write(d.ToArray(), 8, d.Count - 8);
                        }
                        if (frame % 50 == 0)
                        {
                            c.Send(SystemCommandCategory, DataFrameAckn, d.GetRange(0, 8));
                        }
                    }
                    break;
                case WatchPipeForCompletion:
                case RequestPipeClose:
                    if (c.State.ContainsKey("pipe"))
                    {
                        int id = (int)c.State["pipe"];
                        c.State.Remove("pipe");
                        Console.WriteLine("device: pipe " + id + " closed (" + new FileInfo(LocalPath("pipe-" + id + ".bin")).Length + " bytes)");
                        c.Send(SystemCommandCategory, PipeClosed, ByteStuffing.PrimitiveToLittleArray(id));
                    }
                    break;
                default:
                    break;
            }
        }

        private void RecordCommand(string command)
        {
            Console.WriteLine("device: command " + command);
            lock (stateLock)
            {
                File.AppendAllText(Path.Combine(settings.StoreDirectory, "commands.log"), command + Environment.NewLine);
            }
        }
    }
}
