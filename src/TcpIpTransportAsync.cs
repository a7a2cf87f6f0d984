using com.dalrodor.modbus.util;
using System;
using System.Net;
using System.Net.Sockets;
using com.dalrodor.util;
using System.IO;
using System.Threading;


namespace com.dalrodor.modbus
{
    /// <summary>
    /// This class wraps up tcpip connection infomation.
    /// </summary>
    internal class TcpIpTransportAsync : ConnectionInfo
    {
        /// <summary>
        /// Socket-based transport that connects and receives through asynchronous callbacks.
        /// </summary>
        private String strIpAddress;
        private int iPortNumber;

        private byte[] byteArrSocketAsyn = new byte[2048];
        private Socket objSocketAsyn = null;
        /// <summary>
        /// Socket timeouts are in milliseconds; Convert.ToUInt16 throws OverflowException for a
        /// timeout above 65535.
        /// </summary>
        ushort uTimeout = 15000;
        byte[] byteArrSocketAsynReceived = null;
        int iReceivedCount = 0;
        bool bDataReceived = false;
        bool bConnected = false;
        ManualResetEvent objConnectCompleted = new ManualResetEvent(false);

        System.IO.Stream objInputStream;
        System.IO.Stream objOutputStream;
        /// <summary> 
        /// Constructor which accepts outside cotrol over the underlying socket
        /// </summary>
        /// <param name="strIpAddress">
        /// the IP address or host name of the host machine.
        /// </param> 
        /// <param name="iTimeout">
        /// a int representing the timeout that the underlying socket should used.
        /// measured in ms
        /// </param>
        internal TcpIpTransportAsync(String strCommunicationType, String strIpAddress, int iPortNumber, int iRetry, int iTimeout, bool bKeepAlive)
            : base(strCommunicationType, iRetry, iTimeout, bKeepAlive)
        {
            this.strIpAddress = strIpAddress;
            this.iPortNumber = iPortNumber;
            uTimeout = Convert.ToUInt16(iTimeout);
        }


        /// <summary>
        /// This function establish TCP/IP connection with remote host
        /// </summary>
        internal override bool Connect()
        {
            try
            {
                TraceService(" Connect function is called....");
                // openning tcpip connection
                IPAddress objIpAddress;
                if (!IPAddress.TryParse(strIpAddress, out objIpAddress))
                {
                    IPHostEntry objIPHostEntry = Dns.GetHostEntry(strIpAddress);
                    // Takes the first address DNS returns and replaces the host name with it, so
                    // later connects skip the lookup.
                    strIpAddress = objIPHostEntry.AddressList[0].ToString();
                }
                IPEndPoint objIPEndPoint = new IPEndPoint(IPAddress.Parse(strIpAddress), iPortNumber);

                objSocketAsyn = new Socket(IPAddress.Parse(strIpAddress).AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                objSocketAsyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, uTimeout);
                objSocketAsyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, uTimeout);
                objSocketAsyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);
                objSocketAsyn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

