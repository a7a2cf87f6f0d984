using System;
using com.dalrodor.modbus;
using Xunit;

namespace ModbusCoreTest
{
    /// <summary>
    /// Jobs 1 to 4: write registers, read them back and write one register over each link.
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
        public void Job4_UsbHid()
        {
            WriteReadAndWriteOne(new DeviceLink("USB"));
        }
    }
}
