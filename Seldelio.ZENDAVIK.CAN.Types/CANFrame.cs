using System;

namespace Seldelio.ZENDAVIK.CAN.Types
{
    public class CANFrame
    {
        // Array size
        public const Int32 CAN_FRAME_DATA_MAX_SIZE = 8;

        // CAN ID flag definitions.
        public const UInt32 CAN_EFF_FLAG = 0x80000000; // Extended ID flag
        public const UInt32 CAN_RTR_FLAG = 0x40000000; // Remote transmission request
        public const UInt32 CAN_ERR_FLAG = 0x20000000; // Error message frame

        // CAN identifier id mask. (11 & 29 bits respectively).
        public const UInt32 CAN_SFF_MASK = 0x000007FF;
        /// <summary>
        /// Clearing the top three flag bits leaves the 29-bit ID, e.g. 0x80000123 &amp; 0x1FFFFFFF
        /// = 0x00000123.
        /// </summary>
        public const UInt32 CAN_EFF_MASK = 0x1FFFFFFF;
        public const UInt32 CAN_ERR_MASK = 0x1FFFFFFF;
        
        /// <summary>
        /// Raw value that may still carry the EFF/RTR/ERR flag bits; nothing here keeps it in step
        /// with FrameType.
        /// </summary>
        private UInt32 identifier = 0;

        public CANFrameType FrameType { get; set; }

        public UInt32 Identifier
        {
            get
            {
                return identifier;
            }

            set
            {
                identifier = value;
            }
        }

        public byte DLC
        {
            get; set;
        }

        /// <summary>
        /// Starts as an 8-byte buffer, but the setter accepts any array, and DLC is never checked
        /// against its length.
        /// </summary>
        public byte[] Data 
        { 
            get; set; 
        }

        public UInt32 Timestamp
        {
            get; set;
        }

        public byte Echo
        {
            get; set;
        }

        public int BusMask
        {
            get; set;
        }

        public CANFrame()
        {
            Data = new Byte[CAN_FRAME_DATA_MAX_SIZE];
        }

        public CANFrame(CANFrame cf)
        {
            // The copy gets its own buffer, so later writes to one frame's Data never touch the
            // other's.
            Data = new Byte[CAN_FRAME_DATA_MAX_SIZE];
            FrameType = cf.FrameType;
            identifier = cf.identifier;
            DLC = cf.DLC;
            Timestamp = cf.Timestamp;
            Echo = cf.Echo;
            BusMask = cf.BusMask;
            // Copies only min(DLC, 8) bytes and leaves the rest zero, e.g. DLC 3 copies bytes 0–2;
            // a DLC larger than the source array's length makes Array.Copy throw.
            Array.Copy(cf.Data, Data, Math.Min((int)DLC, CAN_FRAME_DATA_MAX_SIZE));
        }

        public Support.Types.TargetCANBus BusId
        {
            get
            {
                return (Support.Types.TargetCANBus)BusMask;
            }

            set
            {
                // Narrowing through byte keeps only the low eight bits of the enum value in
                // BusMask.
                BusMask = (byte)value;
            }
        }

        /// <summary>
        /// Get any standard portion of identifier.
        /// </summary>
        public UInt32 StandardIdentifier()
        {
            // The EFF flag and FrameType are not checked, so an extended ID also yields its low 11
            // bits here.
            return identifier & CAN_SFF_MASK;
        }

        /// <summary>
        /// Get any extended portion of identifier.
        /// </summary>
        public UInt32 ExtendedIdentifier()
        {
            return identifier & CAN_EFF_MASK;
        }
    }

    /// <summary>
    /// Callback signatures for passing single frames or batches between receive and send code.
    /// </summary>
    public static class CANFrameFunctions
    {
        public delegate void ReceiveCANFrameDelegate(CANFrame cf);
        public delegate void ReceiveCANFramesDelegate(System.Collections.Generic.List<CANFrame> frames);
        public delegate void ReceiveCANFrameWithIdDelegate(CANFrame cf, Int16 identifier);

        public delegate void SendCANFrameDelegate(Types.CANFrame cf, Support.Types.TargetCANBus busId, bool loopback);
        public delegate void SendCANFramesDelegate(System.Collections.Generic.List<Tuple<CANFrame, bool>> cf, Support.Types.TargetCANBus busId);
    }

    /// <summary>
    /// Set separately from the identifier's CAN_EFF_FLAG; the two are not tied together here.
    /// </summary>
    public enum CANFrameType : int
    {
        Standard = 0,
        Extended = 1,
    }
}
