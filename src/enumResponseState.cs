/*
 * Named states a response can be in, from OPEN to CLOSE.
 */
namespace com.dalrodor.modbus
{
	public enum enumResponseState
	{
		OPEN, READYTOSEND, FAILED, SUCCESSFULL, CLOSE
	}
}