                bConnected = false;
                objConnectCompleted.Reset();
                AsyncCallback onconnectcompleted = new AsyncCallback(OnConnectCompleted);
                objSocketAsyn.BeginConnect(objIPEndPoint, onconnectcompleted, objSocketAsyn);
                // Waits for OnConnectCompleted, so the flag and the streams are this connect's.
                objConnectCompleted.WaitOne(uTimeout);

            }
            catch (Exception exception)
            {
                TraceService(strIpAddress + " Connect => Exception : " + exception.ToString());

            }
            return bConnected;
        }



        
        /// <summary>
        /// Runs on a thread-pool thread. Both streams wrap the same socket; the output stream owns
        /// it, so closing that stream closes the connection.
        /// </summary>
        internal void OnConnectCompleted(IAsyncResult ar)
        {
            try
            {
                Socket objSocketAsynLocal = (Socket)ar.AsyncState;
                TraceService(" Connect completed  ");
                if (objSocketAsynLocal.Connected)
                {
                    TraceService(" conenct status : " + bConnected);
                    bConnected = true;
                    TraceService("Connected with a " + strIpAddress);
                    objInputStream = new NetworkStream(objSocketAsyn);
                    objOutputStream = new NetworkStream(objSocketAsyn, true);
                }
            }
            catch (Exception exception)
            {
                TraceService(strIpAddress + " OnConnectCompleted => Exception : " + exception.ToString());

            }
            finally
            {
                objConnectCompleted.Set();
            }
        }

        internal bool GetConnectionStatus()
        {
            return bConnected;
        }

        /// <summary>
        /// Issues a send and a receive and spins until OnDataReceive sets the flag, which occupies
        /// a CPU for the whole wait and never ends if no receive completes.
        /// </summary>
        internal byte[] WriteData(byte[] byteArrDataToWrite)
        {
            // Without a connection null is returned, not the previous reply.
            byteArrSocketAsynReceived = null;
            try
            {
                if(objSocketAsyn.Connected)
                {
                // Begin sending the data to the remote device.
                AsyncCallback objOnDataSend = new AsyncCallback(OnDataSend);
                objSocketAsyn.BeginSend(byteArrDataToWrite, 0, byteArrDataToWrite.Length, 0, objOnDataSend, objSocketAsyn);

                AsyncCallback objOnDataReceived= new AsyncCallback(OnDataReceive);
                iReceivedCount = 0;
                objSocketAsyn.BeginReceive(byteArrSocketAsyn, 0, byteArrSocketAsyn.Length, 0, objOnDataReceived, null);

                do {} while (!bDataReceived);
                bDataReceived = false;
                }
            }
            catch (Exception exception)
            {
                TraceService(strIpAddress + " WriteAsyncData => Exception : " + exception.ToString());

            }
            return byteArrSocketAsynReceived;
        }

        internal void OnDataSend(IAsyncResult ar)
        {
            
            
        }

        internal void OnDataReceive(IAsyncResult ar)
        {
            try
            {
                TraceService(" Socket Connection Status : " + objSocketAsyn.Connected);
                if (objSocketAsyn.Connected)
                {
                    // End the read operation; until the reply holds its 6-byte MBAP header and the
                    // length that the header gives, receive the rest after the bytes so far.
                    int iReceived = objSocketAsyn.EndReceive(ar);
                    iReceivedCount += iReceived;
                    if (iReceived > 0 && !IsMbapReplyComplete(byteArrSocketAsyn, iReceivedCount))
                    {
                        objSocketAsyn.BeginReceive(byteArrSocketAsyn, iReceivedCount, byteArrSocketAsyn.Length - iReceivedCount, 0, new AsyncCallback(OnDataReceive), null);
                        return;
                    }
                    byteArrSocketAsynReceived = ByteUtility.GetTruncatedBytes(byteArrSocketAsyn, iReceivedCount);
                    bDataReceived = true;
                }
                else
                {
                    byteArrSocketAsynReceived = null;
                    bConnected = false;
                    bDataReceived = false;
                }
            }
            catch (Exception exception)
            {
                TraceService(strIpAddress + " OnDataReceive => Exception : " + exception.ToString());

            }

        }

        private void TraceService(String content)
        {
            try
            {
                GeneralUtility.TraceService("MAINSTCPLOG.txt", content);

            }
            catch (Exception)
            {
                // The log could not be written; logging that would fail the same way.
            }
        }
        /// <summary>
        /// This function closes an object of the type Socket, disposes any resource that held by this
        /// object.
        /// </summary>
        internal void DisConnect()
        {
            try
            {
                objSocketAsyn.Close();
            }
            catch (Exception exception)
            {
                TraceService("Error in disconnect : " + exception.ToString());
            }
            bConnected = false;
        }

        public override Stream GetInputStream()
        {
            return objInputStream;
        }

        /// <summary>
        /// Without keep-alive every call reconnects and then sleeps 3 seconds.
        /// </summary>
        public override Stream GetOutputStream()
        {
            if (objOutputStream == null)
            {
                bConnected = Connect();
                return objOutputStream;
            }
            if (!GetKeepAlive())
            {
                bConnected = Connect();
                Thread.Sleep(3000);
                return objOutputStream;
            }
            else
            {
                TraceService("hello outputstream");
                return objOutputStream;
            }

        }

        internal override void ReleaseOutputStream()
        {
            if (!GetKeepAlive())
            {
                objOutputStream.Close();
            }
        }

        internal override void ReleaseConnection()
        {
            objOutputStream.Close();
        }
    }
}
