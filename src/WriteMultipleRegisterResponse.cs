/*
 * Parses the reply to a write-multiple-registers request. The frame is reordered register-wise
 * when the global flag asks for it and handed to the ModbusResponse base through SetFrame. Then
 * two 16-bit values, the first register address and the register count, are read from the base
 * data stream.
 */
using System;
using com.dalrodor.modbus.util;
using com.dalrodor.util;
namespace com.dalrodor.modbus
{

    public class WriteMultipleRegisterResponse : ModbusResponse
    {

        private int iRegisterAddress = 0;

        private int iNoOfRegisters = 0;

        private int iByteCount = 0;

        private int[] iArrRegisterValue;

        private byte[] ReverseRegisterResponse(byte[] byteArrResponseFrame)
        {
            // Keeps the first two bytes in place, and a frame shorter than two bytes makes this
            // size negative so the allocation throws.
            int iByteToReverse = byteArrResponseFrame.Length - 2;
            byte[] byteArrToReverse = new byte[iByteToReverse];
            Array.Copy(byteArrResponseFrame, 2, byteArrToReverse, 0, iByteToReverse);
            byteArrToReverse = ByteUtility.ReverseBytesRegisterWise(byteArrToReverse);
            // Copies back into the caller's array, so the frame is changed in place as well as
            // returned.
            Array.Copy(byteArrToReverse, 0, byteArrResponseFrame, 2, byteArrToReverse.Length);
            return byteArrResponseFrame;   
        }

        internal WriteMultipleRegisterResponse(byte[] byteArrResponseFrame)
        {
            // The shared static flag, true by default, decides for every response whether this
            // reordering happens.
            if (ModbusUtility.bBigEndian)
            {
                byteArrResponseFrame = ReverseRegisterResponse(byteArrResponseFrame);
            }
            GeneralUtility.TraceService("Aq_WriteMultipleRegisterResponse.txt", " BYTEARRRESPONSEFRAME : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));
            SetFrame(byteArrResponseFrame);
            iRegisterAddress = objDataStream.ReadShort();
            iNoOfRegisters = objDataStream.ReadShort();
        }
        
        /// <summary>
        /// This method returns the Register Address for First Register.
        /// </summary>
        /// <returns></returns>
        internal int GetRegisterAddress()
        {
            return iRegisterAddress;
        }

        /// <summary>
        /// This method returns the NoOfRegisters.
        /// </summary>
        /// <returns></returns>
        internal int GetNoOfRegisters()
        {
            return iNoOfRegisters;
        }

        internal bool LogResponse()
        {
            GeneralUtility.TraceService("Aq_WriteMultipleRegisterResponse.txt", " register address " + GetRegisterAddress());
            GeneralUtility.TraceService("Aq_WriteMultipleRegisterResponse.txt", " register count " + GetNoOfRegisters());
            // Returns whether the base reports an exception response, after logging the two parsed
            // values.
            return HasException();
        }
    }
}
