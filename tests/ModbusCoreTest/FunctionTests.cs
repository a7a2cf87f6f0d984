/*
 * Drives ModbusDevice against a device over Modbus TCP or a scripted link, and checks how replies
 * are decoded. The tests cover device identification objects and their union, file record
 * sub-requests, user-defined functions and exception replies. Most tests work inside a DeviceLink
 * using block. Tests with a ScriptedLink instead obtain the transport service themselves and flush
 * it in finally, so it is released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.dalrodor.modbus;
using Xunit;

namespace ModbusCoreTest
{
    /// <summary>
    /// Over Modbus TCP: device identification, file records, user-defined functions
    /// and exception replies.
    /// </summary>
    public class FunctionTests
    {
        [Fact]
        public void DeviceIdentificationAndUnionOfReplies()
        {
            using (DeviceLink objLink = new DeviceLink("TCPIP"))
            {
                ReadEncapsulatedInterfaceTransportResponse objAll = DeviceLink.Reply<ReadEncapsulatedInterfaceTransportResponse>(
                    objLink.objModbusDevice.ReadEncapsulatedInterfaceTransport(0x0E, 0x01, 0x00));
                // The reply echoes MEI type 0x0E, and it counts all three objects because the read
                // starts at object 0.
                Assert.Equal(0x0E, objAll.GetMEIType());
                Assert.Equal(3, objAll.GetNumberOfObjects());
                Assert.Equal(new[] { "DeviceMaker", "MB-100", "V1.2" },
                    objAll.GetAllMEIObject().Values.Select(objMEIObject => Encoding.ASCII.GetString(objMEIObject.GetObjectValue())));

                // Starting at object 2 returns only the last object, so this dictionary has a
                // single key.
                IDictionary<byte, MEIObject> objFromRevision = DeviceLink.Reply<ReadEncapsulatedInterfaceTransportResponse>(
                    objLink.objModbusDevice.ReadEncapsulatedInterfaceTransport(0x0E, 0x01, 0x02)).GetAllMEIObject();
                MEIObject objRevision = objFromRevision[2];
                Assert.Equal(new byte[] { 2 }, objFromRevision.Keys);

                // The main list keeps its own objects and gains those it lacks.
                IDictionary<byte, MEIObject> objUnion = MEIObject.GetUnionOfMEIObjectList(objFromRevision, objAll.GetAllMEIObject());
                Assert.Equal(new byte[] { 0, 1, 2 }, objUnion.Keys.OrderBy(byteId => byteId));
                // The first list's own object for id 2 is kept as the same instance and is not
                // replaced by the second list's copy.
                Assert.Same(objRevision, objUnion[2]);
                // With no first list, the second list itself comes back, not a new dictionary.
                Assert.Same(objFromRevision, MEIObject.GetUnionOfMEIObjectList(null, objFromRevision));
            }
        }

        [Fact]
        public void FileRecordsOneSubRequestAndAList()
        {
            using (DeviceLink objLink = new DeviceLink("TCPIP"))
            {
                ModbusDevice objModbusDevice = objLink.objModbusDevice;
                // File 1, records 5 to 7 are registers 10005 to 10007.
                DeviceLink.Reply<WriteMultipleRegisterResponse>(objModbusDevice.WriteMultipleRegister(10005, 3, new byte[] { 0x01, 0x00, 0x02, 0x00, 0x03, 0x00 }));
                // Register 100 holds 9, which is record 100 of file 0 in the second read below.
                DeviceLink.Reply<WriteSingleRegisterResponse>(objModbusDevice.WriteSingleRegister(100, new byte[] { 0x09, 0x00 }));

                // One sub-request gives exactly one record. It carries reference type 6, and its
                // values are 1, 2 and 3 because each host-order pair such as 01 00 reads back as
                // 1.
                FileRecordResponse objRecords = Assert.Single(DeviceLink.Reply<ReadFileRecordResponse>(objModbusDevice.ReadFileRecord(6, 1, 5, 3)).GetAllFileRecord());
                Assert.Equal(6, objRecords.GetRefType());
                Assert.Equal(new[] { 1, 2, 3 }, objRecords.GetRegisterValues());

                // Both sub-requests travel in one frame, and the records come back in request
                // order.
                List<FileRecordResponse> lstRecords = DeviceLink.Reply<ReadFileRecordResponse>(objModbusDevice.ReadFileRecord(new List<FileRecordRequest>
                {
                    new FileRecordRequest(6, 1, 6, 2),
                    new FileRecordRequest(6, 0, 100, 1)
                })).GetAllFileRecord();
                // Records 6 and 7 of file 1 skip the first written value.
                Assert.Equal(new[] { 2, 3 }, lstRecords[0].GetRegisterValues());
                Assert.Equal(new[] { 9 }, lstRecords[1].GetRegisterValues());
            }
        }

        [Fact]
        public void UserDefinedFunctionRefusedWhileBusy()
        {
            using (DeviceLink objLink = new DeviceLink("TCPIP", false))
            {
                ModbusDevice objModbusDevice = objLink.objModbusDevice;
                // The service isn't started until StartService below, so this write stays
                // outstanding. UserDefinedFunction on the same link then throws "Connection is
                // busy" rather than waiting.
                ModbusFutureResponse objWritten = objModbusDevice.WriteMultipleRegister(200, 2, new byte[] { 0x01, 0x02, 0x03, 0x04 });
                Assert.Equal("Connection is busy", Assert.Throws<Exception>(() => objModbusDevice.UserDefinedFunction(0x04, new byte[] { 0x00, 0xC8, 0x00, 0x02 })).Message);

                objLink.StartService();
                // Once the service runs, the write left outstanding above completes.
                DeviceLink.Reply<WriteMultipleRegisterResponse>(objWritten);
                // Function 4 reads the registers as the wire holds them, high byte first, without
                // the swap that function 3 makes.
                UserDefinedFunctionResponse objRead = DeviceLink.Reply<UserDefinedFunctionResponse>(objModbusDevice.UserDefinedFunction(0x04, new byte[] { 0x00, 0xC8, 0x00, 0x02 }));
                // Two registers give a byte count of 4. Host bytes 01 02 03 04 went out swapped as
                // 02 01 04 03, and function 4 returns them unswapped.
                Assert.Equal(4, objRead.GetByteCount());
                Assert.Equal(new byte[] { 0x02, 0x01, 0x04, 0x03 }, objRead.GetByteValues());
                Assert.Equal(new[] { 0x0102, 0x0304 }, objRead.GetRegisterValues());
            }
        }

        [Fact]
        public void UserDefinedFunctionWithoutDataSendsTheFunctionCodeAlone()
        {
            // Every request gets the same reply: its own transaction id, length 3, unit 1,
            // function 0xC1 and exception code 1.
            ScriptedLink objLink = new ScriptedLink("TCPIP", byteArrRequest => new byte[] { byteArrRequest[0], byteArrRequest[1], 0, 0, 0, 3, 1, 0xC1, 1 });
            ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance("TCPIP", 0, 0);
            try
            {
                ModbusDevice objModbusDevice = new ModbusDevice(1, objLink);
                DeviceLink.FutureState(objModbusDevice.ReadMultipleRegister(100, 3));
                DeviceLink.FutureState(objModbusDevice.UserDefinedFunction(0x41, null));
                // Skip(2) drops the transaction id. Protocol 0 and length 2 follow, the length
                // counting only the unit id and function 0x41, so a null data array adds no bytes.
                Assert.Equal(new byte[] { 0, 0, 0, 2, 1, 0x41 }, objLink.GetRequest().Skip(2));
            }
            finally
            {
                objModbusTransportService.FlushInstance();
            }
        }

        [Fact]
        public void ReplyDataFromAnOffsetAndAFloatInTwoRegisters()
        {
            // A user-defined reply: count 4, then 1.5 as a single-precision value in two registers.
            byte[] byteArrFloat = BitConverter.GetBytes(1.5f);
            // The frame is unit 1, function 0x41 and count 4, then the four host-order bytes of
            // 1.5f.
            UserDefinedFunctionResponse objResponse = new UserDefinedFunctionResponse(new byte[] { 1, 0x41, 4 }.Concat(byteArrFloat).ToArray());
            // GetData(1) skips the count byte, leaving exactly the four float bytes.
            Assert.Equal(byteArrFloat, objResponse.GetData(1));
            Assert.Equal(1.5f, new DataStream(byteArrFloat).ReadFloat(objResponse.GetData(1)));
        }

        [Fact]
        public void ExceptionReplyGivesItsCode()
        {
            using (DeviceLink objLink = new DeviceLink("TCPIP"))
            {
                // The device does not answer function 0x41. It replies with 0xC1 (0x41 with the
                // top bit set) and exception code 0x01.
                ExceptionResponse objException = DeviceLink.Reply<ExceptionResponse>(objLink.objModbusDevice.UserDefinedFunction(0x41, new byte[] { 0x00, 0x01 }));
                Assert.Equal(0xC1, objException.GetFunction());
                Assert.Equal(0x01, objException.GetExceptioncode());
            }
        }
    }
}
