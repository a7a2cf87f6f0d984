/*
 * Holds a reference-type byte and three 16-bit values (file number, record number and record
 * length) that are fixed when the object is built.
 */
using System;

namespace com.dalrodor.modbus
{
    public class FileRecordRequest
    {
        byte byteReferenceType;
        UInt16 usFileNumber;
        UInt16 usRecordNumber;
        UInt16 usRecordLength;

        /// <summary>
        /// Only code in the same assembly can build one. The values are stored as given, with no
        /// range check, and no member changes them afterwards.
        /// </summary>
        internal FileRecordRequest(byte byteReferenceType, UInt16 usFileNumber, UInt16 usRecordNumber, UInt16 usRecordLength)
        {
            this.byteReferenceType = byteReferenceType;
                this.usFileNumber = usFileNumber;
                this.usRecordNumber = usRecordNumber;
                this.usRecordLength= usRecordLength;


        }

        internal byte GetReferenceType()
        {
            return byteReferenceType;
        }

        internal UInt16 GetFileNumber()
        {
            return usFileNumber;
        }
        internal UInt16 GetRecordNumber()
        {
            return usRecordNumber;
        }

        internal UInt16 GetRecordLength()
        {
            return usRecordLength;
        }
    }
}
