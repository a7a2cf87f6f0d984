using System;
using System.IO;
using System.IO.Ports;
using com.dalrodor.util;


namespace com.dalrodor.modbus
{
    /// <summary>
    /// This class encapsulates information required to establish a connection with the remote device. 
    /// It also adds process specific information to that connection.
    /// </summary>
    public abstract class ConnectionInfo
    {
        /// <summary>
        /// Retry counts attempts, so 1 means a single try and 0 means none.
        /// </summary>
        int iRetry;
        int iTimeout;
        bool bKeepAlive;
        String strCommunicationType;
        internal ConnectionInfo(String strCommunicationType, int iRetry, int iTimeout, bool bKeepAlive)
        {
            this.strCommunicationType = strCommunicationType;
            this.iRetry = iRetry;
            this.iTimeout = iTimeout;
            this.bKeepAlive = bKeepAlive;
            
        }
        /// <summary>
        /// Always builds a TcpIpTransportSync whatever type string is passed; the string is only
        /// stored and later chooses framing and the reply check.
        /// </summary>
        public static ConnectionInfo GetInstance(String strCommunicationType,String strIpAddress, int iPortNumber, int iRetry, int iTimeout, bool bKeepAlive)
        {
            return new TcpIpTransportSync(strCommunicationType, strIpAddress, iPortNumber, iRetry,iTimeout,bKeepAlive);
        }

        public static ConnectionInfo GetInstance(String strCommunicationType, String strCommPort, int iBaudRate, Parity objParity, String strFlowControl, int iRetry, int iTimeout, bool bKeepAlive)
        {
            return new SerialTransport(strCommunicationType, strCommPort, iBaudRate, objParity, strFlowControl, iRetry, iTimeout, bKeepAlive);
        }

        public static ConnectionInfo GetInstance(String strCommunicationType, int iVid,int iPid, int iRetry, int iTimeout, bool bKeepAlive)
        {
            return new UsbTransport(strCommunicationType, iVid,iPid, iRetry, iTimeout, bKeepAlive);
        }

        internal String GetCommunicationType()
        {
            return strCommunicationType;
        }
        internal int GetRetry()
        {
            return iRetry;
        }
        internal int GetTimeout()
        {
            return iTimeout;
        }

        internal bool GetKeepAlive()
        {
            return bKeepAlive;
        }

        /// <summary>
        /// Set FREE by the sender after each request; it is a plain field with no locking across
        /// threads.
        /// </summary>
        enumState enumStateValue;
        internal enumState GetState()
        {
            return enumStateValue;
        }

        internal void SetState(enumState enumStateValue)
        {
            this.enumStateValue = enumStateValue;
        }

        /// <returns>
        /// returns true if socket is connected returns false if socket is not connected
        /// </returns>
        internal abstract bool Connect();
        /// <summary>
        /// This function returns the Stream object used to send request
        /// </summary>
        public abstract Stream GetOutputStream();
        /// <summary>
        /// Called after every send attempt; implementations may close the stream when the
        /// connection is not keep-alive.
        /// </summary>
        internal abstract void ReleaseOutputStream();
        /// <summary>
        /// This function returns the Stream object used to recieve request
        /// </summary>
        public abstract System.IO.Stream GetInputStream();
        internal abstract void ReleaseConnection();

        /// <summary>
        /// True when the first iCount bytes of a Modbus TCP reply hold its 6-byte MBAP header and
        /// the length that the header gives, in the byte order that bBigEndian sets.
        /// </summary>
        internal static bool IsMbapReplyComplete(byte[] byteArrReply, int iCount)
        {
            return iCount >= 6 && iCount >= 6 + (ModbusUtility.bBigEndian ? byteArrReply[4] << 8 | byteArrReply[5] : byteArrReply[5] << 8 | byteArrReply[4]);
        }
    }
}
