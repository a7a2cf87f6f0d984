/*
 * Parses an encapsulated-interface-transport reply that carries device identification objects. The
 * constructor reads six header bytes (MEI type, read-device-id code, conformity level,
 * more-follows flag, next object id and object count) from the data stream. PopulateMEIObjects
 * then reads up to that many id, length and value entries into a dictionary keyed by object id.
 * Getters expose the header fields and that dictionary.
 */
using System;
using System.Collections.Generic;
using com.dalrodor.modbus.util;
using com.dalrodor.util;

namespace com.dalrodor.modbus
{
  public  class ReadEncapsulatedInterfaceTransportResponse : ModbusResponse
    {

        Int32 iByteCount;
        Int32 [] iArrRegisterValue;
      byte byteMEIType ;
      byte byteReadDeviceIdCode ;
      byte byteConformityLevel ;
      byte byteMoreFollows ;
      byte byteNextObjectId ;
      Int32 iNumberOfObjects ;


      IDictionary<byte, MEIObject> iobjDictionaryMEIObject;

        internal ReadEncapsulatedInterfaceTransportResponse(byte[] byteArrResponseFrame)
        {

            SetFrame(byteArrResponseFrame);

            // Copies every data byte once, only so it can be traced.
            byte [] byteArr =new byte[objDataStream.Length];
                    
                     objDataStream.Read(byteArr, 0, byteArr.Length);
                     GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " byte arrrrrrrtrtestest : " + ByteUtility.ByteArrayToString(byteArr));

                     // The trace read left the stream at its end, so it is rewound before the
                     // header fields are parsed.
                     objDataStream.Position = 0;
            byteMEIType = objDataStream.ReadByteA();
            byteReadDeviceIdCode = objDataStream.ReadByteA();
            byteConformityLevel = objDataStream.ReadByteA();
            byteMoreFollows = objDataStream.ReadByteA();
            byteNextObjectId = objDataStream.ReadByteA();
            // The count is one byte widened to Int32, so it lies in 0 to 255.
            iNumberOfObjects = objDataStream.ReadByteA();

            PopulateMEIObjects(iNumberOfObjects);
        }


      /// <summary>
      /// Each entry is an id byte, a length byte, then that many value bytes. The loop stops early
      /// when no byte is left before an id or before a length, so a reply shorter than its count
      /// yields fewer objects without an error.
      /// </summary>
      private void PopulateMEIObjects(Int32 iNumberOfObjects)
      {
          iobjDictionaryMEIObject = new Dictionary<byte, MEIObject>();

          GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " stream len : " + objDataStream.Length.ToString() + " stream pos : " + objDataStream.Position.ToString());
         
          GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " read objectlist start pos : " + objDataStream.Position);

       


          for (int iObjCount = 0; iObjCount < iNumberOfObjects; iObjCount++)
          {
              if (objDataStream.Position>=  objDataStream.Length)
                  break;


              byte byteObjectId = objDataStream.ReadByteA();

               GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " byteread from stream : " + byteObjectId.ToString() + " pos : "  + objDataStream.Position );

                // ReadByte signals a missing byte with -1, which the check below tests; ReadByteA
                // is used where a plain byte is wanted.
                Int32 iObjectDataLength = objDataStream.ReadByte();

              if (iObjectDataLength == -1)
                  break;
                  
                  GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " OBJECT LENGTH : " + iObjectDataLength.ToString() + " POS : " + objDataStream.Position);
                  byte[] byteArrObjectValue = new byte[iObjectDataLength];

                  

                  objDataStream.Read(byteArrObjectValue, 0, iObjectDataLength);

                  GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " byteobject id =" + byteObjectId + " object length : " + iObjectDataLength + " byte array :  " + ByteUtility.ByteArrayToString(byteArrObjectValue) + " pos : " + objDataStream.Position);

                  MEIObject objMEIObject = new MEIObject(byteObjectId, iObjectDataLength, byteArrObjectValue);

                  // Dictionary.Add throws if the same object id appears twice in one reply.
                  iobjDictionaryMEIObject.Add(byteObjectId, objMEIObject);
                  

               

          }

          GeneralUtility.TraceService("Aq_ReadEncapsulatedInterfaceTransportResponse.txt", " ending  ");

      }


        internal byte GetMEIType()
        {
        return byteMEIType ;
        }

        internal byte GetReadDeviceIdCode()
        {
        return byteReadDeviceIdCode ;
        }


        internal byte GetConformityLevel()
        {
        return byteConformityLevel ;
        }

        internal byte GetMoreFollows()
        {
        return byteMoreFollows ;
        }


        internal byte GetNextObjectId()
        {
        return byteNextObjectId ;
        }

        internal Int32 GetNumberOfObjects()
        {
        return iNumberOfObjects;
        }
       
    
     
      /// <summary>
      /// Returns the live dictionary, not a copy; MEIObject.GetUnionOfMEIObjectList can merge such
      /// maps from several replies.
      /// </summary>
      internal IDictionary <byte ,MEIObject > GetAllMEIObject()
      {
          return iobjDictionaryMEIObject;
      
      }

        internal Int32 GetByteCount()
        {
            return iByteCount;
        }


        internal Int32 [] GetRegisterValues()
        {
            return iArrRegisterValue;
        }
        /// <summary>
        /// Copies iNoOfRegisters consecutive values; for example offset 2 and count 3 returns the
        /// values at indexes 2, 3 and 4.
        /// </summary>
        internal Int32[] GetRegisterValues(Int32 iOffset, Int32 iNoOfRegisters)
        {
            Int32[] iArrTemp = new Int32[iNoOfRegisters];

            for (int iCount = 0; iCount < iArrTemp.Length; iCount++)
            {
                iArrTemp[iCount] = iArrRegisterValue[iOffset + iCount];
            }

            return iArrTemp;
        }

        internal Int32 GetRegisterValue(Int32 iOffset)
        {
            return iArrRegisterValue[iOffset];

        }
        
        /// <summary>
        /// Hides the base LogResponse, which returns false, and returns true.
        /// </summary>
        internal bool LogResponse()
        {
            return true;

            
        }
    }
}
