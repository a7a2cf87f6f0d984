/*
 * Parses a read-file-record reply made of a byte count followed by sub-responses, each a length
 * byte, a reference type byte and register data. When ModbusUtility.bBigEndian is set,
 * ReverseRegisterResponse first builds a copy of the frame with each register's two bytes swapped.
 * SetFrame then opens the stream, the constructor reads the byte count, and PopulateFileRecords
 * builds one FileRecordResponse per sub-response, giving it both 16-bit values and raw bytes.
 */
using com.dalrodor.modbus.util;
using com.dalrodor.util;
using System;
using System.Collections.Generic;

namespace com.dalrodor.modbus
{
  public class ReadFileRecordResponse : ModbusResponse
  {
      Int32 iByteCount;
      List<FileRecordResponse> lstFileRecordResponse;

      /// <summary>
      /// Returns a new frame in which the address, function, byte count and each sub-response's
      /// length and type bytes are copied as they are and every data byte pair is swapped. It walks
      /// sub-responses until the data read reaches the byte count less two header bytes per
      /// sub-response.
      /// </summary>
      byte[] ReverseRegisterResponse(byte[] byteArrResponseFrame)
      {
          if (byteArrResponseFrame.Length < 3)
              throw new Exception("OutofBounds");

          byte[] byteArrReversedbyteArray = new byte[byteArrResponseFrame.Length] ;

          byteArrReversedbyteArray[0] = byteArrResponseFrame[0];
          byteArrReversedbyteArray[1] = byteArrResponseFrame[1];

          byteArrReversedbyteArray[2]=byteArrResponseFrame[2];

          int iBytesReadCount = 0;
          // The byte count at index 2 bounds the walk; it is reduced by two for each sub-response
          // header read.
          int intTotalBytesCount = byteArrResponseFrame[2];
          int currentPos = 3;


          byte byteReferenceType;
          int byteLengthCount;

          do
          {
              if (currentPos + 2 > byteArrResponseFrame.Length)
                  throw new Exception("OutofBounds");

              byteLengthCount = byteArrResponseFrame[currentPos];
              byteArrReversedbyteArray[currentPos] = byteArrResponseFrame[currentPos];
              currentPos++;

              byteReferenceType = byteArrResponseFrame[currentPos];
              byteArrReversedbyteArray[currentPos] = byteArrResponseFrame[currentPos];
              currentPos++;

              // The length byte counts the reference type byte as well, so one is taken off; for
              // example a length of 5 means 4 data bytes, or two registers.
              byteLengthCount = byteLengthCount - 1;

              // With an odd data length the pair loop writes one byte past it (a length of 3
              // touches 4 bytes), so the bound check reserves that extra byte.
              if (byteLengthCount < 0 || currentPos + byteLengthCount + (byteLengthCount % 2) > byteArrResponseFrame.Length)
                  throw new Exception("OutofBounds");

              intTotalBytesCount -= 2;
              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", " FileRespLength : " + byteLengthCount);

              for (int byteRecordCount = 0; byteRecordCount < byteLengthCount; byteRecordCount += 2)
              {
                  byteArrReversedbyteArray[currentPos] = byteArrResponseFrame[currentPos + 1];
                  byteArrReversedbyteArray[currentPos + 1] = byteArrResponseFrame[currentPos];

                  currentPos += 2;
              }
              // Example: byte count 12 with one sub-response of length 11 leaves a total of 10
              // after the header; 10 data bytes are read, 10 - 10 is 0, and the loop ends.
              iBytesReadCount += byteLengthCount;

              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", " bytecountot : " + intTotalBytesCount + "  iBytesReadCount : " + iBytesReadCount);


          } while (intTotalBytesCount - iBytesReadCount > 0);

          return byteArrReversedbyteArray;
      }

      internal ReadFileRecordResponse(byte[] byteArrResponseFrame )
      {

          
          
          GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "Byte Arr Before Reverse : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));

          // Swapping happens on the raw frame before SetFrame, so both the value view and the byte
          // view built later see the swapped order.
          if (ModbusUtility.bBigEndian)
          {
              byteArrResponseFrame = ReverseRegisterResponse(byteArrResponseFrame);
          }

          GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "Byte Arr After Reverse : " + ByteUtility.ByteArrayToString(byteArrResponseFrame));

          SetFrame(byteArrResponseFrame);

          // The first data byte is the reply's byte count, which bounds PopulateFileRecords.
          iByteCount=objDataStream.ReadByte ();

          PopulateFileRecords();

      }

      /// <summary>
      /// Uses the same accounting as ReverseRegisterResponse, with the total reduced by two per
      /// header and the data lengths summed. Each sub-response's data is read twice: once as 16-bit
      /// values, then again as raw bytes after rewinding.
      /// </summary>
      internal void PopulateFileRecords()
      {
          lstFileRecordResponse = new List<FileRecordResponse>();

          int iBytesReadCount = 0;
          int totalCount = iByteCount;

          do
          {
              if (objDataStream.Position + 2 > objDataStream.Length)
                  throw new Exception("OutofBounds");

              int byteLengthCount = objDataStream.ReadByte();
              byte byteReferenceType = objDataStream.ReadByteA();
              byteLengthCount--;

              if (byteLengthCount < 0 || objDataStream.Position + byteLengthCount > objDataStream.Length)
                  throw new Exception("OutofBounds");

              totalCount -= 2;

              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "POS BEF " + objDataStream.Position + " FileRespLength : " + byteLengthCount);
              // There is one 16-bit value per two data bytes; for example a data length of 4 gives
              // two values.
              int[] intArrFileRecords = new int[byteLengthCount/2];

              for (int i = 0; i < intArrFileRecords.Length; i++ )
              {
                  intArrFileRecords[i] = objDataStream.ReadShort();
              }
              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "POS AFT " + objDataStream.Position + " FileRespLength : " + byteLengthCount);
              // After reading two shorts from 4 data bytes, stepping back 4 returns to the first
              // data byte so the same bytes can be read again as raw bytes.
              objDataStream.Position -= byteLengthCount;
              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "POS AFT MINUS " + objDataStream.Position + " FileRespLength : " + byteLengthCount);

              

              byte[] byteArrFileRecords = new byte[byteLengthCount];

              for (int i = 0; i < byteArrFileRecords.Length;i++ )
              {
                  byteArrFileRecords[i] = objDataStream.ReadByteA();
              }

              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", "BYTE COUNT" + iByteCount + " RECORDE RESPONSE BYTE AR BEF : " + ByteUtility.ByteArrayToString(byteArrFileRecords));

              FileRecordResponse objFileRecordResponse = new FileRecordResponse(byteReferenceType, intArrFileRecords, byteArrFileRecords);
              
              lstFileRecordResponse.Add(objFileRecordResponse);

              byte[] byteArrFileRecordsAF = objFileRecordResponse.GetByteValues();

              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", " RECORDE RESPONSE BYTE AR AFT : " + ByteUtility.ByteArrayToString(byteArrFileRecordsAF));

              iBytesReadCount += byteLengthCount;

              GeneralUtility.TraceService("Aq_ReadFileRecordResponse.txt", " bytecountot : " + (totalCount  ) + "  iBytesReadCount : " + iBytesReadCount);

              

          } while (totalCount - iBytesReadCount > 0);

      }

      internal Int32 GetByteCount()
      {
          return iByteCount;
      }

      /// <summary>
      /// Returns the live list built by PopulateFileRecords, not a copy.
      /// </summary>
      internal List<FileRecordResponse> GetAllFileRecord()
      {
      return lstFileRecordResponse;}
    
  }
}
