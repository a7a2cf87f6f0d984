/*
 * Parses the command line into a link, sends device 1 one request of each kind and prints every
 * reply, then flushes the transport service and exits with 0. Main picks both the communication
 * type string and the matching ConnectionInfo.GetInstance overload from the first argument, and
 * passes that same string to ModbusTransportService.GetInstance, so the two always agree. Each
 * request returns a ModbusFutureResponse at once. Print blocks on it, prints it and hands the
 * response back, so Main can cast it and print the register bytes.
 */
using System;
using System.IO.Ports;
using com.dalrodor.modbus;
using com.dalrodor.util;

namespace ModbusExample
{
    /// <summary>
    /// Opens the link named by the arguments (tcp HOST PORT, rtu PATH, ascii PATH, usb VID PID),
    /// sends one request of each kind to device 1 and prints each decoded reply. Register values
    /// are passed in host byte order (BitConverter.GetBytes), as the library swaps them for the wire.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ConnectionInfo objConnectionInfo;
            string strCommunicationType;
            // With fewer than two arguments the switch sees the empty string and takes the usage
            // branch, which exits with code 2.
            switch (args.Length > 1 ? args[0] : "")
            {
                case "tcp":
                    strCommunicationType = "TCPIP";
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, args[1], int.Parse(args[2]), 3, 1000, true);
                    break;
                case "rtu":
                case "ascii":
                    // ToUpper turns rtu or ascii into RTU or ASCII; both serial links use fixed
                    // settings of 9600 baud and no parity.
                    strCommunicationType = args[0].ToUpper();
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, args[1], 9600, Parity.None, "None", 3, 500, true);
                    break;
                case "usb":
                    strCommunicationType = "USB";
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, int.Parse(args[1]), int.Parse(args[2]), 3, 1000, true);
                    break;
                default:
                    Console.Error.WriteLine("usage: ModbusExample.exe tcp HOST PORT | rtu PATH | ascii PATH | usb VID PID");
                    return 2;
            }
            ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance(strCommunicationType, 2, 5);
            ModbusDevice objModbusDevice = new ModbusDevice(1, objConnectionInfo);

            // The bytes are in host order, so 0B 00, 16 00 and 21 00 read back as the register
            // values 11, 22 and 33 once the library swaps each pair for the wire.
            Print("write registers 100-102", objModbusDevice.WriteMultipleRegister(100, 3, new byte[] { 0x0B, 0x00, 0x16, 0x00, 0x21, 0x00 }));
            ReadMultipleRegisterResponse objReadResponse = Print("read registers 100-102", objModbusDevice.ReadMultipleRegister(100, 3)) as ReadMultipleRegisterResponse;
            if (objReadResponse != null)
                Console.WriteLine("  register bytes: " + ByteUtility.ByteArrayToString(objReadResponse.GetByteValues()));
            // Register 101 becomes 44 (2C 00 in host order), so the registers read back as 11, 44
            // and 33.
            Print("write register 101", objModbusDevice.WriteSingleRegister(101, new byte[] { 0x2C, 0x00 }));
            // 0x0E is the device identification MEI type, 0x01 the basic read code, and 0x00 the
            // first object id asked for.
            Print("read device identification", objModbusDevice.ReadEncapsulatedInterfaceTransport(0x0E, 0x01, 0x00));
            Print("read file 0, records 100-102", objModbusDevice.ReadFileRecord(6, 0, 100, 3));
            // The data here is raw wire order: 00 64 is start address 100 and 00 03 is the count,
            // high byte first, with no swap applied.
            UserDefinedFunctionResponse objUserResponse = Print("user-defined function 0x04", objModbusDevice.UserDefinedFunction(0x04, new byte[] { 0x00, 0x64, 0x00, 0x03 })) as UserDefinedFunctionResponse;
            if (objUserResponse != null)
                Console.WriteLine("  bytes as sent: " + ByteUtility.ByteArrayToString(objUserResponse.GetByteValues()));

            objModbusTransportService.FlushInstance();
            return 0;
        }

        private static ModbusResponse Print(string strRequest, ModbusFutureResponse objModbusFutureResponse)
        {
            // A null result is passed back as it is, so the caller's "as" cast also yields null
            // and its extra line is skipped.
            ModbusResponse objModbusResponse = objModbusFutureResponse.GetModbusResponseWithTimeout(10000);
            if (objModbusResponse == null)
            {
                Console.WriteLine(strRequest + ": no reply");
                return null;
            }
            Console.WriteLine(strRequest + ": " + objModbusResponse.GetState() + ", " + objModbusResponse.GetType().Name);
            // An exception reply prints its code instead of its data.
            if (objModbusResponse is ExceptionResponse)
                Console.WriteLine("  exception code: " + ((ExceptionResponse)objModbusResponse).GetExceptioncode());
            else if (objModbusResponse.GetData() != null)
                Console.WriteLine("  data: " + ByteUtility.ByteArrayToString(objModbusResponse.GetData()));
            return objModbusResponse;
        }
    }
}
