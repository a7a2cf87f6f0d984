/*
 * Serial-port transport for a connection. The constructor configures a SerialPort from the given
 * name, baud rate, parity and timeout plus fixed settings (8 data bits, one stop bit, no
 * handshake). Connect opens the port and hands out its BaseStream as both the input and the output
 * stream. GetOutputStream connects on first use and again on each call when keep-alive is off.
 * ReleaseOutputStream closes the port unless keep-alive is on, and ReleaseConnection closes it
 * regardless.
 */
using System.IO.Ports;
using System;
using System.IO;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
    class SerialTransport : ConnectionInfo
    {
        private SerialPort objSerialPort;
        private Int32 iBaudRate = 9600;
        private Int32 iDataBits = 8;
        private string strCommPortName;
        private Parity objParity;
        private StopBits objStopBits = StopBits.One;
        private Int32 iReadBufferSize = 1024;
        private Int32 iWriteBufferSize = 1024;

        /// <summary>
        /// Overwritten by the timeout argument in the constructor, which also passes that value to
        /// SerialPort.ReadTimeout in milliseconds.
        /// </summary>
        private Int32 iReadTimeout = 10;
        private Int32 iWriteTimeout = 500;
        private bool bRtsEnable = false;
        private bool bConnected = false;
        private String strNewLine = "\r\n";
        private byte[] byteArrReceived = null;
      
       
        /// <summary>
        /// Connect sets both fields to the same BaseStream; until then they are null, so
        /// GetInputStream returns null before the first connect.
        /// </summary>
        private Stream objInputStream;
        private Stream objOutputStream;

        internal SerialTransport(String strCommunicationType, String strCommPortName, Int32 iBaudRate,
                               Parity objParity, String strFlowControl, Int32 iRetry, Int32 iTimeout,
              bool bKeepAlive)
            : base(strCommunicationType, iRetry, iTimeout, bKeepAlive)
        {

            this.strCommPortName = strCommPortName;
            this.iBaudRate = iBaudRate;
            this.objParity = objParity;
            iReadTimeout = iTimeout;

            //Initialise the serial port
            objSerialPort = new SerialPort();
            objSerialPort.PortName = this.strCommPortName;
            objSerialPort.BaudRate = iBaudRate;
            objSerialPort.Parity = objParity;
            objSerialPort.DataBits = iDataBits;
            objSerialPort.StopBits = objStopBits;
            objSerialPort.ReadBufferSize = iReadBufferSize;
            objSerialPort.WriteBufferSize = iWriteBufferSize;
            objSerialPort.RtsEnable = bRtsEnable;
            objSerialPort.ReadTimeout = iTimeout;
            objSerialPort.WriteTimeout = iWriteTimeout;
            objSerialPort.NewLine = strNewLine;
            this.objSerialPort.Handshake = Handshake.None;
        }

        /// <summary>
        /// An Open failure is rethrown unchanged, leaving bConnected and the stream fields as they
        /// were.
        /// </summary>
        internal override Boolean Connect()
        {
            try
            {
                objSerialPort.Open();
                bConnected = true;

                objInputStream = objSerialPort.BaseStream;
                objOutputStream = objSerialPort.BaseStream;
            }
            catch (Exception)
            {
                throw;
            }
            return bConnected;
        }

        internal Boolean GetConnectionStatus()
        {
            return bConnected;
        }


        internal void DisConnect()
        {
            bConnected = false;
            objSerialPort.Close();
        }
        
        public override Stream GetInputStream()
        {
            return objInputStream ;
        }
        
        /// <summary>
        /// The first call always connects. Later calls reconnect only when keep-alive is off;
        /// otherwise they return the cached stream.
        /// </summary>
        public override Stream GetOutputStream()
        {
            if (objOutputStream == null)
            {
                // Connect sets objOutputStream before returning, so this returns the newly opened
                // BaseStream.
                this.bConnected = Connect();
                return objOutputStream;
            }
            else
            {
                if (this.GetKeepAlive()==false )
                {
                    this.bConnected = Connect();
                    return objOutputStream;

                }
                else
                {

                    TraceService("hello outputstream");
                    return objOutputStream;
                }

            }
        }


        /// <summary>
        /// With keep-alive on nothing is closed, so the port stays open for the next
        /// GetOutputStream call.
        /// </summary>
        internal override void ReleaseOutputStream()
        {
            if (!GetKeepAlive())
            {
                GeneralUtility.TraceService("Aq_Sender.txt", "Relese Output string 2"); 
                this.DisConnect();
                objOutputStream.Close();
            }
        }

        /// <summary>
        /// Closes the port and stream whatever the keep-alive setting; it needs Connect to have
        /// run, since it dereferences objOutputStream.
        /// </summary>
        internal override void ReleaseConnection()
        {
            this.DisConnect();
            
            objOutputStream.Close();
        
        }

        /// <summary>
        /// Any failure while writing the trace is swallowed, so logging cannot interrupt returning
        /// the stream.
        /// </summary>
        private void TraceService(string content)
        {
            try
            {
                GeneralUtility.TraceService("MAINSTCPLOG.txt", content);
            }
            catch (System.Exception)
            {
            }


        }


    }
}
