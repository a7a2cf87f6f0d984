using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

using com.dalrodor.modbus.util;
using com.dalrodor.util;


namespace com.dalrodor.modbus
{
    /// <summary>
    /// Frames RTU requests by appending a CRC16 and remembers that CRC so the reply can be checked
    /// against it.
    /// </summary>
    internal class ModbusRtuSender : Sender
    {


        int iCrcModbus;

        internal ModbusRtuSender(int iSenderId, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection)
            : base(iSenderId, objRequestBlockingCollection)
        {

        }

        internal override UInt16 GetTransactionIdentifier()
        {
            return 0;
        }

        internal override int GetCrcModbus()
        {
            return iCrcModbus;
        }

        internal override Byte GetLrcModbus()
        {
            return 0;
        }
        internal override Byte[] CreateBytes(ModbusRequestFrame objModbusRequestFrame)
        {
            byte[] byteArrData = objModbusRequestFrame.GetRequestFrame();
            ByteUtility.ByteArrayToString(byteArrData);
            byte[] byteArrRequestData = null;
            byteArrRequestData = GetRtuRequest(byteArrData);


            return byteArrRequestData;
        }



        internal override void WriteData(Stream objOutputStream, byte[] byteArrData)
        {
            objOutputStream.Write(byteArrData, 0, byteArrData.Length);
        }



        /// <summary>
        /// Reads a 6-byte header and takes a payload length from bytes 5 and 6 of it; reading at
        /// index 5 needs two bytes, so ToUInt16 throws on this 6-byte array.
        /// </summary>
        internal override Byte[] ReadData(Stream objOutputStream)
        {
            Byte[] byteArrMbapHeader = new byte[6];
            objOutputStream.Read(byteArrMbapHeader, 0, byteArrMbapHeader.Length);

            UInt16 usLength = BitConverter.ToUInt16(byteArrMbapHeader, 5);
            byte[] byteArrPayload = new byte[usLength];
            objOutputStream.Read(byteArrPayload, 0, byteArrPayload.Length);

            Byte[] byteArrReceivedData = ByteUtility.Combine(byteArrMbapHeader, byteArrPayload);

            return byteArrReceivedData;
        }
        /// <summary>
        /// Keeps the CRC value of the last request built; UpdateFutureResponse later compares the
        /// reply against it, so building another request in between would change the expected
        /// value.
        /// </summary>
        internal byte[] GetRtuRequest(byte[] byteArrData)
        {
            int iCrc = ModbusUtility.GetCrc16(byteArrData);
            // GetBytes on an int gives four bytes, so all four are appended to the frame, not two.
            byte[] byteArrCrc = BitConverter.GetBytes(iCrc);
            iCrcModbus = iCrc;
            if (!ModbusUtility.bBigEndian)
                byteArrCrc = ByteUtility.ReverseBytes(byteArrCrc);
            byte[] byteArrRtuFrame= ByteUtility.Combine(byteArrData, byteArrCrc);
            return byteArrRtuFrame;
        }
        
    }
}
