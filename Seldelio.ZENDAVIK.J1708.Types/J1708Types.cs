namespace Seldelio.ZENDAVIK.J1708.Types
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// J1708 types.
    /// </summary>
    public class J1708Types
    {
        /// <summary>
        /// J1708 message.
        /// </summary>
        public class J1708Message
        {
            /// <summary>
            /// Gets the length.
            /// </summary>
            /// <value>
            /// The length.
            /// </value>
            public int Length
            {
                get
                {
                    // Counts payload bytes only, excluding the identifier and checksum; nothing
                    // here enforces MaxDataSize.
                    return this.Data.Count;
                }
            }

            /// <summary>
            /// Max packet size.
            /// </summary>
            public const int MaxDataSize = 28;

            /// <summary>
            /// Gets or sets the timestamp.
            /// </summary>
            /// <value>
            /// The timestamp.
            /// </value>
            public uint Timestamp { get; set; }

            /// <summary>
            /// Gets or sets the message identifier.
            /// </summary>
            /// <value>
            /// The message identifier.
            /// </value>
            public byte MessageIdentifier { get; set; }

            /// <summary>
            /// Gets or sets the checksum.
            /// </summary>
            /// <value>
            /// The checksum.
            /// </value>
            public byte Checksum { get; set; }

            /// <summary>
            /// Gets or sets the data.
            /// </summary>
            /// <value>
            /// The data.
            /// </value>
            public List<byte> Data { get; set; }

            /// <summary>
            /// Gets or sets the priority.
            /// </summary>
            /// <value>
            /// The priority.
            /// </value>
            public Byte Priority { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is RP1210 echoed.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is RP1210 echoed; otherwise, <c>false</c>.
            /// </value>
            public Boolean IsRP1210Echoed { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="J1708Message"/> class.
            /// </summary>
            public J1708Message()
            {
                this.Data = new List<byte>();
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="J1708Message"/> class.
            /// </summary>
            /// <param name="msg">The msg.</param>
            public J1708Message(J1708Message msg)
            {
                this.Priority = msg.Priority;
                this.MessageIdentifier = msg.MessageIdentifier;
                this.Checksum = msg.Checksum;
                this.Timestamp = msg.Timestamp;
                this.IsRP1210Echoed = msg.IsRP1210Echoed;
                // Copies the payload so that edits to one message do not show through in the
                // other.
                this.Data = new List<byte>(msg.Data);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="J1708Message"/> class.
            /// </summary>
            /// <param name="raw">The raw.</param>
            public J1708Message(List<byte> raw)
            {
                this.Deserialise(raw);
            }

            /// <summary>
            /// Serialises this instance.
            /// </summary>
            public List<byte> Serialise()
            {
                // Wire layout is identifier, payload, checksum, the same order Deserialise
                // expects, so a round trip preserves all three. Priority, Timestamp and the echo
                // flag are not carried in the raw bytes.
                List<byte> data = new List<byte> { this.MessageIdentifier };
                data.AddRange(this.Data);
                // The stored Checksum is written as is, not recalculated, so call
                // CalculateChecksum first if the payload changed.
                data.Add(this.Checksum);
                return data;
            }

            /// <summary>
            /// Deserialises the specified raw.
            /// </summary>
            /// <param name="raw">The raw.</param>
            public void Deserialise(List<byte> raw)
            {
                // Input shorter than two bytes leaves every field unchanged; when called from the
                // constructor, Data therefore stays null and Length would throw.
                if (raw.Count >= 2)
                {
                    this.MessageIdentifier = raw[0];
                    this.Checksum = raw[raw.Count - 1];
                    // A fresh list replaces any earlier payload rather than appending to it.
                    this.Data = new List<byte>();
                    if (raw.Count >= 3)
                    {
                        // Everything between the first and last byte is payload; with exactly two
                        // bytes the payload is empty.
                        this.Data.AddRange(raw.GetRange(1, raw.Count - 2));
                    }
                }
            }

            /// <summary>
            /// Calculates the checksum.
            /// </summary>
            public byte CalculateChecksum()
            {
                byte checksum = this.MessageIdentifier;
                foreach (byte index in this.Data)
                {
                    // Byte addition wraps modulo 256, which is the arithmetic the checksum relies
                    // on.
                    checksum += index;
                }
                // Two's complement of the byte sum, so identifier + data + checksum sums to zero
                // modulo 256. Example: identifier 0x80 and data {0x10, 0x20} sum to 0xB0, and the
                // checksum is 0x50.
                return (byte)((~checksum) + 1);
            }

            /// <summary>
            /// Tests the checksum.
            /// </summary>
            public Boolean TestChecksum()
            {
                // Compares the stored checksum with one recomputed from the current identifier and
                // payload.
                return this.Checksum == this.CalculateChecksum();
            }
        }

        /// <summary>
        /// J1708 message transfer delegate implementation.
        /// </summary>
        public delegate void J1708MessageXferDelegate(J1708Message msg);

        /// <summary>
        /// J1708 message with identifier transfer delegate implementation.
        /// </summary>
        public delegate void J1708MessageXferWithIdDelegate(J1708Message msg, Int16 identifier);

        /// <summary>
        /// Raw J1708 data transfer delegate implementation.
        /// </summary>
        public delegate void J1708RawXferDelegate(List<byte> raw);
    }
}
