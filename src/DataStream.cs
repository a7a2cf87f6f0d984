/*
 * Reads fixed-size integers and leftover bytes from a byte array held in memory, and each stream
 * read advances Position. Multi-byte values use the machine byte order that BitConverter uses.
 */
using System;
using System.IO;

namespace com.dalrodor.modbus
{
    public class DataStream : MemoryStream
    {

        private byte[] byteArrData;

        public DataStream(byte[] byteArrData)
            : base(byteArrData)
        {
            this.byteArrData = byteArrData;
        }

        public byte ReadByteA()
        {
            // At end of stream ReadByte gives -1, which the cast turns into 255.
            return (byte)this.ReadByte();
        }

        public Int16 ReadShort()
        {
            byte[] byteArrBuffer = new byte[2];
            // Read may return fewer than 2 bytes, and missing bytes stay zero, so a lone {0x01}
            // reads as 1 on a little-endian machine.
            this.Read(byteArrBuffer, 0, 2);
            return BitConverter.ToInt16(byteArrBuffer, 0);
        }

        public Int32 ReadInt()
        {
            byte[] byteArrBuffer = new byte[4];
            this.Read(byteArrBuffer, 0, 4);
            return BitConverter.ToInt32(byteArrBuffer, 0);
        }

        public Int64 ReadLong()
        {
            byte[] byteArrBuffer = new byte[8];
            this.Read(byteArrBuffer, 0, 8);
            return BitConverter.ToInt64(byteArrBuffer, 0);
        }

        /// <summary>
        /// Ignores the stream and converts the first four bytes of the given array.
        /// </summary>
        public float ReadFloat(byte[] byteArrFloat)
        {
            float convertedFloat = BitConverter.ToSingle(byteArrFloat, 0);
            return convertedFloat;
        }

        public byte[] ReadBytes()
        {
            // Counts from Position to Length, so at the end an empty array comes back, and
            // afterwards Position equals Length.
            Int32 iByteToRead = (Int32)(this.Length - this.Position);
            byte[] byteArrToReturn = new byte[iByteToRead];
            for (Int32 iIndex = 0; iIndex < iByteToRead; iIndex++)
            {
                byteArrToReturn[iIndex] = ReadByteA();
            }
            return byteArrToReturn;
        }

        
    }
}
