/*
 * Turns a raw reply frame (address byte, function byte, then data) into a response object.
 * GetInstance picks a subclass by function code, and the subclasses here call SetFrame, which
 * strips the two header bytes and opens a DataStream over the rest; each subclass then reads its
 * own fields from that stream. The factory marks the result SUCCESSFULL or FAILED. Accessors
 * return the address, the function and whole or partial copies of the data.
 */
using System;
using com.dalrodor.util;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
    public class ModbusResponse
    {
        private byte[] byteArrResponseFrame;
        private byte[] byteArrFrameData;
        private Int32 iDataLength ;


        /// <summary>
        /// Created by SetFrame over the data bytes only; subclasses read their fields from it in
        /// frame order.
        /// </summary>
        protected DataStream objDataStream ;

        enumResponseState enumResponseStateValue;


        internal ModbusResponse()
        {

        }

     /// <summary>
     /// A null frame, or one shorter than two bytes, gives a bare ModbusResponse marked FAILED with
     /// no frame stored, so GetData returns null.
     /// </summary>
     internal static ModbusResponse GetInstance(byte[] byteArrResponseFrame)
     {
         ModbusResponse objModbusResponse  = new ModbusResponse();

         if (byteArrResponseFrame != null && byteArrResponseFrame.Length > 1)
         {
             GeneralUtility.TraceService("Aq_ModbusResponse.txt", " modbusresponse getinstance " );
             GeneralUtility.TraceService("Aq_ModbusResponse.txt", " bytearrleng " + byteArrResponseFrame.Length.ToString());
             byte byteFunctionCode = byteArrResponseFrame[1] ;
               GeneralUtility.TraceService("Aq_ModbusResponse.txt", "byteFunctionCode : " + byteFunctionCode.ToString());
             GeneralUtility.TraceService("Aq_ModbusResponse.txt", "byteAray wihtout mbap : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));


         // Exception replies are recognised by bit 0x80 of the function code; for example 0x83
         // becomes an ExceptionResponse whatever its low bits are.
         if ((byteFunctionCode & 0x80) != 0)
         {
             objModbusResponse = new ExceptionResponse(byteArrResponseFrame);
                 
         }else 
         {


             // Any function code not listed below falls through to UserDefinedFunctionResponse.
             switch (byteFunctionCode)
             {
                 case ((byte)ModbusConstants.FunctionCode.ReadMultipleRegister):/* ReadHoldingRegister */
                     {
                         objModbusResponse = new ReadMultipleRegisterResponse(byteArrResponseFrame);
                         break;
                     }
                 case ((byte)ModbusConstants.FunctionCode.WriteSingleRegister):/* Write Single Register*/
                     {
                         objModbusResponse = new WriteSingleRegisterResponse(byteArrResponseFrame);
                         break;
                     }
                 case ((byte)ModbusConstants.FunctionCode.WriteMultipleRegister):/* Write Multiple Register Response*/
                     {
                         objModbusResponse = new WriteMultipleRegisterResponse(byteArrResponseFrame);
                         break;
                     }
                 case ((byte)ModbusConstants.FunctionCode.ReadEncapsulatedInterfaceTransport):
                     {
                         objModbusResponse = new ReadEncapsulatedInterfaceTransportResponse(byteArrResponseFrame);
                         break;
                     }
                 case ((byte)ModbusConstants.FunctionCode.ReadFileRecord):
                     {
                         objModbusResponse = new ReadFileRecordResponse(byteArrResponseFrame);
                         break;
                     }
                 default:
                     {
                         objModbusResponse = new UserDefinedFunctionResponse(byteArrResponseFrame);
                         break;
                     }
             }
        }
            // SUCCESSFULL is set whenever a subclass object was built, exception replies included,
            // so it means the frame was parsed, not that the device accepted the request.
            objModbusResponse.SetState(enumResponseState.SUCCESSFULL);
              GeneralUtility.TraceService("Aq_ModbusResponse.txt", "State : " + objModbusResponse.GetState().ToString());
     }
     else
     {
         objModbusResponse.SetState(enumResponseState.FAILED);
     }
     return objModbusResponse;
  }
        /// <summary>
        /// Needs a frame of at least two bytes. The data is everything after the address and
        /// function; for example a 7-byte frame gives iDataLength 5 and copies frame bytes 2 to 6.
        /// </summary>
        internal void SetFrame(byte[] byteArrResponseFrame)
  {
    this.byteArrResponseFrame=byteArrResponseFrame;

     iDataLength= byteArrResponseFrame.Length-2;
     byteArrFrameData=new byte[iDataLength];
     System.Array.Copy (byteArrResponseFrame,2,byteArrFrameData,0,iDataLength );

     objDataStream =new DataStream (byteArrFrameData) ;


  }

        internal byte GetDeviceAddress()
  {
        return byteArrResponseFrame[0];
  }

        internal byte GetFunction()
  {
      return byteArrResponseFrame[1];


  }

        public byte[] GetData()
  {
      return byteArrFrameData;
  }

        /// <summary>
        /// Returns a new array holding the data from iOffset to the end, read from the original
        /// frame at 2 + iOffset. With iDataLength 5 and iOffset 3, frame bytes 5 and 6 come back;
        /// an offset of 5 or more throws.
        /// </summary>
        internal byte[] GetData(Int32 iOffset)
  {

            if (iOffset > iDataLength - 1)
                throw new Exception("OutofBounds");

      byte[] byteArrFrameData=new byte[iDataLength-iOffset];

                System.Array.Copy(byteArrResponseFrame, 2 + iOffset, byteArrFrameData, 0, iDataLength - iOffset);

      return byteArrFrameData;
  }

        /// <summary>
        /// Clears the frame, data and stream, but the state value stays as it was.
        /// </summary>
        internal void Reset()
  {
     byteArrResponseFrame=null ;
     byteArrFrameData=null;
     iDataLength=0 ;
     objDataStream =null ;
  }

        internal bool HasException()
  {
        return false;
  }

        /// <summary>
        /// The subclasses declare their own LogResponse without override, so a call made through a
        /// ModbusResponse reference reaches this version.
        /// </summary>
        internal bool LogResponse()
  {
    return false;
  }

        public enumResponseState GetState()
  {
    return enumResponseStateValue ;
  }

        internal void SetState(enumResponseState enumResponseStateValue)
  {
    this.enumResponseStateValue=enumResponseStateValue ;
  }

  }

}
