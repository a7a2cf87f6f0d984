// Stand-in for the Modbus slave device on the other end of the library's link. It keeps holding
// registers (file F, record R is register F*10000+R) and three device identification objects, and
// answers each request computed from them, framed for one link per start:
//   tcp PORT    Modbus TCP (MBAP header) on a loopback port
//   rtu PATH    Modbus RTU (CRC-16, a frame ends where the line falls silent) on a serial device
//   ascii PATH  Modbus ASCII (':' hex LRC CR LF) on a serial device
//   usb PORT    HID reports (65 bytes, 64 more for each further report) on a loopback port, for
//               the HID stand-in (stubs/UsbHid)
// A port of 0 takes a free one; the port served is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModbusDeviceStandIn
{
    public class DeviceStandIn
    {
        private readonly Dictionary<int, ushort> objDictionaryRegister = new Dictionary<int, ushort>();
        private readonly string[] strArrIdentification = { "DeviceMaker", "MB-100", "V1.2" };
        private TcpListener objTcpListener;
        private SerialPort objSerialPort;
        private Thread objThread;
        private volatile bool bStopped;

        public static void Main(string[] args)
        {
            int iPort = new DeviceStandIn().Start(args[0], args[1]);
            Console.WriteLine("Modbus device stand-in: " + args[0] + " on " + (iPort > 0 ? iPort.ToString() : args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves the link on a background thread; returns the port for tcp and usb, else 0.
        /// </summary>
        public int Start(string strLink, string strAddress)
        {
            ThreadStart objServe;
            int iPort = 0;
            if (strLink == "tcp" || strLink == "usb")
            {
                objTcpListener = new TcpListener(IPAddress.Loopback, int.Parse(strAddress));
                objTcpListener.Start();
                iPort = ((IPEndPoint)objTcpListener.LocalEndpoint).Port;
                objServe = () => ServeConnections(strLink == "tcp");
            }
            else if (strLink == "rtu" || strLink == "ascii")
            {
                objSerialPort = new SerialPort(strAddress, 9600, Parity.None, 8, StopBits.One);
                objSerialPort.ReadTimeout = 50;
                objSerialPort.Open();
                objServe = () => ServeSerial(strLink == "rtu");
            }
            else
            {
                throw new ArgumentException("link is tcp, rtu, ascii or usb: " + strLink);
            }
            objThread = new Thread(objServe);
            objThread.IsBackground = true;
            objThread.Start();
            return iPort;
        }

        public void Stop()
        {
            bStopped = true;
            if (objTcpListener != null)
                objTcpListener.Stop();
            if (objSerialPort != null)
            {
                objSerialPort.Close();
                // A read in flight when the port closes goes on by the port's file number, which the
                // next port opened takes: the serving thread ends before that port can be opened.
                objThread.Join();
            }
        }

        private void ServeConnections(bool bTcp)
        {
            while (!bStopped)
            {
                try
                {
                    using (TcpClient objTcpClient = objTcpListener.AcceptTcpClient())
                    {
                        Stream objStream = objTcpClient.GetStream();
                        while (bTcp ? ServeMbap(objStream) : ServeReport(objStream))
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    // The link closed, or Stop ended the listener.
                }
            }
        }

        /// <summary>
        /// One MBAP request and its reply: the transaction id is echoed, the length counts the
        /// unit id and the PDU.
        /// </summary>
        private bool ServeMbap(Stream objStream)
        {
            byte[] byteArrHeader = ReadExactly(objStream, 6);
            if (byteArrHeader == null)
                return false;
            byte[] byteArrFrame = ReadExactly(objStream, byteArrHeader[4] << 8 | byteArrHeader[5]);
            if (byteArrFrame == null)
                return false;
            byte[] byteArrReply = Answer(byteArrFrame);
            byte[] byteArrMessage = new byte[6 + byteArrReply.Length];
            Array.Copy(byteArrHeader, byteArrMessage, 2);
            byteArrMessage[4] = (byte)(byteArrReply.Length >> 8);
            byteArrMessage[5] = (byte)byteArrReply.Length;
            byteArrReply.CopyTo(byteArrMessage, 6);
            objStream.Write(byteArrMessage, 0, byteArrMessage.Length);
            return true;
        }

        /// <summary>
        /// One request: byte 0 the report id 0, byte 1 the command, then the frame, padded with
        /// zeros (the answer reads only the fields its function needs); commands 0x82 to 0x84 say
        /// that 64 to 192 more bytes follow the first 65.
        /// </summary>
        private bool ServeReport(Stream objStream)
        {
            byte[] byteArrReport = ReadExactly(objStream, 65);
            if (byteArrReport == null)
                return false;
            byte[] byteArrMore = ReadExactly(objStream, byteArrReport[1] > 0x81 && byteArrReport[1] <= 0x84 ? 64 * (byteArrReport[1] - 0x81) : 0);
            if (byteArrMore == null)
                return false;
            byte[] byteArrFrame = new byte[63 + byteArrMore.Length];
            Array.Copy(byteArrReport, 2, byteArrFrame, 0, 63);
            byteArrMore.CopyTo(byteArrFrame, 63);
            byte[] byteArrReply = Answer(byteArrFrame);
            byte[] byteArrReplyReport = new byte[65];
            byteArrReplyReport[1] = 0x81;
            byteArrReply.CopyTo(byteArrReplyReport, 2);
            objStream.Write(byteArrReplyReport, 0, byteArrReplyReport.Length);
            return true;
        }

        private static byte[] ReadExactly(Stream objStream, int iCount)
        {
            byte[] byteArrData = new byte[iCount];
            for (int iRead = 0, iDone = 0; iDone < iCount; iDone += iRead)
            {
                iRead = objStream.Read(byteArrData, iDone, iCount - iDone);
                if (iRead <= 0)
                    return null;
            }
            return byteArrData;
        }

        /// <summary>
        /// RTU: a frame ends where no byte comes for the port's read timeout. ASCII: a frame is a
        /// line. A request whose CRC or LRC is wrong gets no answer.
        /// </summary>
        private void ServeSerial(bool bRtu)
        {
            MemoryStream objMemoryStream = new MemoryStream();
            while (!bStopped)
            {
                int iByte;
                try
                {
                    iByte = objSerialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                    if (bRtu && objMemoryStream.Length > 0)
                    {
                        AnswerRtu(objMemoryStream.ToArray());
                        objMemoryStream.SetLength(0);
                    }
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                if (!bRtu && iByte == '\n')
                {
                    AnswerAscii(Encoding.ASCII.GetString(objMemoryStream.ToArray()).Trim());
                    objMemoryStream.SetLength(0);
                }
                else
                {
                    objMemoryStream.WriteByte((byte)iByte);
                }
            }
        }

        private void AnswerRtu(byte[] byteArrFrame)
        {
            int iLength = byteArrFrame.Length - 2;
            if (iLength < 2 || Crc16(byteArrFrame, iLength) != (byteArrFrame[iLength] | byteArrFrame[iLength + 1] << 8))
                return;
            byte[] byteArrReply = Answer(byteArrFrame);
            ushort usCrc = Crc16(byteArrReply, byteArrReply.Length);
            byte[] byteArrMessage = new byte[byteArrReply.Length + 2];
            byteArrReply.CopyTo(byteArrMessage, 0);
            byteArrMessage[byteArrReply.Length] = (byte)usCrc;
            byteArrMessage[byteArrReply.Length + 1] = (byte)(usCrc >> 8);
            objSerialPort.Write(byteArrMessage, 0, byteArrMessage.Length);
        }

        private void AnswerAscii(string strLine)
        {
            if (!strLine.StartsWith(":") || strLine.Length < 7 || strLine.Length % 2 == 0)
                return;
            byte[] byteArrFrame = new byte[(strLine.Length - 1) / 2];
            for (int i = 0; i < byteArrFrame.Length; i++)
                byteArrFrame[i] = Convert.ToByte(strLine.Substring(1 + 2 * i, 2), 16);
            if (Lrc(byteArrFrame, byteArrFrame.Length) != 0)
                return;
            byte[] byteArrReply = Answer(byteArrFrame);
            byte byteLrc = (byte)-Lrc(byteArrReply, byteArrReply.Length);
            string strReply = ":" + BitConverter.ToString(byteArrReply).Replace("-", "") + byteLrc.ToString("X2") + "\r\n";
            objSerialPort.Write(strReply);
        }

        /// <summary>
        /// CRC-16 of Modbus RTU: seed 0xFFFF, reflected polynomial 0xA001; sent low byte first.
        /// </summary>
        private static ushort Crc16(byte[] byteArrData, int iLength)
        {
            int iCrc = 0xFFFF;
            for (int i = 0; i < iLength; i++)
            {
                iCrc ^= byteArrData[i];
                for (int iBit = 0; iBit < 8; iBit++)
                    iCrc = (iCrc & 1) != 0 ? (iCrc >> 1) ^ 0xA001 : iCrc >> 1;
            }
            return (ushort)iCrc;
        }

        /// <summary>
        /// The byte sum modulo 256; a frame followed by its LRC sums to 0.
        /// </summary>
        private static byte Lrc(byte[] byteArrData, int iLength)
        {
            byte byteSum = 0;
            for (int i = 0; i < iLength; i++)
                byteSum += byteArrData[i];
            return byteSum;
        }

        private ushort GetRegister(int iAddress)
        {
            ushort usValue;
            objDictionaryRegister.TryGetValue(iAddress, out usValue);
            return usValue;
        }

        private static int Word(byte[] byteArrFrame, int iIndex)
        {
            return byteArrFrame[iIndex] << 8 | byteArrFrame[iIndex + 1];
        }

        private void AddRegisters(List<byte> lstReply, int iAddress, int iCount)
        {
            for (int i = 0; i < iCount; i++)
            {
                ushort usValue = GetRegister(iAddress + i);
                lstReply.Add((byte)(usValue >> 8));
                lstReply.Add((byte)usValue);
            }
        }

        /// <summary>
        /// The reply to one request frame (unit id, function code, data), without framing.
        /// </summary>
        public byte[] Answer(byte[] byteArrFrame)
        {
            byte byteFunctionCode = byteArrFrame[1];
            List<byte> lstReply = new List<byte> { byteArrFrame[0], byteFunctionCode };
            lock (objDictionaryRegister)
            {
                switch (byteFunctionCode)
                {
                    case 0x03:
                    case 0x04:
                        lstReply.Add((byte)(Word(byteArrFrame, 4) * 2));
                        AddRegisters(lstReply, Word(byteArrFrame, 2), Word(byteArrFrame, 4));
                        return lstReply.ToArray();
                    case 0x06:
                        objDictionaryRegister[Word(byteArrFrame, 2)] = (ushort)Word(byteArrFrame, 4);
                        lstReply.AddRange(new ArraySegment<byte>(byteArrFrame, 2, 4));
                        return lstReply.ToArray();
                    case 0x10:
                        for (int i = 0; i < Word(byteArrFrame, 4); i++)
                            objDictionaryRegister[Word(byteArrFrame, 2) + i] = (ushort)Word(byteArrFrame, 7 + 2 * i);
                        lstReply.AddRange(new ArraySegment<byte>(byteArrFrame, 2, 4));
                        return lstReply.ToArray();
                    case 0x14:
                        lstReply.Add(0);
                        for (int iIndex = 3; iIndex + 7 <= 3 + byteArrFrame[2]; iIndex += 7)
                        {
                            int iRecordLength = Word(byteArrFrame, iIndex + 5);
                            lstReply.Add((byte)(1 + 2 * iRecordLength));
                            lstReply.Add(6);
                            AddRegisters(lstReply, Word(byteArrFrame, iIndex + 1) * 10000 + Word(byteArrFrame, iIndex + 3), iRecordLength);
                        }
                        lstReply[2] = (byte)(lstReply.Count - 3);
                        return lstReply.ToArray();
                    case 0x2B:
                        if (byteArrFrame[2] != 0x0E)
                            break;
                        lstReply.AddRange(new byte[] { 0x0E, byteArrFrame[3], 0x01, 0x00, 0x00, 0x00 });
                        for (int iObjectId = byteArrFrame[4]; iObjectId < strArrIdentification.Length; iObjectId++)
                        {
                            byte[] byteArrValue = Encoding.ASCII.GetBytes(strArrIdentification[iObjectId]);
                            lstReply.Add((byte)iObjectId);
                            lstReply.Add((byte)byteArrValue.Length);
                            lstReply.AddRange(byteArrValue);
                            lstReply[7]++;
                        }
                        return lstReply.ToArray();
                }
            }
            return new byte[] { byteArrFrame[0], (byte)(byteFunctionCode | 0x80), 0x01 };
        }
    }
}
