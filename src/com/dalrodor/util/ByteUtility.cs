using System;
using System.Text;

namespace com.dalrodor.util
{
    /// <summary>
    /// Byte array helpers for building and reading Modbus frames: joining, cutting, reversing and
    /// hex text.
    /// </summary>
    public static class ByteUtility
    {
        /// <summary>
        /// Joins the arrays in order; a null array adds nothing.
        /// </summary>
        public static byte[] Combine(params byte[][] byteArrArrays)
        {
            int iLength = 0;
            foreach (byte[] byteArr in byteArrArrays)
            {
                if (byteArr != null)
                    iLength += byteArr.Length;
            }
            byte[] byteArrCombined = new byte[iLength];
            int iOffset = 0;
            foreach (byte[] byteArr in byteArrArrays)
            {
                if (byteArr != null)
                {
                    Buffer.BlockCopy(byteArr, 0, byteArrCombined, iOffset, byteArr.Length);
                    iOffset += byteArr.Length;
                }
            }
            return byteArrCombined;
        }

        /// <summary>
        /// The bytes as upper-case hex pairs, separated by spaces: 01 0A FF.
        /// </summary>
        public static string ByteArrayToString(byte[] byteArrData)
        {
            return BitConverter.ToString(byteArrData).Replace('-', ' ');
        }

        public static byte[] ReverseBytes(byte[] byteArrData)
        {
            byte[] byteArrReversed = (byte[])byteArrData.Clone();
            Array.Reverse(byteArrReversed);
            return byteArrReversed;
        }

        /// <summary>
        /// Swaps the two bytes of each 2-byte register; a last odd byte stays where it is.
        /// </summary>
        public static byte[] ReverseBytesRegisterWise(byte[] byteArrData)
        {
            byte[] byteArrReversed = (byte[])byteArrData.Clone();
            for (int i = 0; i + 1 < byteArrReversed.Length; i += 2)
            {
                byteArrReversed[i] = byteArrData[i + 1];
                byteArrReversed[i + 1] = byteArrData[i];
            }
            return byteArrReversed;
        }

        /// <summary>
        /// Each byte as two upper-case hex characters, the body of a Modbus ASCII line.
        /// </summary>
        public static byte[] GetAsciiBytes(byte[] byteArrData)
        {
            return Encoding.ASCII.GetBytes(BitConverter.ToString(byteArrData).Replace("-", ""));
        }

        public static byte[] GetByteArrayFromHexString(string strHex)
        {
            byte[] byteArrData = new byte[strHex.Length / 2];
            for (int i = 0; i < byteArrData.Length; i++)
            {
                byteArrData[i] = Convert.ToByte(strHex.Substring(i * 2, 2), 16);
            }
            return byteArrData;
        }

        public static byte[] GetTruncatedBytes(byte[] byteArrData, int iCount)
        {
            return GetTruncatedBytesStartFrom(byteArrData, 0, iCount);
        }

        public static byte[] GetTruncatedBytesStartFrom(byte[] byteArrData, int iStart, int iCount)
        {
            byte[] byteArrTruncated = new byte[iCount];
            Array.Copy(byteArrData, iStart, byteArrTruncated, 0, iCount);
            return byteArrTruncated;
        }
    }
}
