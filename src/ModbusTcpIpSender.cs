/*
 * Frames each request with a 6-byte MBAP header numbered from a counter shared by all instances,
 * writes it, and reads back a reply whose length comes from the reply's own header. CreateBytes
 * calls GetTcpIpRequest, which also records the identifier it used in the instance.
 * GetTransactionIdentifier hands that value to Sender.UpdateFutureResponse, which compares it with
 * the reply's first two bytes. Every 16-bit header field follows ModbusUtility.bBigEndian, both
 * when framing and when reading back.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

using com.dalrodor.modbus.util;
using com.dalrodor.util;


namespace com.dalrodor.modbus
{
    internal class ModbusTcpIpSender : Sender
    {

        internal ModbusTcpIpSender(int iSenderId, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection) : base(iSenderId, objRequestBlockingCollection)
        {
            
        }


        

        /// <summary>
        /// Must run before the reply is checked, because it sets the identifier that
        /// GetTransactionIdentifier later returns.
        /// </summary>
        internal override Byte[] CreateBytes(ModbusRequestFrame objModbusRequestFrame)
        {
            byte[] byteArrData = objModbusRequestFrame.GetRequestFrame();
            byte[] byteArrTcpIpRequestData = GetTcpIpRequest(byteArrData);
            return byteArrTcpIpRequestData;
        }

        internal override void WriteData(Stream objOutputStream, byte[] byteArrData)
        {

            objOutputStream.Write(byteArrData, 0, byteArrData.Length);
        }

        /// <summary>
        /// Reads the 6-byte MBAP header, then as many bytes as its length field says, each in as
        /// many Read calls as it takes; a reply that ends or fails before that gives null.
        /// </summary>
        internal override Byte[] ReadData(Stream objOutputStream)
        {
            Byte[] byteArrMbapHeader = new byte[6];
            try
            {
                int iRead = ReadFully(objOutputStream, byteArrMbapHeader);
                GeneralUtility.TraceService("Aq_ModbusTcpIpSender.txt", "MBAP READ LENGTH : " + iRead);
                // Fewer than six bytes means the stream ended before a whole header arrived.
                if(iRead < byteArrMbapHeader.Length)
                return null;
            }
            catch (Exception objException)
            {
                GeneralUtility.TraceService("Aq_ModbusTcpIpSender.txt", " Exception ReadData : " + objException.ToString());
                return null;
            }

            // Bytes 4 and 5 are the length field. With bBigEndian set they are swapped before
            // BitConverter reads them, so on a little-endian host 00 06 gives 6. Without it they
            // are read as they are, and 00 06 gives 1536.
            Byte[] byteArrMessageLengthBytes = new Byte[2];
            byteArrMessageLengthBytes[0] = byteArrMbapHeader[4];
            byteArrMessageLengthBytes[1] = byteArrMbapHeader[5];
            if (ModbusUtility.bBigEndian)
                byteArrMessageLengthBytes = ByteUtility.ReverseBytes(byteArrMessageLengthBytes);
            UInt16 usMessageLength = BitConverter.ToUInt16(byteArrMessageLengthBytes, 0);
            
            GeneralUtility.TraceService("Aq_ModbusTcpIPSender.txt", " Mbap Header : " + ByteUtility.ByteArrayToString(byteArrMbapHeader));
            GeneralUtility.TraceService("Aq_ModbusTcpIPSender.txt", " usMessageLength " + usMessageLength + " bitconverter : " + BitConverter.IsLittleEndian);
            // A length of 0 gives an empty payload, and the header alone is returned.
            Byte[] byteArrPayload = new byte[usMessageLength];
            try
            {
                int iPayloadLength = ReadFully(objOutputStream, byteArrPayload);
                GeneralUtility.TraceService("Aq_ModbusTcpIpSender.txt", " READ BYTE ARRAY : " + ByteUtility.ByteArrayToString(byteArrPayload));
                if (iPayloadLength < byteArrPayload.Length)
                    return null;
            }
            catch (Exception objException)
            {
                GeneralUtility.TraceService("Aq_ModbusTcpIpSender.txt", "Exception in ReadData 2 : " + objException.ToString());
                return null;
            }
            Byte[] byteArrReceivedData = ByteUtility.Combine(byteArrMbapHeader, byteArrPayload);
            return byteArrReceivedData;
        }

        /// <summary>
        /// Reads until the buffer is full or the stream ends, and returns the count read.
        /// </summary>
        private static int ReadFully(Stream objInputStream, Byte[] byteArrBuffer)
        {
            // A Read that returns 0 ends the loop early, so the caller learns of a short reply
            // from the count. An error from Read is thrown to the caller instead.
            int iRead = 0, iCount;
            while (iRead < byteArrBuffer.Length && (iCount = objInputStream.Read(byteArrBuffer, iRead, byteArrBuffer.Length - iRead)) > 0)
                iRead += iCount;
            return iRead;
        }


        internal override ushort GetTransactionIdentifier()
        {

            return usThisTransactionIdentifier;
          
        }

        /// <summary>
        /// Shared by all instances and advanced only under objTransactionLock, so concurrent
        /// senders take different values.
        /// </summary>
        static UInt16 usTransactionIdentifier = 0;
        static readonly object objTransactionLock = new object();
        /// <summary>
        /// This sender's copy of the last identifier it used. Each sender handles one request at a
        /// time on its own thread, so the copy matches the reply being checked.
        /// </summary>
        UInt16 usThisTransactionIdentifier = 0;
        /// <summary>
        /// TCP frames carry no CRC or LRC, so both check values are 0.
        /// </summary>
        internal override int GetCrcModbus()
        {
            return 0;
        }

        internal override Byte GetLrcModbus()
        {
            return 0;
        }

        internal byte[] GetTcpIpRequest(byte[] byteArrData)
        {
            UInt16 usTransactionIdentifierValue = 0;
            // The lock is static like the counter it guards, so it excludes every instance.
            lock (objTransactionLock)
            {
                // The cast makes the counter wrap, so the value after 65535 is 0. The first
                // request gets 1.
                usTransactionIdentifier = (UInt16)(usTransactionIdentifier + 1);
                usTransactionIdentifierValue = usTransactionIdentifier;
                usThisTransactionIdentifier = usTransactionIdentifierValue;
            }
            GeneralUtility.TraceService("Aq_ModbusTcpIPSender.txt", " TransactionIdentifier : " + usTransactionIdentifierValue);
            UInt16 usProtocolId = 0;
            // The length field counts the frame bytes after the header. Convert.ToUInt16 throws
            // OverflowException above 65535.
            UInt16 usLength = Convert.ToUInt16(byteArrData.Length);
            byte[] byteArrtransactionId = BitConverter.GetBytes(usTransactionIdentifierValue);
            byte[] byteArrProtocolId = BitConverter.GetBytes(usProtocolId);
            byte[] byteArrLength = BitConverter.GetBytes(usLength);
            if (ModbusUtility.bBigEndian)
            {
                byteArrtransactionId = ByteUtility.ReverseBytes(byteArrtransactionId);
                byteArrProtocolId = ByteUtility.ReverseBytes(byteArrProtocolId);
                byteArrLength = ByteUtility.ReverseBytes(byteArrLength);
            }
            // The header is the identifier, protocol id 0 and the length, two bytes each. For
            // identifier 1 and a 6-byte frame, with bBigEndian set on a little-endian host, it
            // reads 00 01 00 00 00 06, and the whole frame is 12 bytes.
            byte[] byteArrMbapHeader = ByteUtility.Combine(byteArrtransactionId, byteArrProtocolId, byteArrLength);
            byte[] byteArrTcpIpFrame = ByteUtility.Combine(byteArrMbapHeader, byteArrData);
            GeneralUtility.TraceService("Aq_ModbusTcpIPSender.txt", " MBAP HEADER LATEST : " + ByteUtility.ByteArrayToString(byteArrTcpIpFrame));
            return byteArrTcpIpFrame;
        }

        


    }
}
