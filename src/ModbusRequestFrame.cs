/*
 * Holds the device address, function code and data of one Modbus request, set through internal
 * setters by ModbusDevice. GetRequestFrame joins them as address byte, function code byte, then
 * data, and writes a trace line each time it builds the frame.
 */
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
    public class ModbusRequestFrame
    {
        private byte byteDeviceAddress, byteFunctionCode;
        private byte[] byteArrData;

        internal ModbusRequestFrame()
        {

        }

        internal void Create()
        {
        }

        internal void SetDeviceAddress(byte byteDeviceAddress)
        {
            this.byteDeviceAddress = byteDeviceAddress;
        }

        internal void SetFunctionCode(byte byteFunctionCode)
        {
            this.byteFunctionCode = byteFunctionCode;
        }

        internal void SetData(byte[] byteArrData)
        {
            this.byteArrData = byteArrData;
        }

        /// <summary>
        /// E.g. address 0x01, function 0x03 and four data bytes give a six-byte frame; no checksum
        /// is added here, the ASCII sender appends its LRC afterwards.
        /// </summary>
        public byte[] GetRequestFrame()
        {
            byte[] byteArrDeviceAddress = new byte[1];
            byteArrDeviceAddress[0] = byteDeviceAddress;
            byte[] byteArrFunctionCode = new byte[1];
            byteArrFunctionCode[0] = byteFunctionCode;
            byte[] byteArrModbusRequestFrame = ByteUtility.Combine(byteArrDeviceAddress, byteArrFunctionCode, byteArrData);
            GeneralUtility.TraceService("Aq_ModbusRequestFrame.txt", " other ");
            return byteArrModbusRequestFrame;
        }
    }
}
