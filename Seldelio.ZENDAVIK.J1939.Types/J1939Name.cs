/*
 * Holds the fields of an 8-byte J1939 NAME, unpacks them from a little-endian byte list in the
 * constructor, and packs them back with Serialise. ToLong turns the Serialise output into one
 * 64-bit number, and Compare orders two names by that number, so any change to the bit layout in
 * Serialise also changes comparison results. UpdateFrom copies every field, Reserved included,
 * from another instance.
 */
using System;
using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.J1939.Types
{
    public class J1939Name
    {
        public enum Fields
        {
            ArbAddressCapable, // 1
            IndustryGroup, // 3 
            VehicleSystemInstance, //4 (0-15) 
            VehicleSystem, //7
            Function, //8 (0-255) 
            FunctionInstance, //5 (0-31)
            EcuInstance, //3 (0-7) 
            ManufacturerCode, //11 (0-2048) 
            IdentityNumber //21  
        }
        public byte ArbAddressCapable { get; set; }
        public byte IndustryGroup { get; set; }
        public byte VehicleSystemInstance { get; set; }
        public byte VehicleSystem { get; set; }
        public byte Function { get; set; }
        public byte FunctionInstance { get; set; }
        public byte EcuInstance { get; set; }
        public ushort ManufacturerCode { get; set; }
        public uint IdentityNumber { get; set; }
        public byte Reserved { get; set;  }

        public J1939Name()
        { }

        public J1939Name(List<byte> raw, bool passReservedBit = false)
        {
            // A list of any length other than 8 leaves every field at zero without raising an
            // error.
            if(raw.Count == 8)
            {
                ArbAddressCapable = (byte)((raw[7] & 0x80) >> 7);
                IndustryGroup = (byte)((raw[7] & 0x70) >> 4);
                VehicleSystemInstance = (byte)(raw[7] & 0xF);
                VehicleSystem = (byte)((raw[6] & 0xFE) >> 1);
                Function = (byte)raw[5];
                FunctionInstance = (byte)((raw[4] & 0xF8) >> 3);
                EcuInstance = (byte)(raw[4] & 0x7);
                // The high 8 bits of the 11-bit code come from raw[3] and the low 3 bits from the
                // top of raw[2]. For example, raw[3]=0x12 and raw[2]=0xA0 give 0x90 + 5 = 0x95.
                ManufacturerCode = (ushort)(((UInt32)raw[3] << (8-5)) + ((raw[2] & (0xE0)) >>5));
                // The 21-bit number takes its top 5 bits from the low bits of raw[2], which it
                // shares with ManufacturerCode, then raw[1] and raw[0].
                IdentityNumber = (uint)((((raw[2] & 0x1F)) << 16) + (raw[1] << 8) + (raw[0]));
                // Unless the caller asks for it, Reserved is forced to 0, so Serialise and ToLong
                // ignore the received reserved bit.
                if (passReservedBit)
                {
                    Reserved = (byte)(raw[6] & 0x01);
                }
                else
                {
                    Reserved = 0;
                }
            }
        }
        public void UpdateFrom(J1939Name n)
        {
            ArbAddressCapable = n.ArbAddressCapable;
            IndustryGroup = n.IndustryGroup;
            VehicleSystemInstance = n.VehicleSystemInstance;
            VehicleSystem = n.VehicleSystem;
            Function = n.Function;
            FunctionInstance = n.FunctionInstance;
            FunctionInstance =  n.FunctionInstance;
            EcuInstance = n.EcuInstance;
            ManufacturerCode = n.ManufacturerCode;
            IdentityNumber = n.IdentityNumber;
            Reserved = n.Reserved;
        }

        /// <summary>
        /// Returns integer of value 1 or 0 indicating less value of J1939 Name, when compared against this object's
        /// J1939 Name.
        /// </summary>
        /// <param name="cmp">&J1939Name to compare against the current object instance J1939 Name</param>
        /// <returns>
        /// 0 indicating the values are the same or greater, 1 indicating current object instance J1939 Name 
        /// is greater value than 'cmp' variable.
        /// </returns>
        public int Compare(ref J1939Name cmp)
        {
            int returnValue = 0;
            // Returns 1 only when this name is strictly greater; equal and smaller both give 0.
            if (cmp.ToLong() < this.ToLong())
            {
                returnValue = 1;
            }
            return returnValue; 
        }
        public List<byte> Serialise()
        {
            // Each field is masked to its bit width before packing, so an oversized value is cut
            // down; for example, IndustryGroup 9 is written as 1.
            return new List<byte>()
                {
                    (byte)(IdentityNumber & (0xFF)),
                    (byte)((IdentityNumber & (0xFF00))>>8),
                    (byte)(((UInt32)(IdentityNumber & (0x1F0000)) >> 16) | (byte)((ManufacturerCode & 7) << 5)),
                    (byte)(((ManufacturerCode & (0x7F8)) >> 3)),
                    (byte)((EcuInstance & 7) | (byte)((FunctionInstance & 0x1F) << 3)),
                    Function, //[5]
                    (byte)(((VehicleSystem & (127)) << 1) | (Reserved & 1)),
                    (byte)((VehicleSystemInstance & 0xF) | (IndustryGroup & 7) << 4 | ArbAddressCapable << 7)
                };
        }
        public ulong ToLong()
        {
            ulong result = 0;
            int i = 0;
            foreach(byte b in Serialise())
            {
                // Byte i lands at bits 8i, so raw[7], which holds ArbAddressCapable and
                // IndustryGroup, is the most significant byte.
                result += (ulong)b << i * 8;
                ++i;
            }
            return result;
        }
    } // end class
} // end ns
