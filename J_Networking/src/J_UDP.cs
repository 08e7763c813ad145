/*
 * Wraps a Crestron UDPServer as a J_Socket so that UDP traffic uses the same events as the TCP
 * wrapper. ConnectTo creates and enables the server, arms a receive loop and raises CONNECTED at
 * once, without waiting for any status callback. Disconnect disables the server and raises
 * DISCONNECTED. Each positive-length read is copied out, raised through DataRX, and then the next
 * receive is armed. Sends report their byte count through DataTX, or 0 on failure.
 */
using System;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;


using J_Debug;

namespace J_Networking
{
    public class J_UDP : J_Socket
    {
        public static String DebugSystem = "J_UDP";
        private J_Debugger.J_DebugSystem myDebugger = J_Debugger.CreateSubSystem(DebugSystem);
        
        UDPServer _client = null;
        
        public bool IsConnected
        {
            get
            {
                if (null != _client) {
                    return (SocketStatus.SOCKET_STATUS_CONNECTED == _client.ServerStatus);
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
                    return _client.AddressToAcceptConnectionFrom;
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
            // Each call replaces _client with a new server built from the given host, port and
            // buffer size.
            _client = new UDPServer(host, port, bufferSize);
            _client.EnableUDPServer();
            // Receiving is armed before CONNECTED is raised, so DataRX handlers should be
            // subscribed before ConnectTo is called.
            _client.ReceiveDataAsync(_onCrestronSocketRecieve);
            Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
        }
		
		public override void ConnectTo(string host, int port)
		{
			this.ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + this.RemoteAddress + ":" + this.Port);
            // Like the other methods here, this needs ConnectTo to have set _client first.
            _client.DisableUDPServer();
            Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
        }
        /// <summary>
        /// Reports either the full length or 0 through DataTX; unlike the TCP version, only the
        /// result is logged, not the attempt.
        /// </summary>
        public override void SendData(byte[] theData)
        {
            int bytesWritten = 0;
            SocketErrorCodes socketErrorCode = _client.SendData(theData, theData.Length);
            if (SocketErrorCodes.SOCKET_OK == socketErrorCode) {
                bytesWritten = theData.Length;
            }
            myDebugger.PrintLine("Synchronous sent " + bytesWritten + " bytes");
            Raise_TX(this, bytesWritten);
        }
        /// <summary>
        /// A send that starts successfully raises nothing here; the count arrives later through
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
        private void _onCrestronSocketRecieve(UDPServer myUDPClient, int numberOfBytesReceived)
        {
            // A non-positive count stops the loop until ConnectTo arms it again.
            if (numberOfBytesReceived > 0) {
                myDebugger.PrintLine("_onCrestronSocketRecieve() - " + numberOfBytesReceived);
                byte[] theData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();
                // Handler exceptions are not caught here, so a DataRX handler that throws escapes
                // before the next ReceiveDataAsync is armed.
                Raise_RX(this, theData);
                myUDPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
        }
        private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent)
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
