/*
 * Runs a worker thread per sender that takes queued request items, sends each on its connection
 * with retries, and turns the reply into a state and a ModbusResponse on the item's future.
 * CreateSender picks the framing subclass from the communication-type string, and the subclasses
 * build, write and read the bytes and supply the values a reply is checked against. The current
 * item sits in a field shared by ThreadRunFunction and UpdateFutureResponse, so
 * UpdateFutureResponse must only handle the item just taken. The future moves through READYTOSEND
 * and OPEN to SUCCESSFULL or FAILED.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;

using com.dalrodor.modbus.util;
using com.dalrodor.util;


namespace com.dalrodor.modbus
{
    internal abstract class Sender
    {

        /// <summary>
        /// Set by TryTake in ThreadRunFunction and read again by UpdateFutureResponse to find the
        /// connection type. Only this sender's thread writes it.
        /// </summary>
        ModbusRequestConnectionResponseInfo objModbusRequestConnectionResponseInfo;
        /// <summary>
        /// Shared with other senders, so each item goes to whichever sender's thread takes it
        /// first.
        /// </summary>
        BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection;
        int iSenderId;
        Thread objThread;
        /// <summary>
        /// Cleared only by ShutdownThread. The loop checks it after each wait of at most a second
        /// and again after each take.
        /// </summary>
        bool bThreadRunning = true;
        internal Sender(int iSenderId, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection)
        {
            this.iSenderId = iSenderId;
            this.objRequestBlockingCollection = objRequestBlockingCollection;
        }

        internal static Sender CreateSender(int iSenderId, String strCommunicationType, BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection, int iCharDelay, int iLineDelay)
        {
            Sender objSender = null;
            // The match is exact and case-sensitive, so any other string, such as "tcpip", returns
            // null. iCharDelay and iLineDelay reach only the ASCII sender.
            if (strCommunicationType.Equals("TCPIP"))
                objSender = new ModbusTcpIpSender(iSenderId, objRequestBlockingCollection);
            else if (strCommunicationType.Equals("ASCII"))
                objSender = new ModbusAsciiSender(iSenderId, objRequestBlockingCollection, iCharDelay, iLineDelay);
            else if (strCommunicationType.Equals("RTU"))
                objSender = new ModbusRtuSender(iSenderId, objRequestBlockingCollection);
            else if (strCommunicationType.Equals("USB"))
                objSender = new ModbusUsbSender(iSenderId, objRequestBlockingCollection);

            return objSender;
        }

        /// <summary>
        /// Call once per sender. A second call starts another thread on the same queue and replaces
        /// objThread, so ShutdownThread would interrupt only the newer thread.
        /// </summary>
        internal void StartThread()
        {
            GeneralUtility.TraceService("Aq_Sender.txt", "StartThread function");
            objThread = new Thread(ThreadRunFunction);
            GeneralUtility.TraceService("Aq_Sender.txt", "StartThread OBJECT = " + objThread.GetHashCode());
            objThread.Start();
        }

        /// <summary>
        /// Clearing the flag alone would leave the thread in TryTake for up to a second; Interrupt
        /// wakes it with an exception, which the catch in ThreadRunFunction traces before the
        /// thread exits.
        /// </summary>
        internal void ShutdownThread()
        {
            GeneralUtility.TraceService("Aq_Sender.txt", "ShutdownThread function");
            bThreadRunning = false;
            // objThread is set only by StartThread, so calling this before StartThread throws
            // NullReferenceException.
            objThread.Interrupt();
        }

        /// <summary>
        /// An exception not caught inside SendData or UpdateFutureResponse, such as one from
        /// CreateBytes, ends the loop and the thread, and that item gets no response. An interrupt
        /// caught inside SendData is only traced, and the loop stops at its next flag check.
        /// </summary>
        internal void ThreadRunFunction()
        {
            ConnectionInfo objConnectionInfo = null;
            try
            {
                
                GeneralUtility.TraceService("Aq_Sender.txt", "Request Queue Length thread run: " + objRequestBlockingCollection.Count);
                while (bThreadRunning)
                {

                    // Waits a second at most, then looks at bThreadRunning again: a wake-up that the
                    // queue gave a sender being stopped by Interrupt, and so lost, delays a request
                    // by that second, not for ever.
                    bool bRequestStatus = objRequestBlockingCollection.TryTake(out objModbusRequestConnectionResponseInfo, 1000);
                    // A timeout with nothing taken just loops back to the running check.
                    if (!bRequestStatus)
                        continue;
                    // A sender stopped while it took a request hands it back to the queue: the
                    // senders that run now may be for another kind of link.
                    if (!bThreadRunning)
                    {
                        objRequestBlockingCollection.Add(objModbusRequestConnectionResponseInfo);
                        break;
                    }
                    ModbusFutureResponse objModbusFutureResponse = objModbusRequestConnectionResponseInfo.GetModbusFutureResponse();
                    objConnectionInfo = objModbusRequestConnectionResponseInfo.GetConnectionInfo();
                    ModbusRequestFrame objModbusRequestFrame = objModbusRequestConnectionResponseInfo.GetModbusRequestFrame();
                    // For TCP this also advances the shared transaction counter, so it must come
                    // before UpdateFutureResponse reads GetTransactionIdentifier.
                    byte[] byteArrData = CreateBytes(objModbusRequestFrame);

                    GeneralUtility.TraceService("Aq_Sender.txt", "Sender Id : " + iSenderId + " requeststatus : " + bRequestStatus + " request  : " + ByteUtility.ByteArrayToString(ByteUtility.GetAsciiBytes(byteArrData)));
                    GeneralUtility.TraceService("Aq_Sender.txt", " request length : " + byteArrData.Length);
                    // READYTOSEND marks an item as taken but not yet written. SendData moves it to
                    // OPEN before each write.
                    objModbusFutureResponse.SetState(enumResponseState.READYTOSEND);
                    byte[] byteArrReceivedData = null;
                    // The connection is set FREE once, before the response is published, so the
                    // caller's next request may take it as soon as the reply is there.
                    if (objConnectionInfo != null)
                    {
                        byteArrReceivedData = SendData(objModbusFutureResponse, objConnectionInfo, byteArrData);
                        objConnectionInfo.SetState(enumState.FREE);
                    }
                    // With no connection, byteArrReceivedData stays null, so the request ends
                    // FAILED without anything sent.
                    UpdateFutureResponse(objModbusFutureResponse, byteArrReceivedData);

                    if (byteArrReceivedData != null)
                        GeneralUtility.TraceService("Aq_Sender.txt", " Data Read :::  byte array : " + ByteUtility.ByteArrayToString(byteArrReceivedData));

                    if (objConnectionInfo != null)
                        GeneralUtility.TraceService("Aq_Sender.txt", " CONNECTION STATE : " + objConnectionInfo.GetState());

                }
                
            }
            catch (Exception objException)
            {

                GeneralUtility.TraceService("Aq_Sender.txt", " Exception thread : " + objException.ToString());
            }
            finally
            {
               
                // Covers an exit through an exception, when the FREE inside the loop was skipped
                // for the request being sent.
                if (objConnectionInfo != null)
                    objConnectionInfo.SetState(enumState.FREE);
            }

        }

        /// <summary>
        /// Tries up to GetRetry() times, so with 3 the counter runs 0, 1 and 2, and a retry value
        /// of 0 or less makes no attempt and returns null. The first non-empty reply stops the
        /// loop. A null stream, an empty reply or an exception moves on to the next attempt with no
        /// pause of its own.
        /// </summary>
        internal Byte[] SendData(ModbusFutureResponse objModbusFutureResponse, ConnectionInfo objConnectionInfo, byte[] byteArrData)
        {
            Byte[] byteArrRecievedData = null;
            int iRetryCount = 0;
            try
            {

                GeneralUtility.TraceService("Aq_Sender.txt", "Data to write : " + ByteUtility.ByteArrayToString(byteArrData));

                // After the loop, the counter is the index of the successful attempt, or
                // GetRetry() when every attempt failed.
                for (iRetryCount = 0; iRetryCount <= (objConnectionInfo.GetRetry()-1); iRetryCount++)
                {
                    try
                    {

                        // For TcpIpTransportAsync this may reconnect, and without keep-alive it
                        // sleeps three seconds on every call, so each attempt pays that wait.
                        Stream objOutputStream = objConnectionInfo.GetOutputStream();
                        if (objOutputStream != null)
                        {
                            objModbusFutureResponse.SetState(enumResponseState.OPEN);
                            WriteData(objOutputStream, byteArrData);
                            // ReadData is handed the output stream, and the subclasses shown read
                            // the reply from that same stream.
                            byteArrRecievedData = ReadData(objOutputStream);
                            if (byteArrRecievedData != null && byteArrRecievedData.Length > 0)
                            {
                                // The stream is released after every attempt that returns
                                // normally, whether or not a reply came. With keep-alive off,
                                // TcpIpTransportAsync closes it here.
                                objConnectionInfo.ReleaseOutputStream();
                                break;
                            }
                            objConnectionInfo.ReleaseOutputStream();
                        } 
                       
                    }
                    catch (Exception objException)
                    {
                        GeneralUtility.TraceService("Aq_Sender.txt", "Sender.cs Read Exception : " + objException.ToString() + "\nRetry Count : " + iRetryCount + " actual trycount : " + objConnectionInfo.GetRetry());
                    }


                }
                GeneralUtility.TraceService("Aq_Sender.txt", "Retry Count : " + iRetryCount);
                
            }
            catch (Exception objException)
            {
                GeneralUtility.TraceService("Aq_Sender.txt", "Exception in SendData : " + objException.ToString());
               
            }
            // A send that got no reply returns null, which UpdateFutureResponse turns into FAILED.
            if(byteArrRecievedData != null)
            GeneralUtility.TraceService("Aq_Sender.txt", "byteArrRecievedData : " + ByteUtility.ByteArrayToString(byteArrRecievedData));
            return byteArrRecievedData;
        }


        /// <summary>
        /// Decides SUCCESSFULL or FAILED from the reply and always attaches a ModbusResponse, even
        /// for a null or empty reply or one whose check or decoding throws, so the caller always
        /// gets a response object.
        /// </summary>
        internal void UpdateFutureResponse(ModbusFutureResponse objModbusFutureResponse, byte[] byteArrReceivedData)
        {
            try
            {
                
                ModbusResponse objModbusResponse = null;
                // Null, empty and non-empty replies are told apart first, and only a non-empty
                // reply is checked by communication type.
                if (byteArrReceivedData != null)
                {
                    if (byteArrReceivedData.Length > 0)
                    {
                        // Reads the connection from the item field rather than a parameter, so it
                        // depends on ThreadRunFunction having just stored that item.
                        ConnectionInfo objConnectionInfo = objModbusRequestConnectionResponseInfo.GetConnectionInfo();
                        String strCommunicationType = objConnectionInfo.GetCommunicationType();
                        if (strCommunicationType.Equals("TCPIP"))
                        {
                            // The identifier is laid out in the byte order used to frame the
                            // request and compared with the reply's first two bytes. Identifier 1
                            // with bBigEndian set on a little-endian host expects 00 01.
                            UInt16 iTransactionIdentifier = GetTransactionIdentifier();
                            byte[] byteArrtransactionId = BitConverter.GetBytes(iTransactionIdentifier);
                            if (ModbusUtility.bBigEndian)
                                byteArrtransactionId = ByteUtility.ReverseBytes(byteArrtransactionId);
                            GeneralUtility.TraceService("Aq_Sender.txt", "SendtTran : " + ByteUtility.ByteArrayToString(byteArrtransactionId));
                            GeneralUtility.TraceService("Aq_Sender.txt", "RecieveTran : " + ByteUtility.ByteArrayToString(byteArrReceivedData));
                            if (byteArrtransactionId[0] == byteArrReceivedData[0] && byteArrtransactionId[1] == byteArrReceivedData[1])
                            {
                                GeneralUtility.TraceService("Aq_Sender.txt", "Transaction Matched");
                                GeneralUtility.TraceService("Aq_ModbusResponse.txt", "AAAbyteAray with mbap : " + ByteUtility.ByteArrayToString(byteArrReceivedData));
                                // Drops the 6-byte header, so ModbusResponse.GetInstance gets only
                                // the bytes after it.
                                Byte[] byteArrWithoutHeader = ByteUtility.GetTruncatedBytesStartFrom(byteArrReceivedData, 6, byteArrReceivedData.Length - 6);
                                GeneralUtility.TraceService("Aq_ModbusResponse.txt", "BBBbyteAray wihtout mbap : " + ByteUtility.ByteArrayToString(byteArrWithoutHeader));
                                objModbusResponse = ModbusResponse.GetInstance(byteArrWithoutHeader);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.SUCCESSFULL);
                            }
                            else
                            {
                                GeneralUtility.TraceService("Aq_Sender.txt", "Transaction UnMatched");
                                // A mismatched reply is still decoded, header included, while the
                                // state records FAILED.
                                objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.FAILED);
                            }

                        }
                        else if (strCommunicationType.Equals("RTU"))
                        {
                            // Computes the CRC over the reply bytes before the last two and compares
                            // it with them, in the byte order used when the request was framed.
                            int iCrc = ModbusUtility.GetCrc16(ByteUtility.GetTruncatedBytes(byteArrReceivedData, byteArrReceivedData.Length - 2));
                            byte[] byteArrCrc = BitConverter.GetBytes((UInt16)iCrc);
                            if (ModbusUtility.bBigEndian)
                                byteArrCrc = ByteUtility.ReverseBytes(byteArrCrc);
                            byte[] byteArrReceivedCrc = new byte[2];
                            byteArrReceivedCrc[0] = byteArrReceivedData[byteArrReceivedData.Length - 2];
                            byteArrReceivedCrc[1] = byteArrReceivedData[byteArrReceivedData.Length - 1];
                            // Both bytes must match. Either way the reply is passed to
                            // ModbusResponse.GetInstance whole, CRC included.
                            if (byteArrCrc[0] == byteArrReceivedCrc[0] && byteArrCrc[1] == byteArrReceivedCrc[1])
                            {
                                objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.SUCCESSFULL);
                            }
                            else
                            {
                                objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.FAILED);
                            }
                        }
                        else if (strCommunicationType.Equals("ASCII"))
                        {
                            // The last byte is taken as the LRC and the rest as the data it
                            // covers. A one-byte reply leaves an empty array to check.
                            Byte[] byteArrReceivedDataWithoutLrc = new byte[byteArrReceivedData.Length - 1];
                            Buffer.BlockCopy(byteArrReceivedData, 0, byteArrReceivedDataWithoutLrc, 0, byteArrReceivedDataWithoutLrc.Length);
                            Byte byteCalculatedLrc = ModbusUtility.CalculateLrc(byteArrReceivedDataWithoutLrc);
                            if (byteCalculatedLrc == byteArrReceivedData[byteArrReceivedData.Length - 1])
                            {


                                // The whole reply, LRC included, is decoded in both outcomes.
                                objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.SUCCESSFULL);
                            }
                            else
                            {
                                objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                                objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                                objModbusFutureResponse.SetState(enumResponseState.FAILED);
                            }

                        }
                        else if (strCommunicationType.Equals("USB"))
                        {


                            // USB replies get no integrity check here and are always marked
                            // SUCCESSFULL.
                            objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                            objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                            objModbusFutureResponse.SetState(enumResponseState.SUCCESSFULL);

                        }

                    }
                    else
                    {
                        GeneralUtility.TraceService("Aq_Sender.txt", "Start byteArrRecievedData.Length > 0 = FALSE");
                        // An empty reply ends FAILED, and the empty array is passed on unchanged.
                        objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                        objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                        objModbusFutureResponse.SetState(enumResponseState.FAILED);
                        GeneralUtility.TraceService("Aq_Sender.txt", "End byteArrRecievedData.Length > 0 = FALSE");
                    }
                }
                else
                {
                    GeneralUtility.TraceService("Aq_Sender.txt", "Start byteArrRecievedData == null");
                    // A null reply, from a missing connection or from attempts that all failed, is
                    // passed on as null and ends FAILED.
                    objModbusResponse = ModbusResponse.GetInstance(byteArrReceivedData);
                    objModbusFutureResponse.SetModbusResponse(objModbusResponse);
                    objModbusFutureResponse.SetState(enumResponseState.FAILED);
                    GeneralUtility.TraceService("Aq_Sender.txt", "End byteArrRecievedData == null");
                }
            }
            catch (Exception objException)
            {
                GeneralUtility.TraceService("Aq_Sender.txt", "Exception update future : " + objException.ToString());
                // A reply that could not be checked or decoded ends the request FAILED.
                if (objModbusFutureResponse.GetModbusResponse() == null)
                    objModbusFutureResponse.SetModbusResponse(ModbusResponse.GetInstance(null));
                objModbusFutureResponse.SetState(enumResponseState.FAILED);
            }
        }


        /// <summary>
        /// Subclasses build the framed request here, and the TCP subclass also sets its transaction
        /// identifier.
        /// </summary>
        internal abstract Byte[] CreateBytes(ModbusRequestFrame objModbusRequestFrame);
        /// <summary>
        /// Returns the reply bytes, or null when none came. SendData treats null and empty alike.
        /// </summary>
        internal abstract Byte[] ReadData(Stream objOutputStream);
        internal abstract void WriteData(Stream objOutputStream, Byte[] byteArrData);
        /// <summary>
        /// Read only on the TCP path of UpdateFutureResponse. The other subclasses shown return 0.
        /// </summary>
        internal abstract UInt16 GetTransactionIdentifier();
        /// <summary>
        /// Sender never reads these values. ModbusRtuSender keeps the CRC of its last request, and
        /// the TCP sender returns 0.
        /// </summary>
        internal abstract int GetCrcModbus();
        internal abstract Byte GetLrcModbus();
    }
}
