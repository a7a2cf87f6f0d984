using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using com.dalrodor.modbus;
using com.dalrodor.util;
using Xunit;

namespace ModbusCoreTest
{
    /// <summary>
    /// Write registers, read them back and write one register over each link, and the
    /// reply checks that each link rests on.
    /// </summary>
    public class LinkTests
    {
        private static void WriteReadAndWriteOne(DeviceLink objLink)
        {
            using (objLink)
            {
                ModbusDevice objModbusDevice = objLink.objModbusDevice;
                WriteMultipleRegisterResponse objWritten = DeviceLink.Reply<WriteMultipleRegisterResponse>(
                    objModbusDevice.WriteMultipleRegister(100, 3, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }));
                Assert.Equal(100, objWritten.GetRegisterAddress());
                Assert.Equal(3, objWritten.GetNoOfRegisters());

                // The register values start after the reply's byte count.
                ReadMultipleRegisterResponse objRead = DeviceLink.Reply<ReadMultipleRegisterResponse>(objModbusDevice.ReadMultipleRegister(100, 3));
                Assert.Equal(new[] { 0x0201, 0x0403, 0x0605 }, objRead.GetRegisterValues());
                Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }, objRead.GetByteValues());

                WriteSingleRegisterResponse objWrittenOne = DeviceLink.Reply<WriteSingleRegisterResponse>(
                    objModbusDevice.WriteSingleRegister(101, new byte[] { 0x2C, 0x00 }));
                Assert.Equal(101, objWrittenOne.GetRegisterAddress());
                Assert.Equal(new[] { 0x0201, 0x002C, 0x0605 },
                    DeviceLink.Reply<ReadMultipleRegisterResponse>(objModbusDevice.ReadMultipleRegister(100, 3)).GetRegisterValues());
            }
        }

        [Fact]
        public void WriteReadAndWriteOneOverModbusTcp()
        {
            WriteReadAndWriteOne(new DeviceLink("TCPIP"));
        }

        private static readonly byte[] byteArrReadRegister0 = { 0, 1, 0, 0, 0, 6, 1, 3, 0, 0, 0, 1 };

        /// <summary>
        /// A device on the listener's one link: to each request to read register 0, which holds 7,
        /// it answers first in three pieces, then with the header alone. The task ends true when
        /// the link is closed on the library's side, and faults when that does not come in 3 s.
        /// </summary>
        private static Task<bool> ServeRepliesInPieces(TcpListener objListener)
        {
            return Task.Run(() =>
            {
                using (TcpClient objTcpClient = objListener.AcceptTcpClient())
                {
                    NetworkStream objStream = objTcpClient.GetStream();
                    objStream.ReadTimeout = 3000;
                    byte[] byteArrRequest = new byte[byteArrReadRegister0.Length];
                    foreach (int[] iArrPieceEnds in new[] { new[] { 4, 7, 11 }, new[] { 6 }, new int[0] })
                    {
                        for (int iRead = 0, iCount; iRead < byteArrRequest.Length; iRead += iCount)
                            if ((iCount = objStream.Read(byteArrRequest, iRead, byteArrRequest.Length - iRead)) == 0)
                                return true;
                        byte[] byteArrReply = { byteArrRequest[0], byteArrRequest[1], 0, 0, 0, 5, 1, 3, 2, 0, 7 };
                        int iFrom = 0;
                        foreach (int iTo in iArrPieceEnds)
                        {
                            Thread.Sleep(100);
                            objStream.Write(byteArrReply, iFrom, iTo - iFrom);
                            iFrom = iTo;
                        }
                    }
                    return false;
                }
            });
        }

        /// <summary>
        /// A Modbus TCP reply that comes in pieces is read whole; one that stops after its header
        /// ends FAILED.
        /// </summary>
        [Fact]
        public void TcpRepliesInPiecesAreReadWholeAndOneCutShortFails()
        {
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            ServeRepliesInPieces(objListener);
            ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance("TCPIP", 0, 0);
            try
            {
                ModbusDevice objModbusDevice = new ModbusDevice(1, ConnectionInfo.GetInstance("TCPIP", "127.0.0.1", ((IPEndPoint)objListener.LocalEndpoint).Port, 1, 500, true));
                Assert.Equal(new[] { 7 }, DeviceLink.Reply<ReadMultipleRegisterResponse>(objModbusDevice.ReadMultipleRegister(0, 1)).GetRegisterValues());
                Assert.Equal(enumResponseState.FAILED, DeviceLink.FutureState(objModbusDevice.ReadMultipleRegister(0, 1)));
            }
            finally
            {
                objModbusTransportService.FlushInstance();
                objListener.Stop();
            }
        }

        /// <summary>
        /// Both TCP transports' WriteData return the whole reply that came in pieces; the other,
        /// the library's own, returns null, not the last reply, when the next one fails. The
        /// asynchronous one hands out its stream once connected and closes the link on release.
        /// </summary>
        [Fact]
        public void TcpTransportsWriteDataAndRelease()
        {
            byte[] byteArrReply = { 0, 1, 0, 0, 0, 5, 1, 3, 2, 0, 7 };
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            try
            {
                ServeRepliesInPieces(objListener);
                TcpIpTransportSync objSync = (TcpIpTransportSync)ConnectionInfo.GetInstance("TCPIP", "127.0.0.1", iPort, 1, 500, true);
                Assert.True(objSync.Connect());
                Assert.Equal(byteArrReply, objSync.WriteData(byteArrReadRegister0));
                Assert.Null(objSync.WriteData(byteArrReadRegister0));
                objSync.ReleaseConnection();

                Task<bool> objClosed = ServeRepliesInPieces(objListener);
                TcpIpTransportAsync objAsync = new TcpIpTransportAsync("TCPIP", "127.0.0.1", iPort, 1, 2000, true);
                Assert.NotNull(objAsync.GetOutputStream());
                Assert.Equal(byteArrReply, objAsync.WriteData(byteArrReadRegister0));
                objAsync.ReleaseConnection();
                Assert.True(objClosed.Result);
            }
            finally
            {
                objListener.Stop();
            }
        }

        [Fact]
        public void WriteReadAndWriteOneOverModbusRtu()
        {
            WriteReadAndWriteOne(new DeviceLink("RTU"));
        }

        [Fact]
        public void WriteReadAndWriteOneOverModbusAsciiWithCharAndLineDelays()
        {
            WriteReadAndWriteOne(new DeviceLink("ASCII", true, 2, 20));
        }

        [Fact]
        public void WriteReadAndWriteOneOverUsbHid()
        {
            WriteReadAndWriteOne(new DeviceLink("USB"));
            using (DeviceLink objLink = new DeviceLink("USB"))
            {
                // Writing 30 registers makes a 67-byte frame, sent as two reports.
                byte[] byteArrValues = new byte[60];
                byteArrValues[58] = 0x07;
                DeviceLink.Reply<WriteMultipleRegisterResponse>(objLink.objModbusDevice.WriteMultipleRegister(0, 30, byteArrValues));
                Assert.Equal(new[] { 0, 7 }, DeviceLink.Reply<ReadMultipleRegisterResponse>(objLink.objModbusDevice.ReadMultipleRegister(28, 2)).GetRegisterValues());
            }
        }

        /// <summary>
        /// A reply to "read register 0" on a link that answers with the given bytes; on TCP they
        /// follow the request's transaction id, or another one whose second byte 0x83 the library
        /// then decodes, header and all, as an exception reply.
        /// </summary>
        [Theory]
        [InlineData("TCPIP", false, "000000050103020007", enumResponseState.SUCCESSFULL)]
        [InlineData("TCPIP", true, "000000050103020007", enumResponseState.FAILED)]
        [InlineData("RTU", false, "0103020007F986", enumResponseState.SUCCESSFULL)]
        [InlineData("RTU", false, "0103020007F987", enumResponseState.FAILED)]
        [InlineData("RTU", false, "01", enumResponseState.FAILED)]
        [InlineData("ASCII", false, ":0103020007F3\r\n", enumResponseState.SUCCESSFULL)]
        [InlineData("ASCII", false, ":0103020007F4\r\n", enumResponseState.FAILED)]
        public void RepliesAreCheckedByTransactionIdCrcOrLrc(string strCommunicationType, bool bOtherTransactionId, string strReply, enumResponseState enumExpected)
        {
            byte[] byteArrReply = strReply.StartsWith(":") ? System.Text.Encoding.ASCII.GetBytes(strReply) : ByteUtility.GetByteArrayFromHexString(strReply);
            ScriptedLink objLink = new ScriptedLink(strCommunicationType, byteArrRequest => strCommunicationType != "TCPIP" ? byteArrReply
                : ByteUtility.Combine(bOtherTransactionId ? new byte[] { (byte)~byteArrRequest[0], 0x83 } : ByteUtility.GetTruncatedBytes(byteArrRequest, 2), byteArrReply));
            ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance(strCommunicationType, 0, 0);
            try
            {
                ModbusFutureResponse objModbusFutureResponse = new ModbusDevice(1, objLink).ReadMultipleRegister(0, 1);
                Assert.Equal(enumExpected, DeviceLink.FutureState(objModbusFutureResponse));
            }
            finally
            {
                objModbusTransportService.FlushInstance();
            }
        }
    }
}
