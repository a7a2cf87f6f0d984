/*
 * Function codes that ModbusDevice puts into the function byte of its request frames.
 */
namespace com.dalrodor.modbus
{
    public class ModbusConstants
    {
        public enum FunctionCode : byte
        {
            ReadMultipleRegister = 0x03,
            WriteSingleRegister = 0x06,
            WriteMultipleRegister = 0x10,
            ReadEncapsulatedInterfaceTransport = 0x2B,
            ReadFileRecord = 0x14
        }
    }
}
