/*
 * Drives a networked text panel over TCP: PanelConnection wraps a NetworkClient, forwards its
 * connect, disconnect and error events to its own subscribers, and builds fixed-length byte frames
 * that show up to eight ASCII characters in a chosen color. Connection state lives in _connected
 * and _isTryingConnect, which ConnectPanel, DiconnectPanel and the client callbacks set and
 * SendTextTodisplay reads to decide whether to send, reconnect or give up. ConnectPanel must run
 * before any send or disconnect, since _tcpClient is only created there. After a disconnect
 * reported by the client, the panel is pinged and reconnected if it answers.
 */
using AccessUtils;
using NetworkClient;
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace PanelDeviceConnection
{
    /// <summary>
    /// Each value is a char code. SendTextTodisplay turns it into one byte with Convert.ToByte and
    /// places that byte right after the frame prefix.
    /// </summary>
    public enum TextColor
    {
        Red = '\u0011',
        Green = '\u0012',
        Amber = '\u0013'
    }

    public class PanelConnection
    {
        private NetworkClient.NetworkClient _tcpClient;
        private string _ipPanel;
        private int _portPanel;
        private bool _connected;
        /// <summary>
        /// Set by ConnectPanel and cleared by any connect, disconnect or error callback. While it
        /// is set, SendTextTodisplay does not start another connection attempt.
        /// </summary>
        private bool _isTryingConnect;
        public string IpPanel
        {
            get
            {
                return _ipPanel;
            }
        }

        public bool Connected
        {
            get
            {
                return _connected;
            }
        }

        public PanelConnection(String ipPanel, int portPanel)
        {
            this._ipPanel = ipPanel;
            this._portPanel = portPanel;
            this._connected = false;
            this._isTryingConnect = false;
        }

        /// <summary>
        /// Check if ip is reacheble
        /// </summary>
        public bool Ping()
        {
            Ping pingSender = new Ping();

            try
            {
                // A null reply or a PingException (which is logged) yields false. Other exceptions
                // from Send reach the caller.
                PingReply reply = pingSender.Send(this._ipPanel);

                if (reply == null)
                    return false;

                return (IPStatus.Success == reply.Status);
            }
            catch (PingException e)
            {
                AccessUtils.AccessUtils.Log.Error(e.Message, e);
                return false;
            }
        }
        public void ConnectPanel()
        {
            this._isTryingConnect = true;

            // A new client is built on every call. Handlers are attached before ConnectSocket so
            // that a connect or error raised during the attempt reaches this class.
            this._tcpClient = new NetworkClient.NetworkClient(this._ipPanel, this._portPanel);
            this._tcpClient.OnDataReceivedByte += _tcpClient_OnDataReceivedByte;
            this._tcpClient.OnDisconnect += _tcpClient_OnDisconnect;
            this._tcpClient.OnConnect += _tcpClient_OnConnect;
            this._tcpClient.OnError += _tcpClient_OnError;
            this._tcpClient.ConnectSocket();
            this._tcpClient.SartAsynchonousReceive();
            
        }

        public void DiconnectPanel()
        {
            // Clears both flags before closing. The OnDisconnect raised below comes from this
            // class itself and carries a null endpoint.
            this._isTryingConnect = false;
            this._connected = false;
            this._tcpClient.Disconnect();
            this._tcpClient.OnDataReceivedByte -= _tcpClient_OnDataReceivedByte;
            this._tcpClient.OnDisconnect -= _tcpClient_OnDisconnect;
            this._tcpClient.OnConnect -= _tcpClient_OnConnect;
            this._tcpClient.OnError -= _tcpClient_OnError;

            if (OnDisconnect != null)
                OnDisconnect(this, null);
        }

        #region Event
        public event OnConnectDelegate OnConnect;

        public delegate void OnConnectDelegate(object Sender);

        public event OnDisconnectDelegate OnDisconnect;

        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);

        public event OnErrorDelegate OnError;

        public delegate void OnErrorDelegate(object Sender, Exception Exception);
        #endregion

        #region TCP Callbacks

        private void _tcpClient_OnError(object Sender, Exception Exception)
        {

            // Ends any pending attempt but leaves _connected unchanged.
            this._isTryingConnect = false;

            if (OnError != null)
                OnError(this, Exception);
        }

        private void _tcpClient_OnConnect(object Sender)
        {
            this._isTryingConnect = false;
            this._connected = true;

            if (OnConnect != null)
                OnConnect(Sender);
        }

        private void _tcpClient_OnDisconnect(object Sender, IPEndPoint EndPoint)
        {
            this._isTryingConnect = false;
            this._connected = false;

            if (OnDisconnect != null)
                OnDisconnect(Sender, EndPoint);

            // Reconnects only if the host answers a ping. ConnectPanel then builds a new client.
            if (this.Ping())
                this.ConnectPanel();
        }

        /// <summary>
        /// Method call on receive devices data
        /// </summary>
        private void _tcpClient_OnDataReceivedByte(object Sender,
          byte[] message,
          int numberBytes,
          bool asynchonousMode)
        {

        }

        #endregion

        /// <summary>
        /// When testConnection is true, an unreachable host returns silently. A reachable host that
        /// is neither connected nor connecting starts ConnectPanel, and this text is dropped.
        /// Without testConnection, the frame is sent at once. Any exception is passed to OnError.
        /// </summary>
        public void SendTextTodisplay(string text, TextColor color, bool testConnection)
        {
            try
            {
                //Cheking for diplay connection
                if (testConnection && !Ping())
                {
                    AccessUtils.AccessUtils.Log.Debug("SendText to Display -> testConnection and not pinging, going return!");
                    return;
                }
                // Pings a second time, so a reachable host costs two pings per call.
                if (testConnection && Ping())
                {
                    AccessUtils.AccessUtils.Log.Debug("SendText to Display -> testConnection and pinging!");
                    if (!this._connected && !_isTryingConnect)
                    {
                        AccessUtils.AccessUtils.Log.Debug("SendText to Display -> not connected and not trying connect, going return!");
                        ConnectPanel();
                        return;
                    }
                }

                AccessUtils.AccessUtils.Log.Debug("Sending text to display : " + text);

                //Init
                byte[] prefix = { 0x0f, 0x20, 0x0e, 0x02, 0x20 }; //Prefix for all message
                // Eight-byte text field, pre-filled with spaces (0x20) so that shorter text is
                // padded on the right.
                byte[] spaces = { 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 }; //8 characteres size

                byte[] sufix = { 0x20, 0x03, 0x09 }; //32 0x03 0x09

                byte[] colorByte = new byte[1] { Convert.ToByte(color) };

                //Max 8 Chars

                byte[] theTextBytes = System.Text.Encoding.ASCII.GetBytes(text);

                // Text longer than eight bytes is dropped without an error. ASCII encoding
                // replaces non-ASCII characters with '?'.
                if (theTextBytes.Length > 8)
                    return;

                //Concat all bytes

                int size = prefix.Length + sufix.Length + spaces.Length + colorByte.Length;

                // 5 + 3 + 8 + 1 = 17 bytes.
                byte[] finalText = new byte[size];

                //Add text do spaces
                Array.Copy(theTextBytes, 0, spaces, 0, theTextBytes.Length);

                // Layout: prefix at 0–4, color at 5, text at 6–13, suffix at 14–16. For example,
                // "OK" in Green gives 0F 20 0E 02 20 12 4F 4B 20 20 20 20 20 20 20 03 09.
                Array.Copy(prefix, 0, finalText, 0, prefix.Length);
                Array.Copy(colorByte, 0, finalText, prefix.Length, colorByte.Length);
                Array.Copy(spaces, 0, finalText, prefix.Length + colorByte.Length, spaces.Length);
                Array.Copy(sufix, 0, finalText, spaces.Length + prefix.Length + colorByte.Length, sufix.Length);

                this._tcpClient.Send(finalText);

            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }


        }

        /// <summary>
        /// Builds a six-byte trailer: 20 03 08, a two-byte sum, then 09. The sum adds every byte
        /// except 0x20, plus 12. Example: {0x41, 0x20, 0x42} gives 0x41 + 0x42 + 12 = 143 (0x8F),
        /// so the trailer is 20 03 08 8F 00 09.
        /// </summary>
        private byte[] CalculateChecksum(byte[] byteList)
        {
            try
            {
                byte[] theFinalCecksum = new byte[6];

                //header
                theFinalCecksum[0] = 0x20;
                theFinalCecksum[1] = 0x03;
                theFinalCecksum[2] = 0x08;

                //checksum sum

                int checksumSum = 0;

                for (int i = 0; i < byteList.Length; i++)
                {
                    if (byteList[i] != 0x20)
                    {
                        checksumSum += byteList[i];
                    }
                }

                checksumSum += 12;

                // BitConverter uses the machine's byte order, so on little-endian hardware sum[0]
                // is the low byte. Bits above 16 are discarded.
                byte[] sum = BitConverter.GetBytes(checksumSum);


                theFinalCecksum[3] = sum[0];
                theFinalCecksum[4] = sum[1];

                theFinalCecksum[5] = 0x09;

                return theFinalCecksum;


            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
                // After OnError is raised, callers receive null instead of a trailer.
                return null;
            }

        }
    }
}
