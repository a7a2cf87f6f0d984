using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using com.dalrodor.modbus;
using ModbusDeviceStandIn;
using Xunit;

// The transport service is one per process with one request queue: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusCoreTest
{
    /// <summary>
    /// A link of the given type ("TCPIP", "RTU", "ASCII", "USB") to the device stand-in, with the
    /// transport service's sender for it; disposing stops both.
    /// </summary>
    sealed class DeviceLink : IDisposable
    {
        private readonly DeviceStandIn objDeviceStandIn = new DeviceStandIn();
        private readonly string strCommunicationType;
        internal readonly ConnectionInfo objConnectionInfo;
        internal readonly ModbusDevice objModbusDevice;
        internal ModbusTransportService objModbusTransportService;

        /// <summary>
        /// Passing false for bStartService leaves the service unset, so a test can take it through
        /// another GetInstance overload and call StartService later.
        /// </summary>
        internal DeviceLink(string strCommunicationType, bool bStartService = true, int iCharDelay = 0, int iLineDelay = 0)
        {
            this.strCommunicationType = strCommunicationType;
            switch (strCommunicationType)
            {
                case "TCPIP":
                    int iPort = objDeviceStandIn.Start("tcp", "0");
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, "127.0.0.1", iPort, 3, 2000, true);
                    break;
                case "USB":
                    Environment.SetEnvironmentVariable("MODBUS_USB_PORT", objDeviceStandIn.Start("usb", "0").ToString());
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, 0x04D8, 0x003F, 3, 2000, true);
                    break;
                default:
                    objDeviceStandIn.Start(strCommunicationType.ToLower(), Environment.GetEnvironmentVariable("MODBUS_SERIAL_DEVICE"));
                    objConnectionInfo = ConnectionInfo.GetInstance(strCommunicationType, Environment.GetEnvironmentVariable("MODBUS_SERIAL_MASTER"), 9600, Parity.None, "None", 3, 300, true);
                    break;
            }
            objModbusDevice = new ModbusDevice(1, objConnectionInfo);
            if (bStartService)
                StartService(iCharDelay, iLineDelay);
        }

        internal void StartService(int iCharDelay = 0, int iLineDelay = 0)
        {
            objModbusTransportService = ModbusTransportService.GetInstance(strCommunicationType, iCharDelay, iLineDelay);
        }

        public void Dispose()
        {
            if (objModbusTransportService != null)
                objModbusTransportService.FlushInstance();
            try
            {
                objConnectionInfo.ReleaseConnection();
            }
            catch (Exception)
            {
                // The link was never opened.
            }
            objDeviceStandIn.Stop();
        }

        /// <summary>
        /// The decoded reply, which must have come within ten seconds and been accepted.
        /// </summary>
        internal static T Reply<T>(ModbusFutureResponse objModbusFutureResponse) where T : ModbusResponse
        {
            // FutureState has already asserted that a reply came, so the untimed wait returns at
            // once. Both the future's state and the response's own state must be SUCCESSFULL.
            Assert.Equal(enumResponseState.SUCCESSFULL, FutureState(objModbusFutureResponse));
            ModbusResponse objModbusResponse = objModbusFutureResponse.GetModbusResponseWithoutTimeout();
            Assert.Equal(enumResponseState.SUCCESSFULL, objModbusResponse.GetState());
            return Assert.IsType<T>(objModbusResponse);
        }

        /// <summary>
        /// The future's end state, SUCCESSFULL or FAILED, once its reply has come: the sender sets
        /// it just after the reply.
        /// </summary>
        internal static enumResponseState FutureState(ModbusFutureResponse objModbusFutureResponse)
        {
            // The reply gets up to ten seconds and the end state up to five more. If neither end
            // state appears, the current state is returned, and the caller's assertion fails on
            // it.
            Assert.NotNull(objModbusFutureResponse.GetModbusResponseWithTimeout(10000));
            SpinWait.SpinUntil(() => objModbusFutureResponse.GetState() == enumResponseState.SUCCESSFULL
                || objModbusFutureResponse.GetState() == enumResponseState.FAILED, 5000);
            return objModbusFutureResponse.GetState();
        }
    }

    /// <summary>
    /// A link whose reply a test makes from the request bytes written on it, and that keeps the
    /// last request.
    /// </summary>
    sealed class ScriptedLink : ConnectionInfo
    {
        private readonly ReplyStream objReplyStream;

        internal ScriptedLink(string strCommunicationType, Func<byte[], byte[]> funcReply)
            : base(strCommunicationType, 1, 200, true)
        {
            objReplyStream = new ReplyStream(funcReply);
        }

        /// <summary>
        /// Returns the bytes written since the last reply began, which stay until the next
        /// request's first Write. For example, after an 8-byte request whose reply has been read,
        /// it still returns those 8 bytes.
        /// </summary>
        internal byte[] GetRequest()
        {
            return objReplyStream.objRequest.ToArray();
        }

        /// <summary>
        /// Connect always succeeds, and both streams are the same ReplyStream, so whatever the code
        /// under test writes is what the reply function sees.
        /// </summary>
        internal override bool Connect() { return true; }
        public override Stream GetOutputStream() { return objReplyStream; }
        internal override void ReleaseOutputStream() { }
        public override Stream GetInputStream() { return objReplyStream; }
        internal override void ReleaseConnection() { }

        private sealed class ReplyStream : Stream
        {
            internal readonly MemoryStream objRequest = new MemoryStream();
            private readonly Func<byte[], byte[]> funcReply;
            private MemoryStream objReply;

            internal ReplyStream(Func<byte[], byte[]> funcReply) { this.funcReply = funcReply; }

            /// <summary>
            /// An existing reply means the previous exchange is over, so the first Write of a new
            /// request clears both buffers. Further Writes before any Read append, so a request
            /// written in pieces reaches funcReply whole.
            /// </summary>
            public override void Write(byte[] byteArrBuffer, int iOffset, int iCount)
            {
                if (objReply != null)
                {
                    objReply = null;
                    objRequest.SetLength(0);
                }
                objRequest.Write(byteArrBuffer, iOffset, iCount);
            }

            /// <summary>
            /// The first Read after writing calls funcReply once with the whole request, and later
            /// Reads drain that reply. Once it is used up, Read returns 0, as a Stream at its end
            /// does.
            /// </summary>
            public override int Read(byte[] byteArrBuffer, int iOffset, int iCount)
            {
                if (objReply == null)
                    objReply = new MemoryStream(funcReply(objRequest.ToArray()));
                return objReply.Read(byteArrBuffer, iOffset, iCount);
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long lOffset, SeekOrigin objOrigin) { throw new NotSupportedException(); }
            public override void SetLength(long lLength) { throw new NotSupportedException(); }
        }
    }
}
