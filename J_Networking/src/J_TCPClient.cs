/*
 * Wraps a Crestron TCPClient behind the J_Socket events. ConnectTo builds a new client and starts
 * an asynchronous connect. Crestron status callbacks are mapped to the three J_SocketStatus values
 * and re-raised, and each CONNECTED report starts a receive loop. That loop copies each read out
 * of the incoming buffer, raises DataRX and re-arms itself. Sends report byte counts through
 * DataTX: synchronous sends at once, and asynchronous sends from their completion callback, or
 * with 0 when the send fails to start. Disconnect and the send methods use _client without a null
 * check, so ConnectTo must run first.
 */
using System;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;


using J_Debug;

namespace J_Networking
{
    public class J_TCPClient : J_Socket
    {
        public const string DebugSystem = "J_TCPClient";
        private J_Debugger.J_DebugSystem myDebugger = J_Debugger.CreateSubSystem(DebugSystem);
        
        TCPClient _client = null;
        
        public bool IsConnected
        {
            get
            {
                if (null != _client) {
                    return (SocketStatus.SOCKET_STATUS_CONNECTED == _client.ClientStatus);
                } else {
                    return false;
                }
            }
        }
        
        public int Port
        {
            get
            {
                if (null != _client) {
                    return _client.PortNumber;
                } else {
                    return 0;
                }
            }
        }
        public String RemoteAddress
        {
            get
            {
                if (null != _client) {
                    return _client.AddressClientConnectedTo;
                } else {
                    return "0.0.0.0";
                }
            }
        }
        public String LocalAddress
        {
            get
            {
                return "1.2.3.4";
            }
        }
        
        
		public override void ConnectTo(string host, int port, int bufferSize)
        {
        	myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            // Each call replaces _client with a new instance and subscribes to its status events.
            _client = new TCPClient(host, port, bufferSize);
        	_client.SocketStatusChange += new TCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);
            // The callback is empty; connection progress arrives through the SocketStatusChange
            // subscription above.
            _client.ConnectToServerAsync(delegate(TCPClient t) {
                // don't really need any callback info here as events will be raised for socket status change
            });
        }
		
		public override void ConnectTo(string host, int port)
		{
			this.ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
        /// <summary>
        /// Raises DISCONNECTED directly after asking the client to disconnect, without waiting for
        /// a Crestron status callback.
        /// </summary>
        public override void Disconnect()
        {
        	myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
            _client.DisconnectFromServer();
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }
        /// <summary>
        /// DataTX reports either the full length or 0, never a partial count; for example, a
        /// 10-byte send that fails raises DataTX with 0.
        /// </summary>
        public override void SendData(byte[] theData)
        {
            int bytesWritten = 0;
            myDebugger.PrintLine("Attempting synchronous send of " + theData.Length + " bytes");
            SocketErrorCodes socketErrorCode = _client.SendData(theData, theData.Length);
            if (SocketErrorCodes.SOCKET_OK == socketErrorCode) {
                bytesWritten = theData.Length;
            }
            myDebugger.PrintLine("Synchronous sent " + bytesWritten + " bytes");
            Raise_TX(this, bytesWritten);
        }
        /// <summary>
        /// A send that starts successfully raises nothing here; its count arrives later through
        /// _onCrestronSocketSend.
        /// </summary>
        public override void SendDataASync(byte[] theData)
        {
            bool attemptSucceeded = true;
            myDebugger.PrintLine("Attempting asynchronous send of " + theData.Length + " bytes");
            SocketErrorCodes socketErrorCode = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);
            if (SocketErrorCodes.SOCKET_OK != socketErrorCode) attemptSucceeded = false;
            if (!attemptSucceeded) {
                myDebugger.PrintLine("Asynchronous send failed");
                Raise_TX(this, 0);
            }
        }
        /// <summary>
        /// Connected maps to CONNECTED, waiting maps to CONNECTING, and every other Crestron status
        /// maps to DISCONNECTED.
        /// </summary>
        private void _onCrestronSocketChange(TCPClient myTCPClient, SocketStatus clientSocketStatus) {
            myDebugger.PrintLine("_onCrestronSocketChange() - " + clientSocketStatus);
            J_SocketStatus socketStatus;
            switch (clientSocketStatus) {
                case SocketStatus.SOCKET_STATUS_CONNECTED:
                    socketStatus = J_SocketStatus.CONNECTED;
                    break;
                case SocketStatus.SOCKET_STATUS_WAITING:
                    socketStatus = J_SocketStatus.CONNECTING;
                    break;
                default:
                    socketStatus = J_SocketStatus.DISCONNECTED;
                    break;
            }
            Raise_SocketStatusChange(this, socketStatus);
            if (J_SocketStatus.CONNECTED == socketStatus) {
                // Receiving is armed only after the status event has been raised, so subscribers
                // see CONNECTED before any DataRX for that connection.
                _client.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
        }

        /// <summary>
        /// A read of zero or fewer bytes ends the loop: no DataRX is raised and nothing re-arms
        /// receiving until a new CONNECTED status does.
        /// </summary>
        private void _onCrestronSocketRecieve(TCPClient myTCPClient, int numberOfBytesReceived)
        {
            if (numberOfBytesReceived > 0) {
                myDebugger.PrintLine("_onCrestronSocketRecieve() - " + numberOfBytesReceived);
                // Copies only this read's bytes (5 received bytes give a 5-byte array), so
                // handlers get their own array rather than the shared incoming buffer.
                byte[] theData = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                // A throwing handler is logged and swallowed so that the next receive below is
                // still armed.
                try {
                    Raise_RX(this, theData);
                } catch(Exception ex) {
                    myDebugger.PrintLine("Raise ex: " + ex);
                }
                myTCPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
        }
        private void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
        {
            myDebugger.PrintLine("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }
        public override string ToString()
        {
            if (this.IsConnected) {
                return this.LocalAddress + " is connected to " + this.RemoteAddress + ":" + this.Port;
            } else {
                return "Not Connected";
            }
        }
    }
}
