/*
 * Holds a Modbus exception reply, keeping the one code byte that follows the address and function
 * bytes and writing it to a trace file.
 */
using System;
using com.dalrodor.modbus.util;

namespace com.dalrodor.modbus
{
    public class ExceptionResponse : ModbusResponse
 {
        private byte byteExceptionCode;

     internal ExceptionResponse(byte[] byteArrResponseFrame)
     {
      SetFrame (byteArrResponseFrame);
           // SetFrame has already dropped the address and function bytes, so the first stream byte
           // is the exception code.
           byteExceptionCode = (byte)objDataStream.ReadByte ();
     }

     public byte GetExceptioncode()
     {
       return byteExceptionCode ;
     }

     public bool LogResponse ()
     {
         GeneralUtility.TraceService("Aq_ExceptionResponse.txt", "This is exception response...");
         GeneralUtility.TraceService("Aq_ExceptionResponse.txt", "Exception Code : " + GetExceptioncode());
       return true ;
     }
     
 }
}
