/*
 * Synchronous Modbus TCP transport over one socket, built on the ConnectionInfo settings of retry,
 * timeout and keep-alive. Connect resolves the host, opens the socket, applies the timeout and
 * wraps the socket in input and output NetworkStreams. WriteData sends a request frame and gathers
 * the reply in a shared buffer. GetOutputStream connects on first use, and with keep-alive off it
 * reconnects on each call. It pairs with ReleaseOutputStream, which closes the socket after each
 * use in that mode, while bConnected follows the latest connect or release.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using com.dalrodor.util;
using com.dalrodor.modbus.util;
namespace com.dalrodor.modbus
{
    /// <summary>
    /// Purpose         : This class deals with the Transport Protocol.
    /// </summary>                      
    class TcpIpTransportSync:ConnectionInfo
    {

        private string strIpAddress;

        private int iPortNumber;

        private Socket objSocketSyn;

        /// <summary>
        /// Receive buffer reused by every WriteData call, so one reply can take up at most 2048
        /// bytes.
        /// </summary>
        private byte[] byteArrSocketSyn = new byte[2048];

        private byte[] byteArrSocketSynReceived;

        private bool bConnected;

        private Stream objInputStream;

        private Stream objOutputStream;

        /// <summary>
        /// Send and receive timeout in milliseconds, and the constructor always replaces this
        /// default.
        /// </summary>
        private ushort uTimeout = 500;

        internal TcpIpTransportSync(string strCommunicationType, string strIpAddress, int iPortNumber, int iRetry, int iTimeout, bool bKeepAlive)
            :base(strCommunicationType, iRetry, iTimeout, bKeepAlive)
        {
            this.strIpAddress = strIpAddress;
            this.iPortNumber = iPortNumber;
            // Convert.ToUInt16 throws OverflowException for a timeout below 0 or above 65535.
            this.uTimeout = Convert.ToUInt16(iTimeout);
        }

        internal override bool Connect()
        {
            try
            {
                IPAddress ipServerAddress;            

                if (!IPAddress.TryParse(strIpAddress, out ipServerAddress))
                {
                    IPHostEntry objIPHostEntry = Dns.GetHostEntry(strIpAddress);
                    // The first resolved address replaces the host name, so later connects skip
                    // the lookup.
                    strIpAddress = objIPHostEntry.AddressList[0].ToString();
                }
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(strIpAddress), iPortNumber);
                objSocketSyn = new System.Net.Sockets.Socket(IPAddress.Parse(strIpAddress).AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                objSocketSyn.Connect(ipEndPoint);

                // The timeouts are set after Connect, so they bound each Send and Receive but not
                // the connect itself.
                objSocketSyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, uTimeout);
                objSocketSyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, uTimeout);
                objSocketSyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);
                objSocketSyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

                bConnected = true;
                // Both streams wrap the same socket without owning it, so closing a stream leaves
                // the socket open.
                objInputStream = new NetworkStream(objSocketSyn);
                objOutputStream = new NetworkStream(objSocketSyn);
            }
            catch (Exception exceptionObject)
            {
                // Every failure, including a DNS failure, is reported through the false return
                // value and logged, not thrown; the socket of a failed connect is closed.
                bConnected = false;
                if (objSocketSyn != null)
                    objSocketSyn.Close();
                GeneralUtility.TraceService("Aq_TcpIPTransport.txt", strIpAddress + " Connect => Exception : " + exceptionObject.ToString());
            }
            return bConnected;
        }

        internal bool GetConnectionStatus()
        {
            return bConnected;
        }

        internal byte[] WriteData(byte[] byteArrDataToWrite)
        {
            // If the socket is not connected, or Send or Receive fails, null is returned.
            byteArrSocketSynReceived = null;
            try
            {
                // The field was reset to null first, so a failed call returns null rather than the
                // previous reply, and a socket never created by Connect throws here into the same
                // catch.
                if (objSocketSyn.Connected)
                {
                    objSocketSyn.Send(byteArrDataToWrite, 0, byteArrDataToWrite.Length, SocketFlags.None);
                    // Receives, at most 2048 bytes, until the reply holds its 6-byte MBAP header and
                    // the length that the header gives, however many TCP segments it came in.
                    int iRecieve = 0, iCount;
                    do
                    {
                        // Each Receive appends after the bytes already read. A return of 0 ends
                        // the loop, whether the peer closed or a full buffer asked for 0 bytes,
                        // and a receive timeout throws into the catch.
                        iCount = objSocketSyn.Receive(byteArrSocketSyn, iRecieve, byteArrSocketSyn.Length - iRecieve, SocketFlags.None);
                        iRecieve += iCount;
                    } while (iCount > 0 && !IsMbapReplyComplete(byteArrSocketSyn, iRecieve));
                    byteArrSocketSynReceived = ByteUtility.GetTruncatedBytes(byteArrSocketSyn, iRecieve);
                }
            }
            catch (Exception exceptionObject)
            {
                GeneralUtility.TraceService("Aq_TcpIPTransport.txt", strIpAddress + " WriteSyncData => Exception : " + exceptionObject.ToString());
            }
            return byteArrSocketSynReceived;
	    }

        internal void DisConnect()
        {
            try
            {
                // Only the socket is closed, the streams stay referenced, and bConnected becomes
                // false even if Close throws.
                objSocketSyn.Close();
            }
            catch (Exception exception)
            {
                GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Error in disconnect : " + exception.ToString());
            }
            bConnected = false;
        }

        public override Stream GetInputStream()
        {
            return objInputStream;
        }

        public override Stream GetOutputStream()
        {
            if (objOutputStream == null)
            {
                // On first use this connects, and if that fails the stream is still null and null
                // is returned.
                bConnected = Connect();
                GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Connected 1 : " + bConnected);
                return objOutputStream;
            }
            else
            {
                // With keep-alive off, every call opens a new socket and relies on
                // ReleaseOutputStream having closed the previous one. With keep-alive on, the
                // existing stream is returned without checking the connection.
                if (!GetKeepAlive())
                {
                    bConnected = Connect();
                    GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Connected 2 : " + bConnected);
                    return objOutputStream;
                }
                else
                {
                    GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Not Connected ");
                    return objOutputStream;
                }
            }
        }

        internal override void ReleaseOutputStream()
        {
            GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "I am Releasing OutputStream");
            // With keep-alive on, the socket stays open for the next request.
            if (!GetKeepAlive())
            {
                bConnected = false;
                objOutputStream.Close();
                objSocketSyn.Disconnect(true);
                objSocketSyn.Close();
                GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Realsed OutputStream");
            }
        }

        internal override void ReleaseConnection()
        {        
            // Closes regardless of keep-alive, unlike ReleaseOutputStream.
            bConnected = false;
            objOutputStream.Close();
            objSocketSyn.Disconnect(true);
            objSocketSyn.Close();
            GeneralUtility.TraceService("Aq_TcpIPTransport.txt", "Release Connection");
        }
   }

}
