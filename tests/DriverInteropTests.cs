/*
 * Calls ManagedDriverInterop's RP1210 entry points against the service fixture. Two legacy clients
 * connect on different protocols, and a third protocol is refused with 136. The service's
 * XAPIConnectionsChanged event reports two legacy connections, then none after both disconnect.
 * The test also checks the version characters and error texts, reads with and without a buffer,
 * and a read on a disconnected client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DriverInterop;
using Seldelio.ZENDAVIK.DriverSuite.XAPI.Common;
using Xunit;

namespace Seldelio.ZENDAVIK.Tests
{
    /// <summary>
    /// The RP1210 DLL's managed half against the service's XAPI server, over the legacy pipe.
    /// </summary>
    [Collection("Service")]
    public class DriverInteropTests
    {
        private readonly ServiceFixture fixture;

        public DriverInteropTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        private static unsafe short Connect(ManagedDriverInterop interop, string protocol)
        {
            // The trailing zero byte ends the C string, and fixed pins the array for the duration
            // of the call.
            fixed (byte* p = Encoding.ASCII.GetBytes(protocol + "\0"))
            {
                return interop.RP1210ClientConnect(1, (sbyte*)p, 0, 100, 0);
            }
        }

        private static unsafe string ErrorText(ManagedDriverInterop interop, short code)
        {
            // new string(sbyte*) reads the message up to its first zero byte.
            sbyte* text = stackalloc sbyte[80];
            Assert.Equal(0, interop.RP1210GetErrorMsg(code, text, 0));
            return new string(text);
        }

        [Fact]
        public unsafe void TwoClientsConnectReadVersionAndErrorTextsAndDisconnect()
        {
            List<XAPIConnectionInfo> connections = null;
            // The handler keeps the latest list the service reports, so connections reflects the
            // last connect or disconnect.
            XAPIDelegates.XAPIConnectionInfoChangedDelegate changed = c => connections = c;
            fixture.Service.XAPIConnectionsChanged += changed;
            var interop = new ManagedDriverInterop();
            try
            {
                short can = Connect(interop, "CAN");
                short j1939 = Connect(interop, "J1939:Channel=2");
                Assert.InRange(can, (short)0, (short)127);
                Assert.InRange(j1939, (short)0, (short)127);
                Assert.NotEqual(can, j1939);
                // 136 is the code that ErrorText later maps to the invalid-protocol message.
                Assert.Equal(136, Connect(interop, "ISO15765"));
                Assert.Equal(2, connections.Count(c => c.ConnectionType == XAPIConnectionType.Legacy));

                sbyte dllMajor, dllMinor, apiMajor, apiMinor;
                interop.RP1210ReadVersion(&dllMajor, &dllMinor, &apiMajor, &apiMinor);
                // The four version values are read as characters, so they compare as the text
                // "0340".
                Assert.Equal("0340", new string(new[] { (char)dllMajor, (char)dllMinor, (char)apiMajor, (char)apiMinor }));
                Assert.StartsWith("The specified protocol is invalid", ErrorText(interop, 136));

                sbyte* buffer = stackalloc sbyte[64];
                // With nothing queued, the read returns 0.
                Assert.Equal(0, interop.RP1210ReadMessage(can, buffer, 64, 0));
                short nullBuffer = interop.RP1210ReadMessage(can, null, 64, 0);
                // A null buffer is rejected with -601 instead of being written to.
                Assert.Equal(-601, nullBuffer);
                Assert.StartsWith("NULL pointer supplied", ErrorText(interop, nullBuffer));

                Assert.Equal(0, interop.RP1210ClientDisconnect(can));
                Assert.Equal(0, interop.RP1210ClientDisconnect(j1939));
                Assert.DoesNotContain(connections, c => c.ConnectionType == XAPIConnectionType.Legacy);
                // The id of a client that has disconnected is refused with -129.
                Assert.Equal(-129, interop.RP1210ReadMessage(can, buffer, 64, 0));
            }
            finally
            {
                fixture.Service.XAPIConnectionsChanged -= changed;
                interop.Dispose();
            }
        }
    }
}
