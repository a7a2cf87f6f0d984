/*
 * Stores a reference type, register values and raw bytes as given, and returns the registers
 * whole, one at a time or as a copied slice.
 */
namespace com.dalrodor.modbus
{
    /**
	 * <code>FileRecordResponse</code> holds one sub-response of a modbus file record
	 * response: its reference type, register values and raw bytes.
	 */
    public class FileRecordResponse
    {
        byte byteRefType;
        int[] iArrRegisterValue;
        byte[] byteArrByteValue;

        internal FileRecordResponse(byte byteRefType, int[] iArrRegisterValue, byte[] byteArrByteValue)
        {
            this.byteRefType = byteRefType;
            this.iArrRegisterValue = iArrRegisterValue;
            this.byteArrByteValue = byteArrByteValue;

        }

        internal byte GetRefType()
        {
            return byteRefType;
        }

        /// <summary>
        /// Returns the array the constructor received, not a copy.
        /// </summary>
        internal int[] GetRegisterValues()
        {
            return iArrRegisterValue;
        }
        internal byte[] GetByteValues()
        {
            return byteArrByteValue;
        }

        /// <summary>
        /// Copies iNoOfRegisters entries starting at iOffset into a new array, so offset 2 and
        /// count 3 give entries 2, 3 and 4. A range past the end throws IndexOutOfRangeException.
        /// </summary>
        internal int[] GetRegisterValues(int iOffset, int iNoOfRegisters)
        {
            int[] iRegisterValue = new int[iNoOfRegisters];
            for (int iCounter = 0; iCounter < iRegisterValue.Length; iCounter++)
            {
                iRegisterValue[iCounter] = iArrRegisterValue[iOffset + iCounter];
            }
            return iRegisterValue;

        }

        internal int GetRegisterValue(int iOffset)
        {
            return iArrRegisterValue[iOffset];
        }
    }
}
