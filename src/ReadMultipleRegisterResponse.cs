/*
 * Parses a read-multiple-register response whose third byte is the data byte count. When
 * ModbusUtility.bBigEndian is set, the data bytes are first reversed register by register inside
 * the caller's array. The frame then goes to SetFrame from ModbusResponse. The constructor reads
 * the same data twice from objDataStream, once as 16-bit register values and once as raw bytes,
 * rewinding between the passes.
 */
using System;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
	public class ReadMultipleRegisterResponse : ModbusResponse
    {
        private int iRegisterAddress, iNoOfRegisters, iByteCount;
        private int[] iArrRegisterValue;
        private byte[] byteArrByteValue;
        private float[] fArrValue;

        /// <summary>
        /// Register wise reverse of bytes for big endian
        /// </summary>
        /// <param name="byteArrResponseFrame"></param>
        /// <returns></returns>
        private byte[] ReverseRegisterResponse(byte[] byteArrResponseFrame)
        {

            // Relies on iByteCount, so the constructor must set it before calling this; the data
            // starts at index 3, after address, function code and count.
            int iByteLength = iByteCount;
            byte[] byteArrData = new byte[iByteLength];

            Array.Copy(byteArrResponseFrame, 3, byteArrData, 0, iByteLength);
            byteArrData = ByteUtility.ReverseBytesRegisterWise(byteArrData);

            // Written back in place, so the array passed to the constructor is changed too.
            Array.Copy(byteArrData, 0, byteArrResponseFrame, 3, byteArrData.Length);
            return byteArrResponseFrame;

        }
        internal ReadMultipleRegisterResponse(byte[] byteArrResponseFrame)
        {
            this.iByteCount = byteArrResponseFrame[2];
            if (ModbusUtility.bBigEndian)
            {
                byteArrResponseFrame = ReverseRegisterResponse(byteArrResponseFrame);
            }
            SetFrame(byteArrResponseFrame);
            GeneralUtility.TraceService("Aq_ReadMultipleRegisterResponse.txt", " BYTEARRRRRRRR : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));
            GeneralUtility.TraceService("Aq_ReadMultipleRegisterResponse.txt", " byte count : " + iByteCount);

            // An odd byte count leaves its last byte out of the registers: 5 bytes give 2
            // registers but 5 byte values.
            iArrRegisterValue = new int[iByteCount / 2];
            // The registers start after the count byte.
            objDataStream.Position = 1;
            for (int i = 0; i < iArrRegisterValue.Length; i++)
            {
                iArrRegisterValue[i] = objDataStream.ReadShort();
            }

            // Rewound so the raw bytes cover the same data the registers were read from.
            objDataStream.Position = 1;
            byteArrByteValue = new byte[iByteCount];
            for (int i = 0; i < byteArrByteValue.Length; i++)
            {
                byteArrByteValue[i] = objDataStream.ReadByteA();
            }

        }

        internal int GetByteCount()
        {
            return this.iByteCount;
        }

        internal int[] GetRegisterValues()
        {
            return this.iArrRegisterValue;
        }

        public byte[] GetByteValues()
        {
            return this.byteArrByteValue;
        }

        /// <summary>
        /// Copies iNoOfRegisters values starting at iOffset; a range past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal int[] GetRegisterValues(int iOffset, int iNoOfRegisters)
        {
            int[] iArrData = new int[iNoOfRegisters];
            for (int i = 0; i < iArrData.Length; i++)
            {
                iArrData[i] = this.iArrRegisterValue[iOffset + i];
            }
            return iArrData;
        }

        internal int GetRegisterValue(int iOffset)
        {
            return this.iArrRegisterValue[iOffset];
        }

        internal int GetRegisterAddress()
        {
            return this.iRegisterAddress;
        }

        internal int GetNoOfRegisters()
        {
            return this.iNoOfRegisters;
        }
    }
}
