using System;
using System.IO;
using System.Windows.Forms;
using com.dalrodor.modbus.util;
using com.dalrodor.util;
using Xunit;

namespace ModbusCoreTest
{
    public class UtilityTests
    {
        // Check values worked out by the Modbus rule: CRC-16 with seed 0xFFFF and the
        // reflected polynomial 0xA001, sent low byte first; LRC, the two's complement of the byte sum.
        [Fact]
        public void ChecksumsAndAddressing()
        {
            Assert.Equal(0x840A, ModbusUtility.GetCrc16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }));
            Assert.Equal(0x1EBB, ModbusUtility.GetCrc16(new byte[] { 0x01, 0x03, 0x27, 0x15, 0x00, 0x03 }));
            // A frame followed by its own CRC leaves no remainder.
            Assert.Equal(0, ModbusUtility.GetCrc16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }));

            Assert.Equal(0xF2, ModbusUtility.CalculateLrc(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A }));
            // The byte sum wraps at 256: 0xFF + 0x02 = 0x101 keeps 0x01, whose LRC is 0xFF.
            Assert.Equal(0xFF, ModbusUtility.CalculateLrc(new byte[] { 0xFF, 0x02 }));

            Assert.Equal(new ushort[] { 2, 3456 }, ModbusUtility.GetFileNoAndOffset(23456));
            Assert.Equal(new ushort[] { 0, 9999 }, ModbusUtility.GetFileNoAndOffset(9999));
            Assert.Equal(new ushort[] { 6, 0 }, ModbusUtility.GetFileNoAndOffset(60000));
            Assert.Equal(new ushort[] { 6, 5535 }, ModbusUtility.GetFileNoAndOffset(65535));
            Assert.Equal(2, ModbusUtility.GetFileNumber(23456));
            Assert.Equal(3456, ModbusUtility.GetRecordNumber(23456));
        }

        [Fact]
        public void TraceServiceAppendsALinePerCall()
        {
            string strFileName = "Trace_" + Guid.NewGuid().ToString("N") + ".txt";
            GeneralUtility.TraceService(strFileName, "first line");
            GeneralUtility.TraceService(strFileName, "second line");

            string[] strArrLines = File.ReadAllLines(Path.Combine(Application.StartupPath, "Log", strFileName));
            Assert.Equal(new[] { "first line", "second line" }, strArrLines);

            // Where the Log folder can't be made (a file stands there), the line is lost, and the
            // caller goes on.
            string strLogFolder = Path.Combine(Application.StartupPath, "Log");
            string strAside = strLogFolder + "_" + Guid.NewGuid().ToString("N");
            Directory.Move(strLogFolder, strAside);
            try
            {
                File.WriteAllText(strLogFolder, "");
                GeneralUtility.TraceService(strFileName, "third line");
            }
            finally
            {
                File.Delete(strLogFolder);
                // A trace from another thread may have made the folder again meanwhile.
                if (!Directory.Exists(strLogFolder))
                    Directory.Move(strAside, strLogFolder);
            }
        }
    }
}
