/*
 * Sends Modbus requests in ASCII framing for a Sender worker. CreateBytes takes the built request
 * frame and appends its LRC byte. WriteData wraps the ASCII form from ByteUtility.GetAsciiBytes
 * between a ':' start and a CR LF end, then writes it one byte at a time with pauses. ReadData
 * reads one line back and returns the bytes parsed from the text after its first character. The
 * LRC of the last built request is kept in a field, so GetLrcModbus reflects it only after
 * CreateBytes has run; transaction id and CRC are fixed at 0.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Collections.Concurrent;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
	class ModbusAsciiSender : Sender
	{
		/// <summary>
		/// Set by GetAsciiRequest; holds the LRC of the most recent request built by this sender.
		/// </summary>
		byte byteLrcModbus;
		private int iCharDelay, iLineDelay;
		internal ModbusAsciiSender(int iSenderId, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection, int iCharDelay, int iLineDelay)
			: base(iSenderId, objRequestBlockingCollection)
		{
			this.iCharDelay = iCharDelay;
			this.iLineDelay = iLineDelay;
		}

		internal override ushort GetTransactionIdentifier()
		{
			return 0;
		}

		internal override int GetCrcModbus()
		{
			return 0;
		}

		internal override byte GetLrcModbus()
		{
			return byteLrcModbus;
		}

		internal override byte[] CreateBytes(ModbusRequestFrame objModbusRequestFrame)
		{
			byte[] modbusPDUFrame = objModbusRequestFrame.GetRequestFrame();
			byte[] byteArrData = GetAsciiRequest(modbusPDUFrame);
			return byteArrData;
		}

		internal override void WriteData(System.IO.Stream objOutputStream, byte[] byteArrDataToWrite)
		{

			byte[] byteArrChar = ByteUtility.GetAsciiBytes(byteArrDataToWrite);
			byte[] byteArrStartCharacter = new byte[1];
			byteArrStartCharacter[0] = 0x3A;
			byteArrChar = ByteUtility.Combine(byteArrStartCharacter, byteArrChar);
			byte[] byteArrEndCharacter = new byte[2];
			byteArrEndCharacter[0] = 0x0D;
			byteArrEndCharacter[1] = 0x0A;
			byteArrDataToWrite = ByteUtility.Combine(byteArrChar, byteArrEndCharacter);
			GeneralUtility.TraceService("Aq_Sender_aa.txt", " BYTE ARRAY DATA TO WRITE : " + ByteUtility.ByteArrayToString(byteArrDataToWrite));

			// One byte per call with iCharDelay ms after each paces the output; e.g. 17 characters
			// at 2 ms take at least 34 ms, then iLineDelay more.
			for (int iCounter = 0; iCounter < byteArrDataToWrite.Length; iCounter++)
			{
				objOutputStream.Write(byteArrDataToWrite, iCounter, 1);
				Thread.Sleep(iCharDelay);
			}

			Thread.Sleep(iLineDelay);

		}

		internal override byte[] ReadData(System.IO.Stream objOutputStream)
		{
			StreamReader objStreamReaderReceiverPort = new StreamReader(objOutputStream);
			String strAsciiData = objStreamReaderReceiverPort.ReadLine();
			// ReadLine has already dropped the CR LF; Substring(1) drops the start character,
			// leaving the hex text.
			String strHexString = strAsciiData.Substring(1);
			GeneralUtility.TraceService("Aq_ModbusAsciiSender.txt", " In read data string read : " + strHexString);
			byte[] byteArrHexData = ByteUtility.GetByteArrayFromHexString(strHexString);
			return byteArrHexData;
		}

		internal byte[] GetAsciiRequest(byte[] byteArrRequest)
		{
			// The LRC goes after the address, function code and data, and is also stored for
			// GetLrcModbus.
			byte bModbusLrc = ModbusUtility.CalculateLrc(byteArrRequest);
			byteLrcModbus = bModbusLrc;

			byte[] byteArrModbusLrc = new byte[1];
			byteArrModbusLrc[0] = bModbusLrc;
			byte[] byteArrModbusAsciiFrame = ByteUtility.Combine(byteArrRequest, byteArrModbusLrc);
			return byteArrModbusAsciiFrame;
		}
	}
}
