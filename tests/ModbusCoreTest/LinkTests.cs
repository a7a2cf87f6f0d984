using System;
using com.dalrodor.modbus;
using com.dalrodor.util;
using Xunit;

namespace ModbusCoreTest
{
    /// <summary>
    /// Jobs 1 to 4: write registers, read them back and write one register over each link, and the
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
        public void Job1_ModbusTcp()
        {
            WriteReadAndWriteOne(new DeviceLink("TCPIP"));
        }

        [Fact]
        public void Job2_ModbusRtu()
        {
            WriteReadAndWriteOne(new DeviceLink("RTU"));
        }

        [Fact]
        public void Job3_ModbusAsciiWithCharAndLineDelays()
        {
            WriteReadAndWriteOne(new DeviceLink("ASCII", true, 2, 20));
        }

        [Fact]
        public void Job4_UsbHid()
        {
            WriteReadAndWriteOne(new DeviceLink("USB"));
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
