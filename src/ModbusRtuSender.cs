using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

using com.dalrodor.modbus.util;
using com.dalrodor.util;


namespace com.dalrodor.modbus
{
    /// <summary>
    /// Frames RTU requests by appending a CRC16 and remembers that CRC; a reply is checked against
    /// its own CRC.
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
            byte[] byteArrRequestData = GetRtuRequest(byteArrData);


            return byteArrRequestData;
        }



        internal override void WriteData(Stream objOutputStream, byte[] byteArrData)
        {
            objOutputStream.Write(byteArrData, 0, byteArrData.Length);
        }



        /// <summary>
        /// An RTU frame has no length field: it ends where the line falls silent, so this reads
        /// until a read times out (the port's ReadTimeout) and returns what came, or null.
        /// </summary>
        internal override Byte[] ReadData(Stream objOutputStream)
        {
            MemoryStream objReceivedStream = new MemoryStream();
            Byte[] byteArrBuffer = new byte[256];
            try
            {
                int iRead;
                while ((iRead = objOutputStream.Read(byteArrBuffer, 0, byteArrBuffer.Length)) > 0)
                    objReceivedStream.Write(byteArrBuffer, 0, iRead);
            }
            catch (TimeoutException)
            {
            }
            return objReceivedStream.Length > 0 ? objReceivedStream.ToArray() : null;
        }
        /// <summary>
        /// Keeps the CRC value of the last request built.
        /// </summary>
        internal byte[] GetRtuRequest(byte[] byteArrData)
        {
            int iCrc = ModbusUtility.GetCrc16(byteArrData);
            // The two CRC bytes, the high byte of GetCrc16's value first.
            byte[] byteArrCrc = BitConverter.GetBytes((UInt16)iCrc);
            iCrcModbus = iCrc;
            if (ModbusUtility.bBigEndian)
                byteArrCrc = ByteUtility.ReverseBytes(byteArrCrc);
            byte[] byteArrRtuFrame= ByteUtility.Combine(byteArrData, byteArrCrc);
            return byteArrRtuFrame;
        }
        
    }
}
