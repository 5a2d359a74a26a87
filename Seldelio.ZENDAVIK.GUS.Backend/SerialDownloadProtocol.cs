/*
 * Drives a serial download session over HID reports, which move through read and write delegates
 * set by Init. InitialBootstrap finds the image vector table in a bootloader image, sends its DCD,
 * patches the table and uploads the whole image, then stores the address that JumpTo sends later.
 * DownloadImage streams further images in chunks to a caller-given address. Each write is a
 * command report followed by one data report, after which the device sends a HAB status report and
 * then an acknowledgement word, which GetCommandAck checks in that order. Progress goes to an
 * optional registered callback.
 */
using Seldelio.ZENDAVIK.Support;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Seldelio.ZENDAVIK.GUS.Backend
{
    class SerialDownloadProtocol
    {
        private class SDPCommand
        {
            public enum Commands : short
            {
                ReadRegister = 0x0101,
                WriteRegister = 0x0202,
                WriteFile = 0x0404,
                ErrorStatus = 0x0505,
                DcdWrite = 0x0A0A,
                JumpAddress = 0x0B0B
            }

            /// <summary>
            /// Builds a HostToDeviceCommand report whose layout is Command, Address, Format,
            /// DataCount, Data, then one zero byte. This order differs from the field declaration
            /// order, so the wire layout is defined here only. Multi-byte fields go through
            /// PrimitiveToBigArray, unlike the image vector table, which uses
            /// PrimitiveToLittleArray.
            /// </summary>
            public HidReport ToReport()
            {
                HidReport report = new HidReport
                {
                    ReportId = (byte)SDPConstants.ReportIdentifiers.HostToDeviceCommand
                };
                List<byte> data = new List<byte>();
                data.AddRange(ByteStuffing.PrimitiveToBigArray(Command));
                data.AddRange(ByteStuffing.PrimitiveToBigArray(Address));
                data.Add(Format);
                data.AddRange(ByteStuffing.PrimitiveToBigArray(DataCount));
                data.AddRange(ByteStuffing.PrimitiveToBigArray(Data));
                data.Add(0x00);

                report.Data = data.ToArray();
                return report;
            }

            public enum Formats : byte
            {
                Format8Bit = 0x08,
                Format16Bit = 0x10,
                Format32Bit = 0x20
            }

            public ushort Command;
            public byte Format;
            public uint Address;
            public uint DataCount;
            public uint Data;
        }

        /// <summary>
        /// Step, in bytes, between the candidate table positions that InitialBootstrap scans.
        /// </summary>
        private const uint IVT_BOUNDARY_ALIGNMENT = 0x100u;
        private const uint IMX6_IVT_HEADER_1 = 0x402000D1u;
        private const uint IMX6_IVT_HEADER_2 = 0x412000D1u;
        private const uint IMX6_ARCH_TYPE_BITS = 32u;
        /// <summary>
        /// Bytes per word, used to turn byte offsets into indexes of the uint array.
        /// </summary>
        private const uint IMX6_ARCH_TYPE_BYTES = 4u;
        private const uint DCD_NULL_ADDR = 0x00;
        private const byte IMX6_DCD_HEADER_TAG = 0xD2;
        /// <summary>
        /// Largest DCD length, in bytes, that InitialBootstrap will send.
        /// </summary>
        private const uint IMX6_DCD_MAX_SIZE = 1768u;
        /// <summary>
        /// Destination address carried by the DcdWrite command.
        /// </summary>
        private const uint IMX6_IRAM_FREE_SPACE = 0x910000;
        private const int IMX6_DATA_FILE_XFER_WAIT_TIME_ms = 10;
        /// <summary>
        /// Chunk size of 2 MiB (2097152 bytes), which is also the size of the single buffer
        /// DownloadImage allocates per call.
        /// </summary>
        private const int MAX_DOWNLOAD_IMG_PACKET_SIZE = 2 * 1024 * 1024;
        /// <summary>
        /// Set only when InitialBootstrap succeeds. Until then it is 0, and JumpTo() sends whatever
        /// value it holds.
        /// </summary>
        private uint jumpAddress;

        /// <summary>
        /// Target description for DownloadImage, which reads PhysicalAddress as the device address
        /// of the stream's first byte.
        /// </summary>
        internal class ImageParameters
        {
            internal enum MemorySection : int
            {
                Application = 0xAA,
                CSF = 0xCC,
                DCD = 0xEE,
                Other = 0x00
            }

            internal uint PhysicalAddress;
            internal bool HasFlashHeader;
            internal MemorySection LoadSection;
            internal MemorySection SetSection;

            internal ImageParameters()
            {
                LoadSection = MemorySection.Other;
                SetSection = MemorySection.Other;
            }
        }

        /// <summary>
        /// Reads data from the USB device.
        /// </summary>
        /// <param name="maxLen">The maxium buffer size.</param>
        /// <returns>A <see cref="HidReport"/> object.</returns>
        internal delegate HidReport ReadReportDelegate(int maxLen);
        private ReadReportDelegate ReadReport;

        /// <summary>
        /// Writes data to the USB device.
        /// </summary>
        /// <param name="report">The size of the report.</param>
        /// <returns>0 on success.</returns>
        internal delegate int WriteReportDelegate(HidReport report);
        private WriteReportDelegate WriteReport;

        /// <summary>
        /// Used to notify of progress change.
        /// </summary>
        /// <param name="percentageComplete">The percentage complete.</param>
        internal delegate void ProgressNotificationDelegate(int percentageComplete);
        private ProgressNotificationDelegate NotifyProgressProxy;

        /// <summary>
        /// Copy the <seealso cref="ReadReport"/> and <seealso cref="WriteReport"/> methods.
        /// </summary>
        /// <param name="readReport">Used to call the ReadReport method as a paramater.</param>
        /// <param name="writeReport">Used to call the WriteReport method as a paramater.</param>
        public void Init(ReadReportDelegate readReport, WriteReportDelegate writeReport)
        {
            // Every send and receive path calls these delegates without a null check, so Init must
            // run before InitialBootstrap, DownloadImage or JumpTo.
            this.ReadReport = readReport;
            this.WriteReport = writeReport;
        }

        internal void RegisterProgressNotification(ProgressNotificationDelegate deleg)
        {
            // Replaces any earlier callback. Passing null turns progress off, because
            // NotifyProgress checks for null.
            this.NotifyProgressProxy = deleg;
        }

        private void NotifyProgress(int percentage)
        {
            if (this.NotifyProgressProxy != null)
            {
                this.NotifyProgressProxy(percentage);
            }
        }

        /// <summary>
        /// Reads the stream in chunks of up to 2 MiB and sends each chunk as its own WriteFile
        /// transfer until Read returns 0. It returns 0 on success, -2 for a null stream or a zero
        /// len, and -70 when any transfer fails.
        /// </summary>
        public int DownloadImage(System.IO.Stream imageStream, int len, ImageParameters parameters)
        {
            int ret = -1;
            if (imageStream != null && len != 0)
            {
                // The same buffer is reused for every chunk, and only the first numBytesRead bytes
                // are sent.
                byte[] data = new byte[MAX_DOWNLOAD_IMG_PACKET_SIZE];
                int numBytesRead = 0;
                int totalBytesWritten = 0;
                int totalBytesTransferred = 0;
                int totalPercent = 0;

                do
                {
                    // Read from the binary file on the disk
                    numBytesRead = imageStream.Read(data, 0, MAX_DOWNLOAD_IMG_PACKET_SIZE);
                    if (numBytesRead != 0)
                    {
                        // If we successfully read data then transfer it to the target
                        ret = TransferDataPayload(data.SubArray(0, numBytesRead), parameters.PhysicalAddress + (uint)totalBytesWritten);
                        if (ret != 0)
                        {
                            // Any nonzero transfer result becomes -70 and ends the loop at once.
                            ret = -70; // NOT_CONNECTED
                            InternalEventLog.AddEntry("Failed to download image to target: " + ret,
                                    InternalEventLog.InternalEventLogEntry.EntryArea.Framework, InternalEventLog.InternalEventLogEntry.EntryType.Error);
                            break;
                        }

                        totalBytesTransferred += numBytesRead;
                        // len only scales the percentage and never limits reading. For example, 2
                        // MiB sent of a 5 MiB len gives 40.
                        totalPercent = (int)(totalBytesTransferred * 100.0 / len);
                        this.NotifyProgress(totalPercent);
                    }

                    // keep track of where we are in the binary file so we can transfer it to the target
                    totalBytesWritten += numBytesRead;
                } while (numBytesRead > 0);

                // ret holds the last transfer's result. If the first Read returns 0, no transfer
                // runs and ret stays -1, so the call ends with -70.
                if (ret != 0)
                {
                    ret = -70; // NOT_CONNECTED
                    InternalEventLog.AddEntry("Something went wrong when downloading to the target: " + ret,
                            InternalEventLog.InternalEventLogEntry.EntryArea.Framework, InternalEventLog.InternalEventLogEntry.EntryType.Error);
                }
            }
            else
            {
                ret = -2;
            }

            return ret;
        }

        /// <summary>
        /// Locates the image vector table, reads the boot data and DCD it points to, sends the DCD,
        /// clears the table's DCD pointer inside bootloaderImage, and uploads the whole image. Only
        /// an image with a zero plugin flag and a valid DCD gets through. Codes: -2 null image, -22
        /// word conversion failed, -61 no table found, -70 connection lost, -1 any other rejection.
        /// </summary>
        public int InitialBootstrap(byte[] bootloaderImage)
        {
            int err = -1;
            if (bootloaderImage != null)
            {
                ImageVectorTable ivt = new ImageVectorTable();
                BootData bootData = new BootData();
                int length = bootloaderImage.Length;
                uint[] bootloaderImageInt32 = null;
                // The image is viewed as little-endian words, and all later offsets index this
                // word array.
                int result = ByteStuffing.ByteArrayToUIntArray(ref bootloaderImage, ref bootloaderImageInt32, ByteStuffing.Endian.LittleEndian);

                if (result == 0)
                {
                    bool ivtFound = false;
                    uint index;
                    // Find the IVT in the binary file
                    for (index = 0; index < length; index += IVT_BOUNDARY_ALIGNMENT)
                    {
                        // index is a byte offset that steps by 0x100. Dividing it by 4 gives the
                        // word to test, so byte 0x400 is word 0x100. A word matching either header
                        // constant counts as the table.
                        uint addr = index / IMX6_ARCH_TYPE_BYTES;
                        if (bootloaderImageInt32[addr] == IMX6_IVT_HEADER_1 ||
                            bootloaderImageInt32[addr] == IMX6_IVT_HEADER_2)
                        {
                            // Breaking here leaves index at the table's byte offset, which every
                            // later offset calculation starts from.
                            ivtFound = true;
                            break;
                        }
                    }

                    // Did we find the IVT in the bootloader image?
                    if (ivtFound)
                    {
                        // Copy the IVT table data into my struct
                        ivt.FromArray(bootloaderImageInt32.ToList().GetRange((int)(index / IMX6_ARCH_TYPE_BYTES), ImageVectorTable.NUM_ELEMENTS).ToArray());

                        // Copy the bootdata into my struct
                        bootData.FromArray(bootloaderImageInt32.ToList().GetRange(
                            (int)(index / IMX6_ARCH_TYPE_BYTES + (ivt.BootData - ivt.SelfAddr) / IMX6_ARCH_TYPE_BYTES), 3).ToArray());

                        // The boot data was read as three words located (BootData - SelfAddr) / 4
                        // words past the table. For example, SelfAddr 0x1000 and BootData 0x1020
                        // put it 8 words after the table.
                        if (bootData.PluginFlag == 0)
                        {
                            // If we have a DCD then
                            if (ivt.DcdAddress != DCD_NULL_ADDR)
                            {
                                // The DCD is found the same way as the boot data. With the table
                                // at byte 0x400 (word 0x100) and DcdAddress - SelfAddr = 0x2C, the
                                // header sits at word 0x100 + 11 = 0x10B.
                                uint dcdAddress = index / IMX6_ARCH_TYPE_BYTES + (ivt.DcdAddress - ivt.SelfAddr) / IMX6_ARCH_TYPE_BYTES;
                                DCDHeader dcdHeader = new DCDHeader();
                                // The header word is byte-swapped before FromUInt splits out Tag
                                // and Length.
                                dcdHeader.FromUInt(ByteStuffing.UIntEndianSwap(bootloaderImageInt32[dcdAddress]));
                                if (dcdHeader.Tag == IMX6_DCD_HEADER_TAG)
                                {
                                    if (dcdHeader.Length <= IMX6_DCD_MAX_SIZE)
                                    {
                                        // The block starts with the header word itself and spans
                                        // Length / 4 words. For example, a Length of 0x1F0 sends
                                        // 124 words.
                                        err = this.WriteDCD(bootloaderImageInt32.SubArray((int)dcdAddress, (int)dcdHeader.Length / 4));
                                        if (err == 0)
                                        {
                                            // This is the device address of the image's first
                                            // byte: the table's own address minus its byte offset.
                                            // SelfAddr 0x1400 with the table at byte 0x400 gives
                                            // 0x1000.
                                            uint offsetAddress = ivt.SelfAddr - index;

                                            ivt.DcdAddress = 0; // i know this is a little tricky & sneaky...
                                            // The DCD has already gone out through WriteDCD, so
                                            // the table written back here carries a null DCD
                                            // pointer. This writes into the caller's
                                            // bootloaderImage array, which remains changed after
                                            // the call returns.
                                            ivt.UpdateParent(ref bootloaderImage, (int)index);
                                            // The whole image goes in a single WriteFile transfer,
                                            // without chunking.
                                            err = this.TransferDataPayload(bootloaderImage, offsetAddress);
                                            // Progress is reported as 100 whether or not the
                                            // transfer succeeded.
                                            this.NotifyProgress(100);
                                            if (err == 0)
                                            {
                                                // The stored jump target is the table's own address.
                                                jumpAddress = ivt.SelfAddr;
                                            }
                                            else if (err == -70)
                                            {
                                                err = -70; // NOT_CONNECTED
                                            }
                                            else // swallow error
                                            {
                                                // Any failure code other than -70, such as the -22
                                                // from a failed command write, is reported as -1.
                                                err = -1;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        err = -1;
                                    }
                                }
                                else
                                {
                                    err = -1;
                                }
                            }
                            else
                            {
                                // An image with no DCD is rejected; this path requires one.
                                err = -1;
                            }
                        }
                        else
                        {
                            err = -1;
                        }
                    }
                    else
                    {
                        // No word at any 0x100-byte step matched a header constant.
                        err = -61;
                    }
                }
                else
                {
                    // -22 means the byte array could not be converted into words.
                    err = -22;
                }
            }
            else
            {
                err = -2;
            }
            return err;
        }

        /// <summary>
        /// Sends a DcdWrite command with DataCount set to the DCD's byte length, then sends the
        /// whole DCD in one data report and waits for the ROMWrite acknowledgement. It returns -1
        /// if the command write fails, -70 if the data write or the acknowledgement fails, and 0
        /// otherwise.
        /// </summary>
        private int WriteDCD(uint[] dcd)
        {
            int err = -22;
            SDPCommand cmd = new SDPCommand
            {
                Command = (ushort)SDPCommand.Commands.DcdWrite,
                Format = 0,
                Data = 0,
                Address = IMX6_IRAM_FREE_SPACE,
            };

            byte[] dcdBytes = null;
            // The words are turned back into little-endian bytes, so DataCount is four times the
            // word count.
            ByteStuffing.UIntArrayToByteArray(ref dcd, ref dcdBytes, ByteStuffing.Endian.LittleEndian);
            cmd.DataCount = (uint)dcdBytes.Length;
            err = this.SendCommand(cmd);

            if (err == 0)
            {
                err = this.SendData(dcdBytes);
                if (err == 0)
                {
                    // Check status from iMX of whether DCD command was successfully processed
                    if (this.GetCommandAck(SDPConstants.CommandAcknowledgements.ROMWrite) != 0)
                    {
                        err = -70; // NOT_CONNECTED
                        InternalEventLog.AddEntry("Failed to get iMX response.",
                            InternalEventLog.InternalEventLogEntry.EntryArea.Framework, InternalEventLog.InternalEventLogEntry.EntryType.Error);
                    }
                }   // Handle sending SDP data
                else
                {
                    err = -70; // NOT_CONNECTED
                    InternalEventLog.AddEntry("Failed to send SDP data: " + err,
                        InternalEventLog.InternalEventLogEntry.EntryArea.Framework, InternalEventLog.InternalEventLogEntry.EntryType.Error);
                }
            }   // Handle sending SDP Command
            else
            {
                err = -1;
                InternalEventLog.AddEntry("Failed to send SDP command: " + err,
                    InternalEventLog.InternalEventLogEntry.EntryArea.Framework, InternalEventLog.InternalEventLogEntry.EntryType.Error);
            }

            return err;
        }


        /// <summary>
        /// Returns 0 or -22 and discards the specific code from WriteReport.
        /// </summary>
        private int SendCommand(SDPCommand cmd)
        {
            int err = -22;
            HidReport report = cmd.ToReport();
            if (this.WriteReport(report) == 0)
            {
                err = 0;
            }

            return err;
        }

        /// <summary>
        /// Unlike SendCommand, this passes WriteReport's return code through unchanged.
        /// </summary>
        private int SendData(byte[] data)
        {
            HidReport report = new HidReport();
            report.ReportId = (byte)SDPConstants.ReportIdentifiers.HostToDeviceData;
            report.Data = data;

            return this.WriteReport(report);
        }

        /// <summary>
        /// Sends a WriteFile command for data.Length bytes at address, then the data report, then
        /// checks for the ROMStatus acknowledgement. It returns -22 if the command write fails, the
        /// WriteReport code if the data write fails, and -70 if the acknowledgement fails.
        /// </summary>
        private int TransferDataPayload(byte[] data, uint address)
        {
            int err = -22;
            SDPCommand cmd = new SDPCommand();
            cmd.Command = (ushort)SDPCommand.Commands.WriteFile;
            cmd.Format = 0;
            cmd.Data = 0;
            cmd.DataCount = (uint)data.Length;
            cmd.Address = address;

            err = this.SendCommand(cmd);
            if (err == 0)
            {
                // Waits 10 ms between the command report and the data report.
                Thread.Sleep(IMX6_DATA_FILE_XFER_WAIT_TIME_ms);
                err = this.SendData(data);
                if (err == 0)
                {
                    err = this.GetCommandAck(SDPConstants.CommandAcknowledgements.ROMStatus);
                    if (err != 0)
                    {
                        err = -70; // NOT_CONNECTED
                    }
                }
            }
            return err;
        }

        public void Test()
        {
            this.GetCommandAck(SDPConstants.CommandAcknowledgements.ROMStatus);
        }

        /// <summary>
        /// Reads two reports in order: a HAB status report checked by ValidateHABType, then the
        /// acknowledgement report. It returns 0 only if the second report decodes to ack, and -61
        /// if either report is missing, shorter than four bytes or does not match. Skipping the HAB
        /// read would make the status report be taken as the acknowledgement.
        /// </summary>
        private int GetCommandAck(SDPConstants.CommandAcknowledgements ack)
        {
            int err = -61;
            if (this.ValidateHABType())
            {
                // 4000 is the maximum data size handed to the read delegate.
                HidReport report = ReadReport(4000);
                if (report != null)
                {
                    if (report.Data.Length >= 4)
                    {
                        uint response = ByteStuffing.LittleArrayToPrimitive(report.Data.ToList(), typeof(uint));
                        if ((uint)ack == response)
                        {
                            err = 0;
                        }
                    }
                }
            }

            return err;
        }

        private uint GetErrorResponse()
        {
            SDPCommand cmd = new SDPCommand();
            cmd.Command = (ushort)SDPCommand.Commands.ErrorStatus;
            cmd.Format = 0;
            cmd.Data = 0;
            cmd.DataCount = 0;
            cmd.Address = 0;

            SendCommand(cmd);

            if (this.ValidateHABType())
            {
                HidReport report = ReadReport(4000);
                if (report != null)
                {
                    if (report.Data.Length >= 4)
                    {
                        return ByteStuffing.LittleArrayToPrimitive(report.Data.ToList(), typeof(uint));
                    }
                }
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// Consumes one report and returns true if its first word decodes to either HAB value. This
        /// confirms a status report arrived but accepts both the enabled and disabled states alike.
        /// </summary>
        private bool ValidateHABType()
        {
            bool result = false;

            // Check status from iMX of whether if High Assurance Boot is enabled/disabled
            HidReport response = ReadReport(4000);
            if (response != null)
            {
                if (response.Data.Length >= 4)
                {
                    uint habValue = ByteStuffing.LittleArrayToPrimitive(response.Data.ToList(), typeof(uint));
                    if (habValue == (uint)SDPConstants.HABValues.HighAssuranceBootDisabled ||
                        habValue == (uint)SDPConstants.HABValues.HighAssuranceBootEnabled)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        public int JumpTo()
        {
            // Uses the address stored by the last successful InitialBootstrap, or 0 if there was
            // none.
            return JumpTo(this.jumpAddress);
        }

        /// <summary>
        /// Sends a JumpAddress command with no data report and no acknowledgement read. It returns
        /// SendCommand's 0 or -22, and reports 100 percent progress even on failure.
        /// </summary>
        public int JumpTo(uint address)
        {
            SDPCommand cmd = new SDPCommand();
            cmd.Command = (ushort)SDPCommand.Commands.JumpAddress;
            cmd.Format = 0;
            cmd.Data = 0;
            cmd.DataCount = 0;
            cmd.Address = address;

            int err = this.SendCommand(cmd);
            this.NotifyProgress(100);
            return err;
        }
    }
}
