/*
 * Connects to a USB HID device by vendor and product id through usbGenericHidCommunication. The
 * device's file stream serves as both the input and the output stream. Connecting happens in
 * GetOutputStream: once when no stream exists yet, and again on every call when keep-alive is off.
 * GetInputStream returns a stream only after that has run. GetNumberOfReports maps a USB command
 * byte to a count of 64-byte reports.
 */
using System;
using System.IO;
using com.dalrodor.modbus.util;
using usbGenericHidCommunications;

namespace com.dalrodor.modbus
{
	class UsbTransport : ConnectionInfo
	{
		private usbGenericHidCommunication objUsbHID;
		private int iVid;
		private int iPid;
		private int iReadTimeout = 10;
		private int iWriteTimeout = 500;
		private bool bConnected;
		private String strNewLine = "\r\n";
		private byte[] byteArrReceived;
		private Stream objInputStream, objOutputStream;

		internal UsbTransport(String strCommunicationType, int vid, int pid, int iRetry, int iTimeout, bool bKeepAlive)
			: base(strCommunicationType, iRetry, iTimeout, bKeepAlive)
		{
			this.iVid = vid;
			this.iPid = pid;
			objUsbHID = new usbGenericHidCommunication(iVid, iPid);
		}

		internal override bool Connect()
		{
			try
			{
				// The streams are taken only after findTargetDevice returns; any exception from it
				// is passed on to the caller.
				objUsbHID.findTargetDevice();
				this.bConnected = true;
				objInputStream = objUsbHID.getFileStream();
				objOutputStream = objUsbHID.getFileStream();
			}
			catch (Exception)
			{
				throw;
			}

			return bConnected;
		}

		internal bool GetConnectionStatus()
		{
			return this.bConnected;
		}

		internal void DisConnect()
		{
			this.bConnected = false;
		}

		public override Stream GetInputStream()
		{
			return objInputStream;
		}

		public override Stream GetOutputStream()
		{
			if (objOutputStream == null)
			{
				bConnected = Connect();
				return objOutputStream;
			}
			else
			{
				// Without keep-alive each request reconnects and gets fresh streams, since
				// ReleaseOutputStream closed the previous ones.
				if (!this.GetKeepAlive())
				{
					bConnected = Connect();
					return objOutputStream;
				}
			}
			return objOutputStream;
		}

		/// <summary>
		/// With keep-alive the streams stay open across requests; without it, both are closed here
		/// and reopened by the next GetOutputStream.
		/// </summary>
		internal override void ReleaseOutputStream()
		{
			if (!GetKeepAlive())
			{
				objOutputStream.Close();
				objInputStream.Close();
			}
		}

		/// <summary>
		/// Closes only the output stream; the input stream is left as it is.
		/// </summary>
		internal override void ReleaseConnection()
		{
			objOutputStream.Close();
		}

		private void TraceService(String content)
		{
			try
			{
				GeneralUtility.TraceService("MAINSTCPLOG.txt", content);
			}
			catch (Exception)
			{
				// The log could not be written; logging that would fail the same way.
			}
		}

		/// <summary>
		/// 0x81 to 0x84 give 1 to 4 reports and any other byte gives 0; e.g. 0x82 gives 2, so a USB
		/// request is 1 + 64 * 2 = 129 bytes.
		/// </summary>
		internal static int GetNumberOfReports(byte bCommand)
		{
			int iNoOfReports = 0;
			if (bCommand == 0x81)
				iNoOfReports = 1;
			if (bCommand == 0x82)
				iNoOfReports = 2;
			if (bCommand == 0x83)
				iNoOfReports = 3;
			if (bCommand == 0x84)
				iNoOfReports = 4;
			return iNoOfReports;
		}
	}
}
