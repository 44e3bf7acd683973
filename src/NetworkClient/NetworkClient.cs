/*
 * Wraps one TCP socket to a device, kept in _socket, which is the state all methods share.
 * ConnectSocket stores the socket only after a successful connect, and Send and
 * SartAsynchonousReceive act on whatever socket is stored then, so connecting must come first. The
 * receive loop hands each chunk from one reused buffer to OnDataReceivedByte. When the loop ends,
 * it compares its socket with _socket to tell a remote close, which raises OnDisconnect, from a
 * Disconnect call, which stays silent. Received-data and disconnect events may run on a
 * thread-pool thread.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkClient
{
    /// <summary>
    /// TCP client of a device: connects, sends bytes and receives asynchronously
    /// </summary>
    public class NetworkClient
    {
        private Socket _socket;
        private string _ip;
        private int _port;
        /// <summary>
        /// Every receive overwrites this one buffer, so only the first numberBytes bytes are valid
        /// and handlers must copy them before returning.
        /// </summary>
        private byte[] _buffer;

        public NetworkClient(string ip, int port)
        {
            this._ip = ip;
            this._port = port;
            this._buffer = new byte[1024];
        }

        #region Event
        public event OnConnectDelegate OnConnect;

        public delegate void OnConnectDelegate(object Sender);

        public event OnDisconnectDelegate OnDisconnect;

        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);

        public event OnErrorDelegate OnError;

        public delegate void OnErrorDelegate(object Sender, Exception Exception);

        public event OnDataReceivedByteDelegate OnDataReceivedByte;

        public delegate void OnDataReceivedByteDelegate(object Sender, byte[] message, int numberBytes, bool asynchonousMode);
        #endregion

        /// <summary>
        /// Open the connection; raises OnConnect, or OnError when it fails
        /// </summary>
        public void ConnectSocket()
        {
            // A failed connect closes this new socket and leaves _socket as it was, so Send still
            // throws afterwards.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);

            try
            {
                socket.Connect(this._ip, this._port);
            }
            catch (Exception ex)
            {
                socket.Close();

                if (OnError != null)
                    OnError(this, ex);
                return;
            }

            this._socket = socket;

            if (OnConnect != null)
                OnConnect(this);
        }

        /// <summary>
        /// Receive until the link ends; raises OnDisconnect unless Disconnect closed it
        /// </summary>
        public async void SartAsynchonousReceive()
        {
            // Works on a local copy so that Disconnect clearing _socket cannot change the socket
            // being read.
            Socket socket = this._socket;

            if (socket == null)
                return;

            // The endpoint is read now because the socket is closed before OnDisconnect is raised.
            IPEndPoint endPoint = (IPEndPoint)socket.RemoteEndPoint;

            try
            {
                int count;

                // A result of 0 means the peer closed the link in order; an exception thrown by a
                // handler is also caught below and ends the loop.
                while ((count = await socket.ReceiveAsync(this._buffer, SocketFlags.None).ConfigureAwait(false)) > 0)
                {
                    if (OnDataReceivedByte != null)
                        OnDataReceivedByte(this, this._buffer, count, true);
                }
            }
            catch (Exception)
            {
                //Link broken, or closed by Disconnect
            }

            // A different _socket means Disconnect, or a newer ConnectSocket, took over, so this
            // loop ends without closing or reporting anything.
            if (socket != this._socket)
                return;

            this._socket = null;
            socket.Close();

            if (OnDisconnect != null)
                OnDisconnect(this, endPoint);
        }

        /// <summary>
        /// Close the connection without raising any event
        /// </summary>
        public void Disconnect()
        {
            // _socket is cleared before closing so the receive loop, woken by the close, sees the
            // change and raises no event.
            Socket socket = this._socket;
            this._socket = null;

            if (socket != null)
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
        }

        public void Send(byte[] data)
        {
            // With no stored socket this throws InvalidOperationException instead of raising
            // OnError.
            Socket socket = this._socket;

            if (socket == null)
                throw new InvalidOperationException("Not connected to " + this._ip + ":" + this._port);

            socket.Send(data);
        }
    }
}
