/*
 * Carries a request frame, the connection to send it on and the future response to fill as one
 * item through the blocking queue that Sender threads take from.
 */
namespace com.dalrodor.modbus
{
    internal class ModbusRequestConnectionResponseInfo
    {
        ModbusRequestFrame objModbusRequestFrame = null;
        ConnectionInfo objConnectionInfo = null;
        ModbusFutureResponse objModbusFutureResponse = null;
        /// <summary>
        /// All three parts start null and are set one by one. Sender reads each part after taking
        /// the item, and a null connection makes the request end FAILED without anything being
        /// sent.
        /// </summary>
        internal ModbusRequestConnectionResponseInfo()
        {
        }


        internal ModbusRequestFrame GetModbusRequestFrame()
        {
            return objModbusRequestFrame;
        }
        internal void SetModbusRequestFrame(ModbusRequestFrame objModbusRequestFrame)
        {
            this.objModbusRequestFrame = objModbusRequestFrame;
        }
        internal ConnectionInfo GetConnectionInfo()
        {
            return objConnectionInfo;
        }
        internal void SetConnectionInfo(ConnectionInfo objConnectionInfo)
        {
            this.objConnectionInfo = objConnectionInfo;
        }
        internal ModbusFutureResponse GetModbusFutureResponse()
        {
            return objModbusFutureResponse;
        }
        internal void SetModbusFutureResponse(ModbusFutureResponse objModbusFutureResponse)
        {
            this.objModbusFutureResponse = objModbusFutureResponse;
        }
    }
}
