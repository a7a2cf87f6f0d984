using System;
using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using com.dalrodor.util;
using com.dalrodor.modbus.util;
using System.Collections.Concurrent;
namespace com.dalrodor.modbus
{
    /// <summary>
    /// Single process-wide service: requests go into one blocking queue read by the sender threads.
    /// </summary>
    public class ModbusTransportService
    {
        private BlockingCollection<ModbusRequestConnectionResponseInfo> objRequestBlockingCollection = new BlockingCollection<ModbusRequestConnectionResponseInfo>();
        private IList<Sender> objListSender = new List<Sender>();
        private static ModbusTransportService objModbusTransportService = new ModbusTransportService();

        /// <summary>
        /// Slot 0 starts empty so the single-sender GetInstance can fill it by index.
        /// </summary>
        private ModbusTransportService()
        {
            objListSender.Add(null);
        }

        internal static ModbusFutureResponse Submit(ModbusRequestFrame objModbusRequestFrame, ConnectionInfo objConnectionInfo)
        {
            ModbusFutureResponse objModbusFutureResponse = ModbusFutureResponse.Create();

            ModbusRequestConnectionResponseInfo objModbusRequestConnectionResponseInfo = new ModbusRequestConnectionResponseInfo();
            objModbusRequestConnectionResponseInfo.SetModbusRequestFrame(objModbusRequestFrame);
            objModbusRequestConnectionResponseInfo.SetModbusFutureResponse(objModbusFutureResponse);
            objModbusRequestConnectionResponseInfo.SetConnectionInfo(objConnectionInfo);
            // Infinite timeout: the caller waits until the queue takes the request.
            objModbusTransportService.objRequestBlockingCollection.TryAdd(objModbusRequestConnectionResponseInfo, Timeout.Infinite);
            return objModbusFutureResponse;
        }

        /// <summary>
        /// To get instance of ModbusTransportService
        /// </summary>
        /// <param name="iCharDelay">delay after every char</param>
        /// <param name="iLineDelay">delay after whole request</param>
        /// <returns></returns>
        public static ModbusTransportService GetInstance(String strCommunicationType, int iNoOfSender, int iCharDelay, int iLineDelay)
        {
            // Only adds senders up to iNoOfSender, in the slots after slot 0; existing senders are
            // kept, so the communication type and delays of later calls apply to new senders only.
            if (objModbusTransportService.objListSender.Count <= iNoOfSender)
            {
                for (int i = objModbusTransportService.objListSender.Count; i <= iNoOfSender; i++)
                {
                    Sender objSender = Sender.CreateSender(i, strCommunicationType, objModbusTransportService.objRequestBlockingCollection, iCharDelay, iLineDelay);
                    objModbusTransportService.objListSender.Add(objSender);
                    objModbusTransportService.objListSender[i].StartThread();
                }
            }
            return objModbusTransportService;
        }

        public static ModbusTransportService GetInstance(String strCommunicationType, int iCharDelay, int iLineDelay)
        {
            // Replaces slot 0 on every call, and stops the sender that was there.
            if (objModbusTransportService.objListSender[0] != null)
                objModbusTransportService.objListSender[0].ShutdownThread();
            Sender objSender = Sender.CreateSender(0, strCommunicationType, objModbusTransportService.objRequestBlockingCollection, iCharDelay, iLineDelay);
            objModbusTransportService.objListSender[0] = objSender;
            objModbusTransportService.objListSender[0].StartThread();
            return objModbusTransportService;
        }

        /// <summary>
        /// To shut down thread; the list goes back to the empty slot 0, so GetInstance starts
        /// senders again.
        /// </summary>
        public void FlushInstance()
        {
            // Skips the empty placeholder in slot 0.
            foreach (Sender objSender in objListSender)
            {
                if (objSender != null)
                {
                    objSender.ShutdownThread();
                }
            }
            objListSender.Clear();
            objListSender.Add(null);
        }
    }
}
