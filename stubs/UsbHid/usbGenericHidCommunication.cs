// Stand-in for the USB HID driver library (usbGenericHidCommunications), a Windows driver library
// that can't be had here. It reaches the device stand-in over loopback, at the port that the
// environment variable MODBUS_USB_PORT names, and hands on a stream of HID reports.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace usbGenericHidCommunications
{
    public class usbGenericHidCommunication
    {
        private Socket objSocket;

        public usbGenericHidCommunication(int iVid, int iPid)
        {
        }

        /// <summary>
        /// Opens the device; throws when nothing answers at the port.
        /// </summary>
        public void findTargetDevice()
        {
            string strPort = Environment.GetEnvironmentVariable("MODBUS_USB_PORT");
            if (string.IsNullOrEmpty(strPort))
                throw new IOException("No USB device: MODBUS_USB_PORT is not set");
            if (objSocket != null)
                objSocket.Close();
            objSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            objSocket.Connect(new IPEndPoint(IPAddress.Loopback, int.Parse(strPort)));
        }

        /// <summary>
        /// A read-write stream on the opened device; closing it leaves the device open.
        /// </summary>
        public Stream getFileStream()
        {
            return new NetworkStream(objSocket, false);
        }
    }
}
