// Stands in for the Crestron SDK's Crestron.SimplSharp.CrestronSockets, which no registry serves here.
// Only the members that J_TCPClient and J_UDP call, over real sockets (System.Net.Sockets).
// Callbacks and events run on the thread pool, off the caller's thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// Five states only; Crestron's SocketStatus has more, such as SOCKET_STATUS_LINK_LOST and the
    /// DNS lookup states, which this stub never reports.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_WAITING,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTELY
    }

    /// <summary>
    /// Two codes only, where Crestron's SocketErrorCodes has many more, such as
    /// SOCKET_OPERATION_PENDING; here every failure comes back as SOCKET_NOT_CONNECTED.
    /// </summary>
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_NOT_CONNECTED
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);
    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);
    public delegate void TCPClientSendCallback(TCPClient myTCPClient, int numberOfBytesSent);

    public class TCPClient
    {
        private Socket _socket = null;
        private SocketStatus _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        public TCPClient(String addressToConnectTo, int port, int bufferSize)
        {
            AddressClientConnectedTo = addressToConnectTo;
            PortNumber = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;
        public String AddressClientConnectedTo { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ClientStatus
        {
            get { return _status; }
        }

        // Connects in the background, then raises SocketStatusChange with the outcome
        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            _status = SocketStatus.SOCKET_STATUS_WAITING;
            Task.Run(async delegate {
                Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                try {
                    await socket.ConnectAsync(AddressClientConnectedTo, PortNumber);
                    _socket = socket;
                    _status = SocketStatus.SOCKET_STATUS_CONNECTED;
                } catch (Exception) {
                    socket.Dispose();
                    _status = SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                }
                callback(this);
                RaiseStatusChange();
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        // Calls back once with the count of bytes put in IncomingDataBuffer; a peer that closes raises SocketStatusChange
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async delegate {
                int count = 0;
                try {
                    count = await socket.ReceiveAsync(IncomingDataBuffer, SocketFlags.None);
                } catch (Exception) {
                }
                if (0 < count) {
                    callback(this, count);
                } else if (socket == Interlocked.CompareExchange(ref _socket, null, socket)) {
                    // the peer closed, not DisconnectFromServer
                    socket.Dispose();
                    _status = SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY;
                    RaiseStatusChange();
                }
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] dataToSend, int lengthToSend)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try {
                socket.Send(dataToSend, 0, lengthToSend, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            } catch (Exception) {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] dataToSend, int lengthToSend, TCPClientSendCallback callback)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async delegate {
                int count = 0;
                try {
                    count = await socket.SendAsync(new ArraySegment<byte>(dataToSend, 0, lengthToSend), SocketFlags.None);
                } catch (Exception) {
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        // Closes without raising SocketStatusChange
        public SocketErrorCodes DisconnectFromServer()
        {
            Socket socket = Interlocked.Exchange(ref _socket, null);
            _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            if (null != socket) {
                try {
                    socket.Shutdown(SocketShutdown.Both);
                } catch (SocketException) {
                }
                socket.Dispose();
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        private void RaiseStatusChange()
        {
            TCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (null != handler)
                handler(this, _status);
        }
    }

    public delegate void UDPServerReceiveDataCallback(UDPServer myUDPServer, int numberOfBytesReceived);
    public delegate void UDPServerSendDataAsyncCallback(UDPServer myUDPServer, int numberOfBytesSent);

    public class UDPServer
    {
        private Socket _socket = null;
        private IPEndPoint _remote = null;

        public UDPServer(String addressToAcceptConnectionFrom, int portNumber, int bufferSize)
        {
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public String AddressToAcceptConnectionFrom { get; private set; }
        public int PortNumber { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ServerStatus
        {
            get { return (null != _socket) ? SocketStatus.SOCKET_STATUS_CONNECTED : SocketStatus.SOCKET_STATUS_NO_CONNECT; }
        }

        // Binds local UDP port PortNumber; datagrams are sent to AddressToAcceptConnectionFrom on that port
        public SocketErrorCodes EnableUDPServer()
        {
            try {
                _remote = new IPEndPoint(Dns.GetHostAddresses(AddressToAcceptConnectionFrom, AddressFamily.InterNetwork)[0], PortNumber);
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Any, PortNumber));
                _socket = socket;
                return SocketErrorCodes.SOCKET_OK;
            } catch (Exception) {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes DisableUDPServer()
        {
            Socket socket = Interlocked.Exchange(ref _socket, null);
            if (null != socket)
                socket.Dispose();
            return SocketErrorCodes.SOCKET_OK;
        }

        // Calls back once with the next datagram from AddressToAcceptConnectionFrom, put in IncomingDataBuffer
        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveDataCallback callback)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async delegate {
                try {
                    while (true) {
                        SocketReceiveFromResult result = await socket.ReceiveFromAsync(IncomingDataBuffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                        if (_remote.Address.Equals(((IPEndPoint)result.RemoteEndPoint).Address)) {
                            callback(this, result.ReceivedBytes);
                            return;
                        }
                    }
                } catch (Exception) {
                    // DisableUDPServer closed the socket
                }
            });
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] dataToSend, int lengthToSend)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try {
                socket.SendTo(dataToSend, 0, lengthToSend, SocketFlags.None, _remote);
                return SocketErrorCodes.SOCKET_OK;
            } catch (Exception) {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] dataToSend, int lengthToSend, UDPServerSendDataAsyncCallback callback)
        {
            Socket socket = _socket;
            if (null == socket)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Task.Run(async delegate {
                int count = 0;
                try {
                    count = await socket.SendToAsync(new ArraySegment<byte>(dataToSend, 0, lengthToSend), SocketFlags.None, _remote);
                } catch (Exception) {
                }
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OK;
        }
    }
}
