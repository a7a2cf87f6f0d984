/*
 * Connection states; ModbusDevice marks a connection BUSY before submitting a request.
 */
namespace com.dalrodor.modbus
{
	public enum enumState
	{
		FREE, BUSY
	}
}
