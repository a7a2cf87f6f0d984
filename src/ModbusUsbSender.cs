using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Concurrent;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
	/// <summary>
	/// Frames requests as HID reports, the report id and then 64 bytes for each report that the
	/// command counts; USB needs no transaction id, CRC or LRC, so those return 0.
	/// </summary>
	class ModbusUsbSender : Sender
	{
		internal ModbusUsbSender(int iSenderId, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection)
			: base(iSenderId, objRequestBlockingCollection)
		{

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
			return 0;
		}

		internal override byte[] CreateBytes(ModbusRequestFrame objModbusRequestFrame)
		{
			byte[] modbusPDUFrame = objModbusRequestFrame.GetRequestFrame();
			byte[] byteArrData = GetUsbRequest(modbusPDUFrame);
			return byteArrData;
		}

		internal override void WriteData(System.IO.Stream objOutputStream, byte[] byteArrData)
		{
			objOutputStream.Write(byteArrData, 0, byteArrData.Length);
		}

		/// <summary>
		/// Reads one 65-byte report; byte 1 is the command, and the payload from byte 2 on is
		/// copied into a 64-byte buffer whose last two bytes stay zero.
		/// </summary>
		internal override byte[] ReadData(System.IO.Stream objOutputStream)
		{
			byte[] byteArrResponseFrame = new byte[65];
			objOutputStream.Read(byteArrResponseFrame, 0, byteArrResponseFrame.Length);

			byte[] byteArrModbusFrame = new byte[64];
			Buffer.BlockCopy(byteArrResponseFrame, 2, byteArrModbusFrame, 0, byteArrModbusFrame.Length - 2);
			return byteArrModbusFrame;
		}


		/// <summary>
		/// Byte 0 is the report id 0, byte 1 the command, then the frame; the command's count of
		/// 64-byte reports sizes the request: 65 bytes for a frame of up to 63, 129 up to 127.
		/// </summary>
		internal byte[] GetUsbRequest(byte[] byteArrData)
		{
			byte bCommand = GetUsbCommand(byteArrData);
			byte[] byteArrRequest = new byte[1 + 64 * UsbTransport.GetNumberOfReports(bCommand)];
			byteArrRequest[0] = 0x00;
			byteArrRequest[1] = bCommand;

			for (int i = 0; i < byteArrData.Length; i++)
			{
				byteArrRequest[i + 2] = byteArrData[i];
			}
			return byteArrRequest;
		}
		/// <summary>
		/// Command grows with frame length in 64-byte steps: 10 bytes gives 0x81, 100 gives 0x82,
		/// 200 gives 0x84; lengths over 255 fall back to 0x81.
		/// </summary>
		internal byte GetUsbCommand(byte[] byteArrData)
		{
			byte bCommand = 0x81;
			if ((byteArrData.Length > 63) && (byteArrData.Length <= 127))
			{
				bCommand = 0x82;
			}
			else if ((byteArrData.Length > 127) && (byteArrData.Length <= 191))
			{
				bCommand = 0x83;
			}
			else if ((byteArrData.Length > 191) && (byteArrData.Length <= 255))
			{
				bCommand = 0x84;
			}
			return bCommand;
		}
	}
}
