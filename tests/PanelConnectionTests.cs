/*
 * Each test gets its own TcpListener on a free loopback port, acting as the panel, and a
 * PanelConnection aimed at it; Dispose stops the listener. The tests check that connecting raises
 * OnConnect or OnError, that disconnect events fire and Connected is cleared, and that exactly the
 * expected frame bytes reach the listener. A link closed by the panel side must raise OnDisconnect
 * and be followed by a new connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PanelDeviceConnection.Tests
{
    /// <summary>
    /// PanelConnection against a TcpListener on 127.0.0.1 playing the panel
    /// </summary>
    public class PanelConnectionTests : IDisposable
    {
        /// <summary>
        /// Bounds each blocking wait so a failing test ends instead of hanging.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private TcpListener _panel;
        private PanelConnection _connection;

        public PanelConnectionTests()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            this._panel = new TcpListener(IPAddress.Loopback, 0);
            this._panel.Start();
            this._connection = new PanelConnection("127.0.0.1", ((IPEndPoint)this._panel.LocalEndpoint).Port);
        }

        public void Dispose()
        {
            this._panel.Stop();
        }

        [Fact]
        public void Ping_TrueForLoopback_FalseForUnknownHost()
        {
            Assert.True(this._connection.Ping());
            // Names under .invalid never resolve, so Ping must report false.
            Assert.False(new PanelConnection("nosuchpanel.invalid", 1).Ping());
        }

        [Fact]
        public void ConnectPanel_RaisesOnConnect_OrOnErrorWhenNobodyListens()
        {
            object connected = null;
            this._connection.OnConnect += Sender => connected = Sender;
            this._connection.ConnectPanel();
            Assert.NotNull(connected);
            Assert.True(this._connection.Connected);

            // After Stop the same port refuses connections, so ConnectPanel on a new connection
            // has to report a SocketException through OnError and leave Connected false.
            this._panel.Stop();
            PanelConnection refused = new PanelConnection("127.0.0.1", ((IPEndPoint)this._panel.LocalEndpoint).Port);
            Exception error = null;
            refused.OnError += (Sender, Exception) => error = Exception;
            refused.ConnectPanel();
            Assert.IsType<SocketException>(error);
            Assert.False(refused.Connected);
        }

        [Fact]
        public void SendTextTodisplay_ConnectsFirst_ThenSendsOneFrame_AndNothingOverEightCharacters()
        {
            // The listener's backlog lets this connection complete before AcceptSocket is called.
            this._connection.SendTextTodisplay("FIRST", TextColor.Red, true);

            using (Socket panel = this._panel.AcceptSocket())
            {
                this._connection.SendTextTodisplay("NINECHARS", TextColor.Red, false);
                this._connection.SendTextTodisplay("HELLO", TextColor.Green, false);

                byte[] frame = new byte[17];
                // Makes ReadExactly fail after the timeout instead of blocking forever.
                panel.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                new NetworkStream(panel).ReadExactly(frame);
                // Only the first 17 bytes are compared, so a frame sent for the nine-character
                // text would come first and fail the test.
                Assert.Equal(Convert.FromHexString("0F200E02201248454C4C4F202020200309"), frame);
            }
        }

        [Fact]
        public void DiconnectPanel_RaisesOnDisconnect_AndClearsConnected()
        {
            bool disconnected = false;
            this._connection.OnDisconnect += (Sender, EndPoint) => disconnected = true;
            this._connection.ConnectPanel();
            this._connection.DiconnectPanel();
            Assert.True(disconnected);
            Assert.False(this._connection.Connected);
        }

        [Fact]
        public async Task PanelClosingTheLink_RaisesOnDisconnect_AndConnectsAgain()
        {
            // An event object is used because OnDisconnect is raised from the receive loop on
            // another thread.
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            this._connection.OnDisconnect += (Sender, EndPoint) => disconnected.Set();
            this._connection.ConnectPanel();
            // Accepting and closing at once makes the client's receive return 0, which counts as a
            // remote close.
            this._panel.AcceptSocket().Close();

            // After the disconnect, a second accept within the timeout shows that the connection
            // reconnected by itself.
            Assert.True(disconnected.Wait(Timeout));
            (await this._panel.AcceptSocketAsync().WaitAsync(Timeout)).Close();
        }
    }
}
