/*
 * Hands one Modbus response from a producing thread to waiting threads, with the instance itself
 * as the monitor lock. The producer calls SetModbusResponse, which stores the response, marks it
 * completed and wakes all waiters with PulseAll. Consumers block in one of the two wait methods
 * and then read the stored response. The state value is kept apart from this handshake and is only
 * read and written through its accessors.
 */
using System;
using System.Threading;
using com.dalrodor.modbus.util;
namespace com.dalrodor.modbus
{

    public class ModbusFutureResponse
    {
        private bool bCompleted;

        private ModbusResponse objModbusResponse;

        private enumResponseState enumResponseStateValue;
        
        internal ModbusFutureResponse()   
        {        
        }

        internal static ModbusFutureResponse Create()
		{
			ModbusFutureResponse objModbusFutureResponse = new ModbusFutureResponse();
			return objModbusFutureResponse;
		}

        /// <summary>
        /// Returns the stored response at once without waiting, null until one is set.
        /// </summary>
        internal ModbusResponse GetModbusResponse()
        {
            return objModbusResponse;
        }
        
        internal void SetModbusResponse(ModbusResponse objModbusResponse)
        {

            GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "SET MODBUS RESPONSE IS CALLED...."+this.GetHashCode());
            // A call made after a response is stored throws instead of replacing it.
            if (this.objModbusResponse != null)
            {
                throw new Exception("Response already set.");
            }      

            lock (this)
            {
                // A null argument stores nothing and leaves the instance not completed, but
                // waiters are still woken and then read null.
                if (objModbusResponse != null)
                {
                    this.objModbusResponse = objModbusResponse;
                    bCompleted = true;
                    GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "SET MODBUS RESPONSE IS ENDED...." + this.GetHashCode());
                }
                GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "SET MODBUS RESPONSE NOTIFY ALL...." + this.GetHashCode());
                Monitor.PulseAll(this);
            }
        }

        public ModbusResponse GetModbusResponseWithoutTimeout()
        {
            GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 1 : " + this.GetHashCode());
            // bCompleted is checked under the same lock that SetModbusResponse takes, so a
            // response set before this call returns at once instead of waiting for a pulse that
            // was already sent.
            lock (this)
            {
                GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 2 : " + this.GetHashCode());
                // Waits only while the reply is not there yet.
                if (!bCompleted)
                    System.Threading.Monitor.Wait(this);
                GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 3 : " + this.GetHashCode());
                return objModbusResponse;
            }
        }

        public ModbusResponse GetModbusResponseWithTimeout(int lTimeOut)
        {
            GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 1 : " + this.GetHashCode());
            lock (this)
            {
                GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 2 : " + this.GetHashCode());
                if (!bCompleted)
                    System.Threading.Monitor.Wait(this, lTimeOut);
                GeneralUtility.TraceService("Aq_ModbusFutureResponse.txt", "WAITING FUTURE RESPONSE 3 : " + this.GetHashCode());
                return objModbusResponse;
            }
        }
        
        public bool IsCompleted()
        {
            return bCompleted;
        }

        internal enumResponseState GetState()
        {
            return enumResponseStateValue;
        }

        internal void SetState(enumResponseState enumResponseStateValue)
        {
            this.enumResponseStateValue = enumResponseStateValue;
        }

    }

}
