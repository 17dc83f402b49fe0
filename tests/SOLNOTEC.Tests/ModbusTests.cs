/*
 * SOLNOTECModbus over SOLNOTECTcp against the Modbus device stand-in, or against a listener of
 * the test's own where the device must stay silent or split its reply; then the decode helpers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Stubs.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ModbusTests
    {
        static SOLNOTECModbus connect(int port)
        {
            // The 300 ms read timeout is the figure quoted in the "No response within 300ms" check
            // below; if Connect returns false, the assert fails the test with lastError as its
            // message.
            SOLNOTECModbus m = new SOLNOTECModbus { timeoutMs = 300, connectTimeout = 2 };
            Assert.True(m.Connect("127.0.0.1", port), m.lastError);
            return m;
        }

        // Accepts one link, counts each 12-byte request (every read is one) and hands it to respond.
        sealed class RawDevice : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port, which the port property reads back from the
            /// bound endpoint after Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int requests;
            public int port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public RawDevice(Action<NetworkStream, byte[]> respond)
            {
                listener.Start();
                // A background thread serves a single client, so a blocked read does not keep the
                // test process alive; any exception, such as the socket closing, ends the loop
                // quietly.
                new Thread(() =>
                {
                    try
                    {
                        using TcpClient c = listener.AcceptTcpClient();
                        NetworkStream s = c.GetStream();
                        byte[] request = new byte[12];
                        while (true)
                        {
                            // ReadExactly blocks until all 12 bytes have arrived, so a request
                            // split across TCP segments is still counted once.
                            s.ReadExactly(request);
                            Interlocked.Increment(ref requests);
                            // A respond that writes nothing leaves that request unanswered, which
                            // is how the silent device is made.
                            respond(s, request);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stopping the listener makes a pending AcceptTcpClient throw, which the thread's
            /// catch swallows.
            /// </summary>
            public void Dispose() => listener.Stop();
        }

        [Fact]
        public void WritesAndReadsBackEveryTable()
        {
            using ModbusDevice device = new ModbusDevice(0);
            device.Start();
            using SOLNOTECModbus m = connect(device.port);

            // Registers 10 to 12 from the multiple write and 13 from the single write form one
            // block of four that the read returns in order; 0xFFFF checks that the top of the
            // 16-bit range survives.
            Assert.True(m.WriteMultiple(1, 10, new ushort[] { 1, 2, 3 }), m.lastError);
            Assert.True(m.WriteSingle(1, 13, 0xFFFF), m.lastError);
            Assert.Equal(new ushort[] { 1, 2, 3, 0xFFFF }, m.ReadHolding(1, 10, 4));

            // Coil 7 is set and then cleared, so reading coils 4 to 7 expects only coil 5 on.
            Assert.True(m.WriteCoil(1, 5, true), m.lastError);
            Assert.True(m.WriteCoil(1, 7, true), m.lastError);
            Assert.True(m.WriteCoil(1, 7, false), m.lastError);
            Assert.Equal(new[] { false, true, false, false }, m.ReadCoils(1, 4, 4));

            // The stand-in's input register n holds n, and discrete input n is on where n is odd.
            Assert.Equal(new ushort[] { 20, 21, 22 }, m.ReadInput(1, 20, 3));
            // Ten discrete inputs from address 7 cover 7 to 16, so the odd addresses give true at
            // every even index, starting with the first.
            Assert.Equal(new[] { true, false, true, false, true, false, true, false, true, false },
                m.ReadDiscrete(1, 7, 10));
            // After a run of successful calls, lastError is left empty.
            Assert.Equal(string.Empty, m.lastError);
        }

        [Fact]
        public void ExceptionReplySetsLastExceptionAndLastError()
        {
            using ModbusDevice device = new ModbusDevice(0);
            device.Start();
            using SOLNOTECModbus m = connect(device.port);

            Assert.Null(m.ReadHolding(1, 9999, 1));
            Assert.Equal(2, m.lastException);
            Assert.Equal("Modbus exception for function 3: Illegal data address", m.lastError);

            // The next successful read resets lastException to 0 and lastError to empty, so both
            // fields describe only the latest call.
            Assert.NotNull(m.ReadHolding(1, 0, 1));
            Assert.Equal(0, m.lastException);
            Assert.Equal(string.Empty, m.lastError);
        }

        [Fact]
        public void CountOutOfRangeIsRefusedUnsentAndSilenceTimesOut()
        {
            using RawDevice device = new RawDevice((s, request) => { });
            using SOLNOTECModbus m = connect(device.port);

            // Counts outside the limits fail before anything is sent: 126 holding registers, 0
            // inputs, 2001 coils and 124 written registers; the request count checked at the end
            // shows that only the valid read reached the device.
            Assert.Null(m.ReadHolding(1, 0, 126));
            Assert.Equal("Count out of range (1..125)", m.lastError);
            Assert.Null(m.ReadInput(1, 0, 0));
            Assert.Null(m.ReadCoils(1, 0, 2001));
            Assert.Equal("Count out of range (1..2000)", m.lastError);
            Assert.False(m.WriteMultiple(1, 0, new ushort[124]));
            Assert.Equal("Count out of range (1..123)", m.lastError);

            // 125 is the largest holding count allowed, so this read is sent, and the silent
            // device lets it run into the 300 ms timeout.
            Assert.Null(m.ReadHolding(1, 0, 125));
            Assert.Equal("No response within 300ms", m.lastError);
            Assert.Equal(1, device.requests);
        }

        [Fact]
        public void ReplySplitAcrossTwoReceivesIsPutTogether()
        {
            using RawDevice device = new RawDevice((s, request) =>
            {
                // Transaction and unit echoed; function 3, 4 bytes: 0x1234, 0xABCD.
                byte[] reply = { request[0], request[1], 0, 0, 0, 7, request[6], 3, 4, 0x12, 0x34, 0xAB, 0xCD };
                // The first 9 bytes end right after the byte count, so the header arrives without
                // its data; the flush and the pause make the client receive the last 4 bytes in a
                // separate read.
                s.Write(reply, 0, 9);
                s.Flush();
                Thread.Sleep(100);
                s.Write(reply, 9, 4);
            });
            using SOLNOTECModbus m = connect(device.port);

            // Both receives must be joined before the two registers can be decoded.
            Assert.Equal(new ushort[] { 0x1234, 0xABCD }, m.ReadHolding(1, 0, 2));
        }

        [Fact]
        public void ConnectWhereNothingListensOrToABlankHostReturnsFalse()
        {
            // The listener only provides a port number: a blank host fails even while it listens,
            // and once it is stopped nothing listens there for the second Connect.
            TcpListener l = new TcpListener(IPAddress.Any, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            using SOLNOTECModbus m = new SOLNOTECModbus { connectTimeout = 2 };
            // With a blank host, the message still has the host:port shape, with nothing before
            // the colon.
            Assert.False(m.Connect("", port));
            Assert.Equal($"Unable to connect to :{port}", m.lastError);
            l.Stop();

            Assert.False(m.Connect("127.0.0.1", port));
            Assert.False(m.isConnected);
            Assert.Equal($"Unable to connect to 127.0.0.1:{port}", m.lastError);
            // Once the connection has failed, reads stop early with "Not connected" instead of
            // waiting for a timeout.
            Assert.Null(m.ReadHolding(1, 0, 1));
            Assert.Equal("Not connected", m.lastError);
        }

        [Fact]
        public void DecodesWordOrderFloatAndText()
        {
            ushort[] r = { 0x8001, 0x0002 };
            // By default the first register is the high word, so 0x8001 then 0x0002 gives
            // 0x80010002; passing true swaps the words and gives 0x00028001.
            Assert.Equal(0x80010002u, SOLNOTECModbus.uint32(r, 0));
            Assert.Equal(0x00028001u, SOLNOTECModbus.uint32(r, 0, true));
            // int32 reads the same bits as a signed value: 0xFFFFFFFE is -2.
            Assert.Equal(-2, SOLNOTECModbus.int32(new ushort[] { 0xFFFF, 0xFFFE }, 0));

            // 0x3F800000 is the IEEE 754 single for 1.0; with words swapped, 0x0000 and 0xC020 are
            // read as 0xC0200000, which is -2.5.
            Assert.Equal(1.0f, SOLNOTECModbus.float32(new ushort[] { 0x3F80, 0x0000 }, 0));
            Assert.Equal(-2.5f, SOLNOTECModbus.float32(new ushort[] { 0x0000, 0xC020 }, 0, true));

            // High byte first, stopping at a zero byte or the array's end, trimmed.
            Assert.Equal("ABC", SOLNOTECModbus.text(new ushort[] { 0x4142, 0x4300, 0x4445 }, 0, 3));
            // A count of 5 runs past the three-register array, so reading stops at its end; the
            // spaces around AB are trimmed.
            Assert.Equal("AB", SOLNOTECModbus.text(new ushort[] { 0x2041, 0x4220, 0x2020 }, 0, 5));
        }
    }
}
