/*
 * Tests how the process-wide transport service hands requests to its senders and how a future's
 * waits behave. Each test takes the service, sends either through a DeviceLink or through a link
 * that gets no reply, and flushes the service at the end, by Dispose or in a finally, so no sender
 * carries into the next test. The first test shows that a second sender keeps replies flowing past
 * a silent device, and that flushing halts sending until a sender is started again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using com.dalrodor.modbus;
using Xunit;

namespace ModbusCoreTest
{
    /// <summary>
    /// The transport service's senders and the future's waits.
    /// </summary>
    public class TransportServiceTests
    {
        [Fact]
        public void OneSenderAndNSendersAnswerUntilFlushed()
        {
            // The listener is started but nothing ever reads from or answers it, so a request sent
            // there gets no reply.
            TcpListener objSilentListener = new TcpListener(IPAddress.Loopback, 0);
            objSilentListener.Start();
            // Because false is passed, the link does not take the service, so the four-argument
            // GetInstance below is what starts it, here with one sender.
            using (DeviceLink objLink = new DeviceLink("TCPIP", false))
            {
                ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance("TCPIP", 1, 0, 0);
                DeviceLink.Reply<ReadMultipleRegisterResponse>(objLink.objModbusDevice.ReadMultipleRegister(0, 1));

                // With two senders, a device that never answers holds up one of them only. The
                // single-sender GetInstance, called twice, leaves one sender in slot 0.
                ModbusTransportService.GetInstance("TCPIP", 2, 0, 0);
                objLink.StartService();
                objLink.StartService();
                ConnectionInfo objSilentLink = ConnectionInfo.GetInstance("TCPIP", "127.0.0.1", ((IPEndPoint)objSilentListener.LocalEndpoint).Port, 1, 3000, true);
                // This request ties up one sender while it waits on the silent listener. The
                // answered request sent next must still return within two seconds, so it went
                // through the other sender; only later does the silent one end FAILED.
                ModbusFutureResponse objUnanswered = new ModbusDevice(1, objSilentLink).ReadMultipleRegister(0, 1);
                ModbusFutureResponse objAnswered = objLink.objModbusDevice.ReadMultipleRegister(0, 1);
                Assert.NotNull(objAnswered.GetModbusResponseWithTimeout(2000));
                Assert.False(objUnanswered.IsCompleted());
                Assert.Equal(enumResponseState.FAILED, DeviceLink.FutureState(objUnanswered));

                // The variable holds the same per-process service, so flushing it stops its
                // senders. The next request stays unanswered for a second, and starting a sender
                // again through the link delivers it.
                objModbusTransportService.FlushInstance();
                ModbusFutureResponse objQueued = objLink.objModbusDevice.ReadMultipleRegister(0, 1);
                Assert.Null(objQueued.GetModbusResponseWithTimeout(1000));
                objLink.StartService();
                DeviceLink.Reply<ReadMultipleRegisterResponse>(objQueued);
            }
            objSilentListener.Stop();
        }

        [Fact]
        public void WaitsReturnAtOnceWhenTheReplyIsThere()
        {
            using (DeviceLink objLink = new DeviceLink("TCPIP"))
            {
                ModbusFutureResponse objModbusFutureResponse = objLink.objModbusDevice.ReadMultipleRegister(0, 1);
                Assert.True(SpinWait.SpinUntil(objModbusFutureResponse.IsCompleted, 10000));

                // The future is already complete here, so the untimed wait must return within five
                // seconds, and the timed wait must not sit out its full five seconds.
                Assert.True(Task.Run(() => objModbusFutureResponse.GetModbusResponseWithoutTimeout()).Wait(5000));
                Stopwatch objStopwatch = Stopwatch.StartNew();
                Assert.NotNull(objModbusFutureResponse.GetModbusResponseWithTimeout(5000));
                Assert.True(objStopwatch.ElapsedMilliseconds < 2000);
            }
        }

        [Fact]
        public void LinkWhereNothingListensEndsFailed()
        {
            // Listening on port 0 gets a free port from the system, and stopping at once leaves a
            // port where nothing listens, so a connect there is refused.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();

            // The three-argument GetInstance starts the service with no delays, and the finally
            // flushes it so that it does not outlive this test.
            ModbusTransportService objModbusTransportService = ModbusTransportService.GetInstance("TCPIP", 0, 0);
            try
            {
                // A request queued without a connection ends FAILED, and the sender goes on.
                Assert.Equal(enumResponseState.FAILED, DeviceLink.FutureState(ModbusTransportService.Submit(new ModbusRequestFrame(), null)));
                ModbusFutureResponse objModbusFutureResponse = new ModbusDevice(1, ConnectionInfo.GetInstance("TCPIP", "127.0.0.1", iPort, 3, 500, true)).ReadMultipleRegister(0, 1);
                Assert.Equal(enumResponseState.FAILED, DeviceLink.FutureState(objModbusFutureResponse));
                Assert.Equal(enumResponseState.FAILED, objModbusFutureResponse.GetModbusResponseWithoutTimeout().GetState());
            }
            finally
            {
                objModbusTransportService.FlushInstance();
            }
        }
    }
}
