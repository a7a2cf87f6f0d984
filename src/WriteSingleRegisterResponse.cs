/*
 * Parses a write-single-register response. When bBigEndian is set it reverses, register by
 * register, the bytes after the address and function code. It then hands the frame to SetFrame and
 * reads two 16-bit fields from objDataStream into iRegisterAddress and iNoOfRegisters. LogResponse
 * traces the address and returns HasException.
 */
using System;
using System.IO;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
	public class WriteSingleRegisterResponse : ModbusResponse
	{
		private int iRegisterAddress, iNoOfRegisters, iByteCount;
		private int[] iArrRegisterValue;

		/// <summary>
		/// Register wise reverse of bytes for big endian
		/// </summary>
		/// <param name="byteArrResponseFrame"></param>
		/// <returns></returns>
		private byte[] ReverseRegisterResponse(byte[] byteArrResponseFrame)
		{

			// Everything after the first two bytes is reversed: a 6-byte frame gives 4 bytes,
			// swapped in place within the caller's array.
			int iByteLength = byteArrResponseFrame.Length - 2;
			byte[] byteArrData = new byte[iByteLength];

			Array.Copy(byteArrResponseFrame, 2, byteArrData, 0, iByteLength);

			byteArrData = ByteUtility.ReverseBytesRegisterWise(byteArrData);

			Array.Copy(byteArrData, 0, byteArrResponseFrame, 2, byteArrData.Length);
			return byteArrResponseFrame;

		}
		internal WriteSingleRegisterResponse(byte[] byteArrResponseFrame)
		{
			if (ModbusUtility.bBigEndian)
			{
				byteArrResponseFrame = ReverseRegisterResponse(byteArrResponseFrame);
			}
			GeneralUtility.TraceService("Aq_WriteSingleRegisterResponse.txt", " BYTEARRRESPONSEFRAME : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));
			SetFrame(byteArrResponseFrame);

			// Both fields come from the same stream in sequence, so the address must be read
			// first.
			this.iRegisterAddress = objDataStream.ReadShort();
			this.iNoOfRegisters = objDataStream.ReadShort();
		}

		internal int GetRegisterAddress()
		{
			return this.iRegisterAddress;
		}

		/// <summary>
		/// To log response in File
		/// </summary>
		/// <returns></returns>
		internal bool LogResponse()
		{
			GeneralUtility.TraceService("Aq_WriteSingleRegisterResponse.txt", " register address " + GetRegisterAddress());
			return this.HasException();
		}
	}
}
