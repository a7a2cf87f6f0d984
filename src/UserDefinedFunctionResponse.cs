/*
 * Parses the response to a user-defined function the same way as a read-multiple-register
 * response. The third frame byte is the data byte count, and the data is read both as 16-bit
 * register values and as raw bytes. Unlike that class, the constructor is public and applies no
 * big-endian reversal, so the bytes reach SetFrame unchanged.
 */
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
	public class UserDefinedFunctionResponse : ModbusResponse
    {
        private int iRegisterAddress, iNoOfRegisters, iByteCount;
        private int[] iArrRegisterValue;
        private byte[] byteArrByteValue;
        private float[] fArrValue;

        public UserDefinedFunctionResponse(byte[] byteArrResponseFrame)
        {
            // Index 2 follows the address and function code; a frame shorter than three bytes
            // throws IndexOutOfRangeException.
            this.iByteCount = byteArrResponseFrame[2];
            SetFrame(byteArrResponseFrame);
            GeneralUtility.TraceService("Aq_ReadMultipleRegisterResponse.txt", " BYTEARRRRRRRR : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));
            GeneralUtility.TraceService("Aq_ReadMultipleRegisterResponse.txt", " byte count : " + iByteCount);

            // Two bytes per register, rounded down: a count of 7 gives 3 registers.
            iArrRegisterValue = new int[iByteCount / 2];
            // The registers start after the count byte.
            objDataStream.Position = 1;
            for (int i = 0; i < iArrRegisterValue.Length; i++)
            {
                iArrRegisterValue[i] = objDataStream.ReadShort();
            }

            // Rewound so the byte values repeat the data the registers were read from.
            objDataStream.Position = 1;
            byteArrByteValue = new byte[iByteCount];
            for (int i = 0; i < byteArrByteValue.Length; i++)
            {
                byteArrByteValue[i] = objDataStream.ReadByteA();
            }

        }

        public int GetByteCount()
        {
            return this.iByteCount;
        }

        public int[] GetRegisterValues()
        {
            return this.iArrRegisterValue;
        }

        public byte[] GetByteValues()
        {
            return this.byteArrByteValue;
        }

        /// <summary>
        /// Slice of iNoOfRegisters values starting at iOffset; indexes past the end throw.
        /// </summary>
        public int[] GetRegisterValues(int iOffset, int iNoOfRegisters)
        {
            int[] iArrData = new int[iNoOfRegisters];
            for (int i = 0; i < iArrData.Length; i++)
            {
                iArrData[i] = this.iArrRegisterValue[iOffset + i];
            }
            return iArrData;
        }

        public int GetRegisterValue(int iOffset)
        {
            return this.iArrRegisterValue[iOffset];
        }

        public int GetRegisterAddress()
        {
            return this.iRegisterAddress;
        }

        public int GetNoOfRegisters()
        {
            return this.iNoOfRegisters;
        }
    }
}
