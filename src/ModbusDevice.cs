/*
 * Builds Modbus request frames for one device address and hands them to
 * ModbusTransportService.Submit, which returns a ModbusFutureResponse for the caller. Each request
 * method fills the single ModbusRequestFrame held in objModbusRequestFrame with the address, a
 * function code from ModbusConstants and a data part. It then marks the connection BUSY and
 * submits that same frame object. Multi-byte fields come from BitConverter in machine order and
 * are reversed when ModbusUtility.bBigEndian is set. Only UserDefinedFunction checks the BUSY
 * state first, throwing when it is set.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Runtime.CompilerServices;
using System.Timers;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

[assembly: InternalsVisibleTo("ModbusCoreTest")]
namespace com.dalrodor.modbus
{
    public class ModbusDevice
    {
        /// <summary>
        /// The 0x3C initializer never survives construction, since the constructor assigns the
        /// address passed in.
        /// </summary>
        private byte byteDeviceAddress = 0x3C;
        ConnectionInfo objConnectionInfo;
        /// <summary>
        /// Shared by every request method and returned by GetModbusRequestFrame; each request
        /// overwrites its address, function code and data.
        /// </summary>
        private ModbusRequestFrame objModbusRequestFrame = new ModbusRequestFrame();

        /// <summary>
        /// To Initialize Modbus Device
        /// </summary>
        /// <param name="byteDeviceAddress">Device address</param>
        /// <param name="objConnectionInfo">Communication media</param>
        public ModbusDevice(byte byteDeviceAddress, ConnectionInfo objConnectionInfo)
        {
            this.byteDeviceAddress = byteDeviceAddress;
            this.objConnectionInfo = objConnectionInfo;
        }

        public byte GetDeviceAddress()
        {
            return this.byteDeviceAddress;
        }

        /// <summary>
        /// Takes effect at the next request method call, which copies the address into the frame.
        /// </summary>
        public void SetDeviceAddres(byte byteDeviceAddress)
        {
            this.byteDeviceAddress = byteDeviceAddress;
        }

        public ModbusRequestFrame GetModbusRequestFrame()
        {
            return this.objModbusRequestFrame;
        }

        /// <summary>
        /// Data is the start address then the register count, two bytes each; e.g. address 0x0010
        /// and count 2 give 00 10 00 02 once reversed for big-endian on a little-endian machine.
        /// </summary>
        public ModbusFutureResponse ReadMultipleRegister(UInt16 usRegisterAddress, UInt16 usRegisterCount)
        {
            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.ReadMultipleRegister;

            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);

            // BitConverter.GetBytes follows the machine's byte order, so on a little-endian
            // machine 0x0102 comes out as 02 01 and the reversal below makes it 01 02.
            byte[] byteArrRegisterAddress = BitConverter.GetBytes(usRegisterAddress);
            byte[] byteArrRegisterCount = BitConverter.GetBytes(usRegisterCount);
            if (ModbusUtility.bBigEndian)
            {
                byteArrRegisterAddress = ByteUtility.ReverseBytes(byteArrRegisterAddress);
                byteArrRegisterCount = ByteUtility.ReverseBytes(byteArrRegisterCount);
            }

            byte[] byteArrRequestFrame = ByteUtility.Combine(byteArrRegisterAddress, byteArrRegisterCount);

            objModbusRequestFrame.SetData(byteArrRequestFrame);

            // BUSY is set before queuing; UserDefinedFunction refuses to send while it stays set.
            objConnectionInfo.SetState(enumState.BUSY);

            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }

        /// <summary>
        /// Data is address (2), register count (2), a byte count (1), then the values, which are
        /// reversed register by register when bBigEndian is set.
        /// </summary>
        public ModbusFutureResponse WriteMultipleRegister(UInt16 usRegisterAddress, UInt16 usRegisterCount, byte[] byteArrRegisterValues)
        {

            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.WriteMultipleRegister;
            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);

            byte[] byteArrRegisterAddress = BitConverter.GetBytes(usRegisterAddress);
            byte[] byteArrRegisterCount = BitConverter.GetBytes(usRegisterCount);

            if (ModbusUtility.bBigEndian)
            {
                byteArrRegisterAddress = ByteUtility.ReverseBytes(byteArrRegisterAddress);
                byteArrRegisterCount = ByteUtility.ReverseBytes(byteArrRegisterCount);

                byteArrRegisterValues = ByteUtility.ReverseBytesRegisterWise(byteArrRegisterValues);
            }

            // Two bytes per register, truncated to a byte: 10 registers give 20 (0x14), but 128
            // give 256, which wraps to 0.
            byte bNoOfDataBytes = (byte)(usRegisterCount * 2);
            byte[] byteArrNoOfDataBytes = new byte[1];
            byteArrNoOfDataBytes[0] = bNoOfDataBytes;

            byte[] byteArrRegisterAddressCount = ByteUtility.Combine(byteArrRegisterAddress, byteArrRegisterCount);
            byte[] byteArrNoOfDataAndValues = ByteUtility.Combine(byteArrNoOfDataBytes, byteArrRegisterValues);

            byte[] byteArrRegisterAccessInfo = ByteUtility.Combine(byteArrRegisterAddressCount, byteArrNoOfDataAndValues);

            objModbusRequestFrame.SetData(byteArrRegisterAccessInfo);
            objConnectionInfo.SetState(enumState.BUSY);
            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }


        /// <summary>
        /// Data is the address followed directly by byteArrRegisterValues, with no count field; the
        /// values are reversed per register when bBigEndian is set.
        /// </summary>
        public ModbusFutureResponse WriteSingleRegister(UInt16 usRegisterAddress, Byte[] byteArrRegisterValues)
        {
            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.WriteSingleRegister;
            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);

            byte[] byteArrRegisterAddress = BitConverter.GetBytes(usRegisterAddress);

            if (ModbusUtility.bBigEndian)
            {
                byteArrRegisterAddress = ByteUtility.ReverseBytes(byteArrRegisterAddress);
                byteArrRegisterValues = ByteUtility.ReverseBytesRegisterWise(byteArrRegisterValues);
            }

            byte[] byteArrRegisterAccessInfo = ByteUtility.Combine(byteArrRegisterAddress, byteArrRegisterValues);

            objModbusRequestFrame.SetData(byteArrRegisterAccessInfo);
            objConnectionInfo.SetState(enumState.BUSY);
            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }

        /// <summary>
        /// Data is exactly three single bytes, MEI type, read device id code and object id, so no
        /// byte-order handling is applied.
        /// </summary>
        public ModbusFutureResponse ReadEncapsulatedInterfaceTransport(byte byteMeiType, byte byteReadDeviceIdCode, byte byteObjectId)
        {
            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.ReadEncapsulatedInterfaceTransport;
            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);
            byte[] byteArrMeiType = new byte[1];
            byteArrMeiType[0] = byteMeiType;
            byte[] byteArrReadDeviceIdCode = new byte[1];
            byteArrReadDeviceIdCode[0] = byteReadDeviceIdCode;
            byte[] byteArrObjectId = new byte[1];
            byteArrObjectId[0] = byteObjectId;
            byte[] requestFrame = ByteUtility.Combine(byteArrMeiType, byteArrReadDeviceIdCode, byteArrObjectId);
            objModbusRequestFrame.SetData(requestFrame);
            objConnectionInfo.SetState(enumState.BUSY);
            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }

        /// <summary>
        /// Builds one file record sub-request: a length byte, then reference type (1), file number
        /// (2), record number (2) and record length (2).
        /// </summary>
        public ModbusFutureResponse ReadFileRecord(byte byteReferenceType, UInt16 usFileNumber, UInt16 usRecordNumber, UInt16 usRecordLength)
        {
            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.ReadFileRecord;
            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);

            byte[] byteArrRecordDataLength = new byte[1];
            // Fixed at 7 because one record is 1 + 2 + 2 + 2 bytes.
            byteArrRecordDataLength[0] = 0x07;

            byte[] byteArrReferenceType = new byte[1];
            byteArrReferenceType[0] = byteReferenceType;

            byte[] byteArrFileNumber = BitConverter.GetBytes(usFileNumber);
            byte[] byteArrRecordNumber = BitConverter.GetBytes(usRecordNumber);
            byte[] byteArrRecordLength = BitConverter.GetBytes(usRecordLength);

            if (ModbusUtility.bBigEndian)
            {
                byteArrFileNumber = ByteUtility.ReverseBytes(byteArrFileNumber);
                byteArrRecordNumber = ByteUtility.ReverseBytes(byteArrRecordNumber);
                byteArrRecordLength = ByteUtility.ReverseBytes(byteArrRecordLength);
            }

            byte[] byteArrRecord1 = ByteUtility.Combine(byteArrRecordDataLength, byteArrReferenceType, byteArrFileNumber);
            byte[] byteArrRecord2 = ByteUtility.Combine(byteArrRecordNumber, byteArrRecordLength);
            byte[] byteArrRecord = ByteUtility.Combine(byteArrRecord1, byteArrRecord2);

            objModbusRequestFrame.SetData(byteArrRecord);
            objConnectionInfo.SetState(enumState.BUSY);
            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }

        /// <summary>
        /// Same record layout as the single-record overload, but the records follow in list order
        /// and one leading length byte covers them all.
        /// </summary>
        public ModbusFutureResponse ReadFileRecord(List<FileRecordRequest> lstFileRecordRequest)
        {
            byte byteFunctionCode = (byte)ModbusConstants.FunctionCode.ReadFileRecord;
            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);


            // Placeholder for the total length, filled in after the loop.
            byte[] byteArrRecordDataLength = new byte[1];
            byteArrRecordDataLength[0] = 0x00;


            byte[] byteArrFinalBytes = null;
            int iNumberOfBytes = 0;

            for (int i = 0; i < lstFileRecordRequest.Count; i++)
            {

                FileRecordRequest objFileRecordRequest = lstFileRecordRequest[i];
                byte[] byteArrReferenceType = new byte[1];
                byteArrReferenceType[0] = objFileRecordRequest.GetReferenceType();
                byte[] byteArrFileNumber = BitConverter.GetBytes(objFileRecordRequest.GetFileNumber());
                byte[] byteArrRecordNumber = BitConverter.GetBytes(objFileRecordRequest.GetRecordNumber());
                byte[] byteArrRecordLength = BitConverter.GetBytes(objFileRecordRequest.GetRecordLength());
                if (ModbusUtility.bBigEndian)
                {
                    byteArrFileNumber = ByteUtility.ReverseBytes(byteArrFileNumber);
                    byteArrRecordNumber = ByteUtility.ReverseBytes(byteArrRecordNumber);
                    byteArrRecordLength = ByteUtility.ReverseBytes(byteArrRecordLength);
                }
                byte[] byteArrRecord1 = ByteUtility.Combine(byteArrReferenceType, byteArrFileNumber);
                byte[] byteArrRecord2 = ByteUtility.Combine(byteArrRecordNumber, byteArrRecordLength);
                byte[] byteArrRecord = ByteUtility.Combine(byteArrRecord1, byteArrRecord2);
                // Each record adds 7 bytes, so 3 records give a total of 21.
                iNumberOfBytes += byteArrRecord.Length;
                // The first record starts the buffer; later ones are appended behind it.
                if (byteArrFinalBytes == null)
                {
                    byteArrFinalBytes = byteArrRecord;
                }
                else
                {
                    byteArrFinalBytes = ByteUtility.Combine(byteArrFinalBytes, byteArrRecord);
                }
            }
            // The cast keeps only the low byte: 36 records give 252, but 37 give 259, which wraps
            // to 3.
            byteArrRecordDataLength[0] = (byte)iNumberOfBytes;
            byteArrFinalBytes = ByteUtility.Combine(byteArrRecordDataLength, byteArrFinalBytes);

            objModbusRequestFrame.SetData(byteArrFinalBytes);
            objConnectionInfo.SetState(enumState.BUSY);

            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }


        /// <summary>
        /// Sends any function code with caller-supplied data, which goes into the frame as given,
        /// with no byte-order reversal.
        /// </summary>
        public ModbusFutureResponse UserDefinedFunction(byte byteFunctionCode, byte[] byteArrRegisterValues)
        {
            // The only request method that checks the state; a connection left BUSY by an earlier
            // request makes this throw.
            if (objConnectionInfo.GetState() == enumState.BUSY)
            {
                throw new Exception("Connection is busy");
            }

            objModbusRequestFrame.SetDeviceAddress(byteDeviceAddress);
            objModbusRequestFrame.SetFunctionCode(byteFunctionCode);

            // With null or empty data the frame holds the function code alone.
            objModbusRequestFrame.SetData(byteArrRegisterValues);

            objConnectionInfo.SetState(enumState.BUSY);
            return ModbusTransportService.Submit(objModbusRequestFrame, objConnectionInfo);
        }

    }
}
