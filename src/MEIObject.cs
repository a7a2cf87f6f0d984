/*
 * Stores one device identification object read from a reply (its id, its declared length and its
 * raw value bytes). A static helper merges two id-keyed maps of these objects, and existing
 * entries in the first map take precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.dalrodor.modbus
{
  public  class MEIObject
  {
      byte byteObjectId;
      Int32 iObjectLength;
      byte[] byteArrObjectValue;

      public MEIObject  (byte byteObjectId, Int32 iObjectLength, byte [] byteArrObjectValue)
        {
            this.byteObjectId = byteObjectId;
            this.iObjectLength = iObjectLength;
            this.byteArrObjectValue = byteArrObjectValue;

        }

      public byte GetObjectId()
      {
    return byteObjectId;
      }

      public Int32 GetObjectLength()
      {
      return iObjectLength;
      }

      public byte [] GetObjectValue()
      {
          return byteArrObjectValue;
      }

      /// <summary>
      /// Adds to the first map each object of the second whose id is not yet present, then returns
      /// the first map. If the first map is null, the second map instance itself is returned rather
      /// than a copy.
      /// </summary>
      public static IDictionary<byte, MEIObject> GetUnionOfMEIObjectList(IDictionary<byte, MEIObject> iobjDictionaryMEIObjectMain,
                                                            IDictionary<byte, MEIObject> iobjDictionaryMEIObjectSecond)
    {
        if (iobjDictionaryMEIObjectMain == null)
        {
            iobjDictionaryMEIObjectMain = iobjDictionaryMEIObjectSecond;

        }
        else
        {
            // The sorted copy makes objects get added in ascending key order; the id used to look
            // up and insert is the object's own GetObjectId value, not its key.
            SortedDictionary<byte, MEIObject> sortDict = new SortedDictionary<byte, MEIObject>(iobjDictionaryMEIObjectSecond);

            SortedDictionary<byte, MEIObject>.ValueCollection values = sortDict.Values;

            MEIObject[] meiObjArr = values.ToArray<MEIObject>();

            for (int i = 0; i < meiObjArr.Length; i++)
            {
                byte byteObjID = meiObjArr[i].GetObjectId();
                MEIObject objMeiObj = null;
                 iobjDictionaryMEIObjectMain.TryGetValue(byteObjID, out objMeiObj);
                 // TryGetValue leaves objMeiObj null when the id is absent, and only that case
                 // adds the object.
                 if (objMeiObj == null)
                 {
                     iobjDictionaryMEIObjectMain.Add(byteObjID, meiObjArr[i]);
                 }
                
                
            }

            

        }

        return iobjDictionaryMEIObjectMain;

    }



  }
}
